/*
 * A hidden verb that writes "Hello" to the console, giving a handler with no options for checking
 * the dispatch path.
 */
using CommandLine;
using Spectre.Console;

namespace DalbeMex.Cli.Handlers
{
    internal class Hello : IHandler<Hello.Options>
    {
        [Verb("hello", Hidden = true, HelpText = "Writes Hello to the console (used for testing)")]
        internal class Options
        {
        }

        public void Handle(Options options)
        {
            AnsiConsole.WriteLine("Hello");
        }
    }
}
