/*
 * Rewrites key/value lines lazily. Each line is split at its first delimiter, and when the text
 * before it exactly matches a key in newParams, spaces included, the line becomes key, delimiter
 * and new value; for example, Port=80 with {Port: 8080} gives Port=8080. Every other line passes
 * through unchanged, and keys absent from the file are not appended.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.CashRegisterServiceApp.Services
{
    public static class ConfigEditorHelper
    {
        public static IEnumerable<String> ModifyConfiguration(IEnumerable<String> courceConfigLines,
            Dictionary<String, String> newParams, Char delimiter)
        {
            // As an iterator, these checks run only when enumeration begins.
            if (courceConfigLines == null)
                throw new ArgumentNullException(nameof(courceConfigLines));
            if (newParams == null)
                throw new ArgumentNullException(nameof(newParams));

            foreach (var line in courceConfigLines)
            {
                var keyValue = line.Split(new[] {delimiter}, 2);
                if (keyValue.Length == 2)
                {
                    var key = keyValue[0];
                    String newValue;
                    if (newParams.TryGetValue(key, out newValue))
                    {
                        yield return $"{key}{delimiter}{newValue}";
                        continue;
                    }
                }

                yield return line;
            }
        }
    }
}
