/*
 * Turns the process arguments into the three values the app acts on: a service to stop, a service
 * to start and a configargs string. It returns null after help was printed or when parsing failed.
 */
using System;

namespace Brarovo.Front.Api.CashRegisterServiceApp.ConsoleUtils
{
    public sealed class CommandLineArgs
    {
        public String StopServiceName { get; private set; }

        public String StartServiceName { get; private set; }

        public String ModifyConfigFileArgs { get; private set; }

        public static CommandLineArgs TryParse(String[] args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            var result = new CommandLineArgs();
            // Each prototype ends in ':', so its value is optional. The value may come inline, as
            // --stopservice=Name or /stopservice:Name, or as the next argument.
            var parser = new CommandLineParser
            {
                { "stopservice:", "Name of service that should be stopped", x => result.StopServiceName = x },
                { "startservice:", "Name of service that should be started", x => result.StartServiceName = x },
                { "configargs:", "Semicolon separated list of arguments for modifying config file", x => result.ModifyConfigFileArgs = x },
            };

            try
            {
                // Parse returns false only after printing help, so a null result here is not
                // always an error.
                if (!parser.Parse(args))
                    return null;
            }
            catch (CommandLineException e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine("Try '--help' for more information.");
                return null;
            }

            return result;
        }
    }
}
