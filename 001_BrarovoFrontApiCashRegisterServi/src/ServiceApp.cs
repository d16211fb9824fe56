/*
 * Runs as a console tool that, in a fixed order, stops a Windows service, rewrites key/value lines
 * in a config file and starts a service; each step runs only when its argument is given. The
 * configargs string becomes a dictionary. Its filepath and configdelimiter entries steer the edit,
 * and its other entries are the keys to replace via ConfigEditorHelper. A failure sets an exit
 * code without skipping later steps, and any exception's HResult becomes the exit code.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.CashRegisterServiceApp.ConsoleUtils;
using Brarovo.Front.Api.CashRegisterServiceApp.Services;
using log4net;

namespace Brarovo.Front.Api.CashRegisterServiceApp
{
    class ServiceApp
    {
        /// <summary>
        /// Параметры командной строки
        /// </summary>
        static class CmdArgs
        {
            /// <summary>
            /// Путь к файлу конфигурации
            /// </summary>
            public const string FilePath = "filepath";

            /// <summary>
            /// Разделитель в файле конфигурации
            /// </summary>
            public const string ConfigDelimiter = "configdelimiter";
        }

        /// <summary>
        /// Разделитель по-умолчанию в файле конфигурации
        /// </summary>
        const Char DefaultConfigLineDelimiter = '=';

        /// <summary>
        /// Логгер
        /// </summary>
        static readonly ILog Log = LogManager.GetLogger(typeof(ServiceApp));

        /// <summary>
        /// Точка входа
        /// </summary>
        /// <param name="commands">Параметры командной строки</param>
        /// <returns>Код завершения</returns>
        static Int32 Main(String[] commands)
        {
            try
            {
                var args = CommandLineArgs.TryParse(commands);
                if (args == null)
                    return ExitCodes.CantParseCmdArgs;

                // A later failure overwrites an earlier code. A failed stop (-3) followed by a
                // missing filepath leaves -2, and a failed start afterwards sets -3 again.
                var exitCode = ExitCodes.Success;
                if (!String.IsNullOrEmpty(args.StopServiceName))
                {
                    var stopResult = ServiceHelper.TryStop(args.StopServiceName);
                    Log.Info($"Trying to stop service: {args.StopServiceName}. Result: {stopResult}");
                    if (!stopResult)
                        exitCode = ExitCodes.ServiceChangeStateFailed;
                }

                if (!String.IsNullOrEmpty(args.ModifyConfigFileArgs))
                {
                    // Items of configargs are separated by ';', e.g. "filepath=c:\a.ini;Port=8080"
                    // gives { filepath: "c:\a.ini", Port: "8080" }.
                    var modifyArgsString = args.ModifyConfigFileArgs.Split(new[] {Char.Parse(";")},
                        StringSplitOptions.RemoveEmptyEntries);
                    // Execution continues after this warning. An empty list yields an empty
                    // dictionary, so the filepath check below also fails and no file is touched.
                    if (!modifyArgsString.Any())
                    {
                        Log.Warn("Can't parse modify config file args. Args: " + args.ModifyConfigFileArgs);
                        exitCode = ExitCodes.ModifyFileArgsIsNotConfigured;
                    }

                    var modifyArgsDict = CommandLineParser.ParseBundledArgs(modifyArgsString);

                    string sourceConfigPath;
                    if (!modifyArgsDict.TryGetValue(CmdArgs.FilePath, out sourceConfigPath))
                    {
                        Log.Warn("Can't get path to config file from args");
                        exitCode = ExitCodes.ModifyFileArgsIsNotConfigured;
                    }

                    var delimiter = DefaultConfigLineDelimiter;
                    string parsedDelimiter;
                    // A configdelimiter that is not exactly one character is ignored, and '=' is
                    // kept.
                    if (modifyArgsDict.TryGetValue(CmdArgs.ConfigDelimiter, out parsedDelimiter) &&
                        parsedDelimiter.Length == 1)
                    {
                        Log.Info("Get config delimiter from args: " + parsedDelimiter);
                        delimiter = parsedDelimiter.First();
                    }

                    // The control entries are removed so that only the remaining pairs are matched
                    // against keys in the file.
                    modifyArgsDict.Remove(CmdArgs.FilePath);
                    modifyArgsDict.Remove(CmdArgs.ConfigDelimiter);

                    if (!String.IsNullOrEmpty(sourceConfigPath))
                    {
                        // The whole file is read before writing. ModifyConfiguration is lazy, and
                        // WriteAllLines enumerates it while overwriting the same path.
                        var sourceConfig = File.ReadAllLines(sourceConfigPath);
                        var modifiedConfig = ConfigEditorHelper.ModifyConfiguration(sourceConfig, modifyArgsDict,
                            delimiter);
                        File.WriteAllLines(sourceConfigPath, modifiedConfig);
                    }
                }

                if (!String.IsNullOrEmpty(args.StartServiceName))
                {
                    var startResult = ServiceHelper.TryStart(args.StartServiceName);
                    Log.Info($"Trying to start service: {args.StartServiceName}. Result: {startResult}");
                    if (!startResult)
                        exitCode = ExitCodes.ServiceChangeStateFailed;
                }

                return exitCode;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // The exception's HResult is returned as the process exit code.
                return ex.HResult;
            }
        }
    }
}
