/*
 * Entry point that finds verbs and dispatches them by reflection. Every type in this assembly
 * carrying a Verb attribute is offered to the command-line parser. The parsed options object is
 * then routed to each type implementing IHandler for exactly that options type. Types implementing
 * IIgnore are skipped in both steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommandLine;
using Spectre.Console;

namespace DalbeMex.Cli
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            ParserResult<object> result;
            var verbs = _LoadVerbs();

            // With no verb types found, the arguments are parsed without verbs.
            if (verbs.Length == 0)
                result = Parser.Default.ParseArguments<object>(args);
            else
                result = Parser.Default.ParseArguments(args, verbs);

            result
                .WithParsed(_Handle)
                .WithNotParsed(errors => _HandleErrors(result, errors));
        }

        private static void _HandleErrors(ParserResult<object> result, IEnumerable<Error> errors)
        {

        }

        private static Type[] _LoadVerbs()
        {
            return Assembly.GetExecutingAssembly()
                .GetTypes()
                .Where(t => t.GetCustomAttribute<VerbAttribute>() != null)
                .Where(o => typeof(IIgnore).IsAssignableFrom(o) == false)
                .ToArray();
        }

        private static void _Handle(object options)
        {
            var types = Assembly.GetExecutingAssembly()
                .GetTypes();

            foreach (var type in types)
            {
                var interfaces = type.GetInterfaces();
                if (interfaces.Any(i => i == typeof(IIgnore)))
                    continue;

                foreach (var implementedInterface in interfaces)
                {
                    // Matching requires the exact options type, so a handler declared for a base
                    // type of the options would not be selected.
                    if (implementedInterface.IsGenericType && implementedInterface.GetGenericTypeDefinition() == typeof(IHandler<>) &&
                        implementedInterface.GetGenericArguments()[0] == options.GetType())
                    {
                        // The handler needs a public parameterless constructor, and a new instance
                        // serves each call.
                        var instance = Activator.CreateInstance(type);
                        // Handle is looked up by name on the concrete type.
                        var method = instance.GetType().GetMethod(nameof(IHandler<IIgnore>.Handle));
                        try
                        {
                            method.Invoke(instance, [options]);
                        }
                        catch (Exception e)
                        {
                            // Exceptions thrown by a handler arrive wrapped by reflection and are
                            // printed here without ending the process, which then exits with code 1.
                            AnsiConsole.WriteException(e, ExceptionFormats.ShortenEverything);
                            Environment.ExitCode = 1;
                        }

                        // break leaves only the interface loop; the scan over types goes on, so
                        // every type that handles this options type runs.
                        break;
                    }
                }
            }
        }
    }
}
