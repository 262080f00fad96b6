/*
 * Copies one file. When the destination is an existing directory, the file keeps its name inside
 * it. Otherwise the destination is taken as the full target path, and its parent directory is
 * created first. The copy goes through a temporary file, so the target is replaced only after the
 * whole file has been copied.
 */
using System.IO;
using CommandLine;
using Spectre.Console;

namespace DalbeMex.Cli.Handlers
{
    internal class CopyFile : IHandler<CopyFile.Options>
    {
        [Verb("copy-file", HelpText = "Copies a single file to another location.")]
        internal class Options
        {
            [Option("source", Required = true, HelpText = "The path of the source file.")]
            public string Source { get; set; }

            [Option("destination", Required = true,
                HelpText = "The path of the destination directory/folder or filename.")]
            public string Destination { get; set; }
        }

        public void Handle(Options options)
        {
            // A missing source prints an error and returns without setting an exit code.
            if (!File.Exists(options.Source))
            {
                ConsoleExtensions.WriteError($"Source file '{options.Source}' does not exist");
                return;
            }

            var fileName = Path.GetFileName(options.Source);

            if (Directory.Exists(options.Destination))
            {
                AnsiConsole.WriteLine($"Copying {options.Source} to {options.Destination}");
                var destinationPath = Path.Combine(options.Destination, fileName);

                FileHelpers.CopyWithTemporaryFile(options.Source, destinationPath);
            }
            else
            {
                var directoryPath = Path.GetDirectoryName(options.Destination);
                // For a bare name such as "out.txt" the directory part is empty, so nothing is
                // created and the copy lands in the working directory.
                if (string.IsNullOrEmpty(directoryPath) == false)
                {
                    AnsiConsole.WriteLine($"Creating {directoryPath}");
                    Directory.CreateDirectory(directoryPath);
                }

                AnsiConsole.WriteLine($"Copying {options.Source} to {options.Destination}");
                FileHelpers.CopyWithTemporaryFile(options.Source, options.Destination);
            }
        }
    }
}
