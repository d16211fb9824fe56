/*
 * Parses command-line arguments against registered option prototypes, runs each option's callback
 * with its value, and prints an aligned, word-wrapped help listing. Add registers an Option under
 * every synonym in optionsByName. Parse walks the arguments with a ParsingContext that holds any
 * option still waiting for its value, so a value can arrive inline or as the next argument. An
 * argument that matches no name is tried as a name with a trailing '+' or '-', then as a bundle of
 * one-letter options after '-'. ParseBundledArgs is a separate static helper that splits key=value
 * lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using log4net;

namespace Brarovo.Front.Api.CashRegisterServiceApp.ConsoleUtils
{
    /// <summary>
    /// Enumeration yields nothing. Implementing the interface together with Add lets callers fill a
    /// parser with a collection initializer, as CommandLineArgs.TryParse does.
    /// </summary>
    public sealed class CommandLineParser : IEnumerable<bool>
    {
        /// <summary>Логгер</summary>
        static readonly ILog Log = LogManager.GetLogger(typeof(CommandLineParser));

        /// <summary>Ширина блока опций</summary>
        const Int32 OptionWidth = 29;

        /// <summary>Ширина первой колонки для блока описания</summary>
        const Int32 DescriptionFirstWidth = 80 - OptionWidth;

        /// <summary>Ширина последующих колонок для блока описания</summary>
        const Int32 DescriptionRemWidth = 80 - OptionWidth - 2;

        /// <summary>
        /// Splits an argument into a flag (--, - or /, with -- tried first), a name that stops at
        /// the first ':' or '=', and an optional separator and value. For example,
        /// --configargs:filepath=c:\a.ini gives the name configargs and the value
        /// filepath=c:\a.ini. An argument without a flag does not match.
        /// </summary>
        readonly Regex optionPattern = new Regex(@"^(?<flag>--|-|/)(?<name>[^:=]+)((?<sep>[:=])(?<value>.*))?$");

        /// <summary>
        /// The built-in help option sits only in optionsByName, not in options. The required-option
        /// check therefore skips it, and the help listing can print it after the rest.
        /// </summary>
        readonly Option help;
        readonly IList<Option> options               = new List<Option>();
        /// <summary>
        /// Maps every synonym to its Option instance. Lookups are case-sensitive, and registering a
        /// name twice, including h, ? or help, throws from Dictionary.Add.
        /// </summary>
        readonly Dictionary<String, Option> optionsByName = new Dictionary<String, Option>();

        public CommandLineParser()
        {
            // Help takes no value, so its no-op action runs with the matched name; Parse only
            // needs to find it in ParsedOptions.
            help = new Option("h|?|help", "show this message and exit", _ => { });
            foreach (var name in help.Names)
            {
                optionsByName.Add(name, help);
            }
        }

        public void Add(String prototype, String description, Action<String> action)
        {
            if (prototype == null)
                throw new ArgumentNullException(nameof(prototype));
            if (description == null)
                throw new ArgumentNullException(nameof(description));
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // The Option constructor rejects an empty prototype, empty synonyms and synonyms that
            // disagree on ':' versus '='.
            var option = new Option(prototype, description, action);
            options.Add(option);
            foreach (var name in option.Names)
            {
                optionsByName.Add(name, option);
            }
        }

        public void Add<T>(String prototype, String description, Action<T> action)
        {
            if (prototype == null)
                throw new ArgumentNullException(nameof(prototype));
            if (description == null)
                throw new ArgumentNullException(nameof(description));
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // The wrapper converts the raw string each time the option fires. For int? it uses
            // Int32's converter, and a null value, which only a trailing '-' switch passes, gives
            // default(T).
            Add(prototype, description, s =>
            {
                var t = typeof(T);
                var nonNullableType    = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)
                    ? t.GetGenericArguments()[0] : typeof(T);

                var converter = TypeDescriptor.GetConverter(nonNullableType);
                T value;
                try
                {
                    value = s != null ? (T)converter.ConvertFromString(s) : default(T);
                }
                catch (NotSupportedException e)
                {
                    // Only NotSupportedException becomes a CommandLineException; any other
                    // exception from the converter reaches the caller unchanged.
                    throw new CommandLineException("Could not convert string '" + s + "' to type " + nonNullableType.Name + ".", e);
                }

                action(value);
            });
        }

        /// <summary>
        /// Returns true when all arguments were consumed and required options are present, and
        /// false after printing help. Unrecognized arguments and missing required options throw
        /// CommandLineException. Actions run as their options are met, so some may already have run
        /// when a later argument throws.
        /// </summary>
        public Boolean Parse(IEnumerable<String> arguments)
        {
            if (arguments == null)
                throw new ArgumentNullException(nameof(arguments));

            // A fresh context per call keeps one Parse call's ParsedOptions and pending option
            // apart from the next call's.
            var context = new ParsingContext();
            foreach (var argument in arguments)
            {
                if (!Parse(argument, context))
                {
                    throw new CommandLineException("Unrecognized option '" + argument + "'");
                }
            }

            // Help is checked before required options, so -h works even when required options are
            // absent.
            if (context.ParsedOptions.Contains(help))
            {
                WriteOptionDescriptions(Console.Out);
                return false;
            }

            // Only the first missing required option is reported. An option still waiting for a
            // value at the end of the arguments was never recorded, so it counts as missing here.
            var missingRequired = options.FirstOrDefault(o => o.OptionNecessity == OptionNecessity.Required && !context.ParsedOptions.Contains(o));
            if (missingRequired != null)
            {
                throw new CommandLineException("Missing required option '" + String.Join("|", missingRequired.Names) + "'");
            }

            return true;
        }

        IEnumerator<Boolean> IEnumerable<Boolean>.GetEnumerator()
        {
            yield break;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<Boolean>)this).GetEnumerator();
        }

        /// <summary>
        /// Парсит аргументы в строке вида key1=value1;key2=value2
        /// </summary>
        /// <param name="argsString">Входная строка</param>
        /// <returns>Словарь аргументов</returns>
        public static Dictionary<String, String> ParseBundledArgs(String argsString)
        {
            if (argsString == null)
                throw new ArgumentNullException(nameof(argsString));
                
            // Splits on ';' and drops empty items, so "a=1;;b=2;" yields two pairs.
            return ParseBundledArgs(argsString.Split(new[] { Char.Parse(";") }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Парсит аргументы вида key1=value1
        /// </summary>
        /// <param name="args">Входные строки аргументов</param>
        /// <returns>Словарь аргументов</returns>
        public static Dictionary<String, String> ParseBundledArgs(String[] args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            var result = new Dictionary<String, String>();

            foreach (var singleArg in args)
            {
                if (singleArg == null)
                {
                    Log.Warn($"Can't parse bundled value. Value is null");
                    continue;
                }

                // Splits at the first '=' only and trims both sides. " Port = 8080 " gives Port
                // and 8080, and "url=a=b" gives url and a=b; an item without '=' is logged and
                // skipped.
                var splittedPair = singleArg.Split(new[] {Char.Parse("=")}, 2).Select(c => c.Trim()).ToArray();
                if (splittedPair.Length < 2)
                {
                    Log.Warn($"Can't parse bundled value: {singleArg}");
                    continue;
                }

                // A repeated key throws ArgumentException from Dictionary.Add, and keys are
                // case-sensitive.
                result.Add(splittedPair[0], splittedPair[1]);
            }

            return result;
        }

        /// <summary>
        /// Separator and value stay null unless both groups matched. --name= yields separator '='
        /// with an empty, non-null value, which is then passed to the action.
        /// </summary>
        bool GetOptionParts(String argument, out String flag, out String name, out String separator, out String value)
        {
            if (argument == null)
                throw new ArgumentNullException(nameof(argument));

            String f, n, s, v;
            f = n = s = v = null;

            var m = optionPattern.Match(argument);
            if (!m.Success)
            {
                flag = name = separator = value = null;
                return false;
            }

            f = m.Groups["flag"].Value;
            n = m.Groups["name"].Value;
            if (m.Groups["sep"].Success && m.Groups["value"].Success)
            {
                s = m.Groups["sep"].Value;
                v = m.Groups["value"].Value;
            }

            flag      = f;
            name      = n;
            separator = s;
            value     = v;

            return true;
        }

        /// <summary>
        /// Handles one argument. It returns false only when the argument is not a pending value, a
        /// known name, a '+'/'-' switch or a '-' bundle; the caller reports that as unrecognized.
        /// </summary>
        bool Parse(String argument, ParsingContext c)
        {
            if (argument == null)
                throw new ArgumentNullException(nameof(argument));
            if (c == null)
                throw new ArgumentNullException(nameof(c));

            // A pending option takes this argument verbatim as its value, even if it looks like an
            // option: --stopservice --startservice makes "--startservice" the stop name. If the
            // arguments end while an option is pending, its action is never called.
            if (c.CurrentOption != null)
            {
                c.ProcessValue(argument);
                return true;
            }

            String f, n, s, v;
            if (!GetOptionParts(argument, out f, out n, out s, out v))
                return false;

            Option o;
            if (optionsByName.TryGetValue(n, out o))
            {
                c.CurrentOption = o;
                switch (c.CurrentOption.OptionNecessity)
                {
                    case OptionNecessity.None:
                        // An option without a value receives its own matched name as its value,
                        // and any inline value is ignored.
                        c.ProcessValue(n);
                        break;
                    case OptionNecessity.Optional:
                    case OptionNecessity.Required:
                        // Without an inline value the option stays pending, and the next argument
                        // becomes its value.
                        if (v != null)
                            c.ProcessValue(v);
                        break;
                }
                return true;
            }
            // no match; is it a bool option?
            if (ParseBool(argument, n, c))
                return true;

            // is it a bundled option?
            if (ParseBundledValue(f, n + s + v, c))
                return true;

            return false;
        }

        /// <summary>
        /// Accepts name+ or name- where name is registered. '+' passes the whole argument, e.g.
        /// "--x+", as the value, and '-' passes null; the option's declared value type is not
        /// consulted.
        /// </summary>
        Boolean ParseBool(String option, String name, ParsingContext c)
        {
            String rn;
            if (name.Length < 1 || !(name[name.Length - 1] == '+' || name[name.Length - 1] == '-')
                || !optionsByName.ContainsKey(rn = name.Substring(0, name.Length - 1)))
            {
                return false;
            }
            var value = name[name.Length - 1] == '+' ? option : null;
            c.CurrentOption = optionsByName[rn];
            c.ProcessValue(value);
            return true;
        }

        /// <summary>
        /// Only a single '-' flag allows bundling, and each character is looked up as a one-letter
        /// name. With a (no value) and o= registered, -aofile runs a's action with "aofile" and
        /// then o's with "file"; -ao leaves o pending for the next argument.
        /// </summary>
        bool ParseBundledValue(String flag, String optionsBundle, ParsingContext c)
        {
            if (flag != "-")
                return false;

            for (var i = 0; i < optionsBundle.Length; ++i)
            {
                var opt = optionsBundle[i].ToString();
                Option o;
                if (!optionsByName.TryGetValue(opt, out o))
                {
                    // An unknown first letter means the argument is not a bundle, so returning
                    // false lets Parse report it as unrecognized. An unknown later letter throws
                    // after the earlier letters' actions have already run.
                    if (i == 0)
                        return false;

                    throw new CommandLineException("Cannot use unregistered option '" + opt +
                                         "' in bundle '" + flag + optionsBundle + "'.");
                }
                c.CurrentOption = o;
                switch (c.CurrentOption.OptionNecessity)
                {
                    case OptionNecessity.None:
                        c.ProcessValue(optionsBundle);
                        break;
                    case OptionNecessity.Optional:
                    case OptionNecessity.Required:
                        {
                            // A value-taking letter ends the bundle. The rest of the argument
                            // becomes its value or, if nothing follows, the next argument does.
                            if (i + 1 < optionsBundle.Length)
                                c.ProcessValue(optionsBundle.Substring(i + 1));
                            return true;
                        }
                    default:
                        throw new InvalidOperationException("Unknown OptionNecessity: " +
                                                            c.CurrentOption.OptionNecessity);
                }
            }

            return true;
        }

        /// <summary>
        /// Holds the state of one Parse call: the option waiting for a value and the options
        /// already invoked.
        /// </summary>
        sealed class ParsingContext
        {
            public Option CurrentOption { get; set; }

            /// <summary>
            /// Option does not override equality, so the set compares instances; synonyms share one
            /// instance and are counted once.
            /// </summary>
            public readonly HashSet<Option> ParsedOptions = new HashSet<Option>();

            public void ProcessValue(String value)
            {
                if (CurrentOption == null)
                    throw new InvalidOperationException("ParsingContext.Option is null.");

                // The option is recorded only after its action returns, so an action that throws
                // leaves it unrecorded. Clearing CurrentOption ends the wait for a value.
                CurrentOption.Invoke(value);
                ParsedOptions.Add(CurrentOption);
                CurrentOption = null;
            }
        }

        /// <summary>
        /// Writes options in registration order, then help last. For example, "
        /// --stopservice[=VALUE]" is 27 characters and is padded with 2 spaces to column 29. A
        /// prototype of 29 or more characters pushes its description to the next line, indented 29
        /// spaces.
        /// </summary>
        void WriteOptionDescriptions(TextWriter o)
        {
            foreach (var p in options.Append(help))
            {
                var written = 0;
                WriteOptionPrototype(o, p, ref written);

                if (written < OptionWidth)
                    o.Write(new string(' ', OptionWidth - written));
                else
                {
                    o.WriteLine();
                    o.Write(new string(' ', OptionWidth));
                }

                // Continuation lines get OptionWidth + 2 spaces of indent, while the first line
                // starts right at column 29.
                WriteDescription(o, p.Description, new string(' ', OptionWidth + 2), DescriptionFirstWidth, DescriptionRemWidth);
            }
        }

        static void WriteDescription(TextWriter o, String value, String prefix, Int32 firstWidth, Int32 remWidth)
        {
            var indent = false;
            foreach (var line in GetLines(GetDescription(value), firstWidth, remWidth))
            {
                // The first line continues the prototype's output line, and every later one gets
                // the prefix. An empty description still writes one empty line, which ends the
                // option's line.
                if (indent)
                    o.Write(prefix);
                o.WriteLine(line);
                indent = true;
            }
        }

        static void WriteOptionPrototype(TextWriter o, Option option, ref Int32 written)
        {
            var isFirstName = true;
            // Output names from synonyms
            foreach (var name in option.Names)
            {
                if (isFirstName == true)
                {
                    // The first name gets a 3-character "  -" or an 8-character "      --" lead so
                    // that long names line up: in "  -h, --help" and "      --help" the "--"
                    // starts at column 6 in both.
                    Write(o, ref written, name.Length == 1 ? "  -" : "      --");
                    Write(o, ref written, name);
                    isFirstName = false;
                    continue;
                }

                Write(o, ref written, ", ");
                Write(o, ref written, name.Length == 1 ? "-" : "--");
                Write(o, ref written, name);
            }
            
            // Write value placeholder
            if (!new[] {OptionNecessity.Optional, OptionNecessity.Required}.Contains(option.OptionNecessity))
                return;

            if (option.OptionNecessity == OptionNecessity.Optional)
                Write(o, ref written, "[");
            Write(o, ref written, "=" + GetArgumentName(option.Description));
            if (option.OptionNecessity == OptionNecessity.Optional)
                Write(o, ref written, "]");
        }

        private static void Write(TextWriter o, ref int n, String s)
        {
            // n accumulates the characters written, so the caller can pad up to OptionWidth.
            n += s.Length;
            o.Write(s);
        }

        /// <summary>
        /// Takes the placeholder name from the first {0:NAME} or, failing that, the first {NAME} in
        /// the description: "path to {0:FILE}" gives FILE. With no such braces, or no closing
        /// brace, the name is VALUE.
        /// </summary>
        static String GetArgumentName(String description)
        {
            if (description == null)
                return "VALUE";

            foreach (var delim in new[] { "{0:", "{" })
            {
                Int32 start, j = 0;
                // The condition fails on its first test because j is 0, so start is the first
                // occurrence of delim.
                while ((start = description.IndexOf(delim, j, StringComparison.Ordinal)) >= 0 && j != 0 && description[j++ - 1] == '{') 
                    ;
                if (start != -1)
                {
                    var end = description.IndexOf("}", start, StringComparison.Ordinal);
                    if (end != -1)
                        return description.Substring(start + delim.Length, end - start - delim.Length);
                }
            }

            return "VALUE";
        }

        /// <summary>
        /// Strips placeholder braces for display: "{FILE}" and "{0:FILE}" both become FILE, and
        /// "{{" and "}}" become single braces. A lone '}' throws InvalidOperationException, and
        /// text after an unclosed '{' is dropped; start is where kept text inside braces begins, or
        /// -1 outside them.
        /// </summary>
        static String GetDescription(String description)
        {
            if (description == null)
                return String.Empty;
                
            var sb = new StringBuilder(description.Length);
            var start = -1;
            for (var i = 0; i < description.Length; ++i)
            {
                switch (description[i])
                {
                    case '{':
                        if (i == start)
                        {
                            sb.Append('{');
                            start = -1;
                        }
                        else if (start < 0)
                        {
                            start = i + 1;
                        }
                        continue;
                    case '}':
                        if (start < 0)
                        {
                            if ((i + 1) == description.Length || description[i + 1] != '}')
                                throw new InvalidOperationException("Invalid option description: " + description);
                            ++i;
                            sb.Append("}");
                        }
                        else
                        {
                            sb.Append(description.Substring(start, i - start));
                            start = -1;
                        }
                        continue;
                    case ':':
                        // A ':' inside braces moves the kept text past it, which is how the 0: in
                        // {0:FILE} is dropped.
                        if (start >= 0)
                            start = i + 1;
                        else
                            sb.Append(description[i]);
                        continue;
                    default:
                        if (start < 0)
                            sb.Append(description[i]);
                        continue;
                }
            }
            return sb.ToString();
        }

        static IEnumerable<String> GetLines(String description, Int32 firstWidth, Int32 remWidth)
        {
            // The first line wraps at firstWidth and all later lines at remWidth.
            return StringCoda.WrappedLines(description, firstWidth, remWidth);
        }

        /// <summary>
        /// The parsed form of a prototype such as "o|out=". Names are split on '|' or ';', a
        /// trailing '=' makes the option required and ':' optional, so this one has names o and out
        /// and is Required.
        /// </summary>
        sealed class Option
        {
            static readonly char[] NameTerminator = { '=', ':' };

            public string           Description      { get; }
            public OptionNecessity  OptionNecessity  { get; }
            internal IReadOnlyCollection<string> Names { get; }

            readonly Action<string> action;

            public Option(string prototype, string description, Action<string> action)
            {
                if (prototype == null)
                    throw new ArgumentNullException(nameof(prototype));
                if (prototype.Length == 0)
                    throw new ArgumentException("Cannot be the empty string.", nameof(prototype));
                if (action == null)
                    throw new ArgumentNullException(nameof(action));

                Description = description;
                this.action = action;

                var proto = new List<string>();
                foreach (var optionName in prototype.Split('|', ';'))
                {
                    if (string.IsNullOrWhiteSpace(optionName))
                        throw new ArgumentException("Empty option names are not supported.", nameof(prototype));

                    var terminatorIndex = optionName.IndexOfAny(NameTerminator);
                    if (terminatorIndex == -1)
                    {
                        proto.Add(optionName);
                        continue;
                    }

                    proto.Add(optionName.Substring(0, terminatorIndex));
                    var necessity = GetOptionValueType(optionName[terminatorIndex]);
                    // The first terminator found sets the necessity. A later synonym with the
                    // other terminator throws, and synonyms without a terminator leave it
                    // unchanged.
                    if (OptionNecessity == OptionNecessity.None)
                        OptionNecessity = necessity;
                    else if (OptionNecessity != necessity)
                        throw new ArgumentException($"Conflicting option types: '{OptionNecessity}' vs. '{necessity}'.", nameof(prototype));
                }

                this.Names = proto;
            }

            public void Invoke(string value)
            {
                action(value);
            }
        }

        /// <summary>
        /// None means the option takes no value. Required options must appear or Parse throws; both
        /// Optional and Required take a value inline or from the next argument.
        /// </summary>
        enum OptionNecessity
        {
            None,
            Optional,
            Required
        }

        static OptionNecessity GetOptionValueType(char separator)
        {
            // Only ':' and '=' reach here, as they are the only NameTerminator characters.
            switch (separator)
            {
                case ':':
                    return OptionNecessity.Optional;
                case '=':
                    return OptionNecessity.Required;
                default:
                    throw new ArgumentOutOfRangeException(nameof(separator), separator, "Unsupported separator.");
            }
        }

        static class StringCoda
        {
            /// <summary>
            /// Widths are used in order, and the last one repeats once they run out. The null check
            /// runs eagerly, while the iterator body, width validation included, runs only when
            /// enumerated.
            /// </summary>
            public static IEnumerable<String> WrappedLines(String self, params Int32[] widths)
            {
                if (widths == null)
                    throw new ArgumentNullException(nameof(widths));
                return CreateWrappedLinesIterator(self, widths);
            }

            static IEnumerable<String> CreateWrappedLinesIterator(String self, IEnumerable<Int32> widths)
            {
                // Null or empty text still yields one empty line.
                if (string.IsNullOrEmpty(self))
                {
                    yield return string.Empty;
                    yield break;
                }
                using (var ewidths = widths.GetEnumerator())
                {
                    Boolean? hw = null;
                    var width = GetNextWidth(ewidths, Int32.MaxValue, ref hw);

                    var start = 0;
                    do
                    {
                        var end = GetLineEnd(start, width, self);
                        var lastChar = self[end - 1];
                        var cont = false;
                        // A break at whitespace drops that character from both lines. A break
                        // inside a word before the text ends moves the last letter to the next
                        // line and appends '-': "abcdef" at width 4 gives "abc-" and continues at
                        // d.
                        if (char.IsWhiteSpace(lastChar))
                            --end;
                        else if (end != self.Length && !IsEolChar(lastChar))
                        {
                            cont = true;
                            --end;
                        }
                        var line = self.Substring(start, end - start) + (cont ? "-" : "");
                        yield return line;
                        start = end;
                        if (char.IsWhiteSpace(lastChar))
                            ++start;
                        width = GetNextWidth(ewidths, width, ref hw);
                    } while (start < self.Length);
                }
            }

            /// <summary>
            /// eValid is null before the first call and then records whether the enumerator still
            /// has items; once it is false, the current width is reused. A width below 2 throws,
            /// leaving room for one character plus the hyphen.
            /// </summary>
            static Int32 GetNextWidth(IEnumerator<Int32> widths, int curWidth, ref Boolean? eValid)
            {
                if (eValid.HasValue && eValid.Value == false)
                {
                    return curWidth;
                }

                eValid = widths.MoveNext();
                curWidth = eValid.Value ? widths.Current : curWidth;
                const String hyphenString = ".-";
                if (curWidth < hyphenString.Length)
                    throw new ArgumentOutOfRangeException(nameof(widths), $"Element must be >= {hyphenString.Length}, was {curWidth}.");
                return curWidth;
            }

            static Boolean IsEolChar(Char c)
            {
                // Any character that is not a letter or digit, punctuation included, is a possible
                // break point.
                return !char.IsLetterOrDigit(c);
            }

            /// <summary>
            /// Returns the exclusive end of the next line. That is just past a '\n' in the window;
            /// otherwise just past the last break character; otherwise the window end when there is
            /// no break or the window reaches the text end. "one two three" at width 8 ends at 8,
            /// giving "one two" and then "three".
            /// </summary>
            static Int32 GetLineEnd(Int32 start, Int32 length, String description)
            {
                Int32 end = Math.Min(start + length, description.Length);
                Int32 sep = -1;
                for (var i = start; i < end; ++i)
                {
                    if (description[i] == '\n')
                        return i + 1;
                    if (IsEolChar(description[i]))
                        sep = i + 1;
                }
                if (sep == -1 || end == description.Length)
                    return end;
                return sep;
            }
        }
    }
}
