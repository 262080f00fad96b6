/*
 * Picks one file from a source directory and copies it the same way copy-file does. The candidates
 * are the top-level files whose names pass the wildcard and regex filters. They are ordered
 * newest-first by the chosen strategy, and the first one is copied. When the destination is an
 * existing directory, the file keeps its name there; otherwise the destination is the target file
 * path.
 */
using System;
using System.IO;
using System.Linq;
using CommandLine;
using Spectre.Console;

namespace DalbeMex.Cli.Handlers
{
    internal class CopyNewestFile : IHandler<CopyNewestFile.Options>
    {
        [Verb("copy-newest-file", HelpText = "Copies the newest file in a specify directory/folder to another location.")]
        internal class Options
        {
            [Option("source", Required = true, HelpText = "The path of the source directory/folder.")]
            public string Source { get; set; }

            [Option("destination", Required = true,
                HelpText = "The path of the destination directory/folder or filename.")]
            public string Destination { get; set; }

            [Option("filter",
                HelpText =
                    "A wildcard filter to determine which files to consider, for example: *.mp3 to consider all .mp3 files.")]
            public string Filter { get; set; }

            [Option("regex-filter",
                HelpText =
                    "A regular expression filter to determine which files to consider, for example: Part [0-9]+ to download the word Part followed by a number.")]
            public string RegexFilter { get; set; }

            /// <summary>
            /// LastModifiedDate is used when the option is left out.
            /// </summary>
            [Option("strategy", Default = NewestFileStrategyEnum.LastModifiedDate,
                HelpText =
                    "The strategy to use to determine the newest file: \nLastModifiedDate: Looks at the last modified date of the file. The file with the latest date is used.\nCreatedDate: Looks at the created date of the file. The file with the latest date is used.\nFileNameAlpha: Sorts the file in reverse alphabetical order. The first file is used. Useful if the file is named in a sortable format like YYYYMMDDHHMMSS.")]
            public NewestFileStrategyEnum NewestFileStrategy { get; set; }

            internal enum NewestFileStrategyEnum
            {
                LastModifiedDate,
                CreatedDate,
                FileNameAlpha
            }
        }

        public void Handle(Options options)
        {
            var directoryInfo = new DirectoryInfo(options.Source);
            if (directoryInfo.Exists == false)
            {
                ConsoleExtensions.WriteError($"Directory {directoryInfo.FullName} does not exist.");
                return;
            }

            var fileRegexMatcher = new FileRegexMatcher(options.Filter, options.RegexFilter);

            // GetFiles lists only this directory, not its subdirectories. The query is lazy, so
            // filtering and sorting run only when FirstOrDefault enumerates it.
            var files = directoryInfo.GetFiles().Where(fileInfo => fileRegexMatcher.Matches(fileInfo.Name));

            switch (options.NewestFileStrategy)
            {
                case Options.NewestFileStrategyEnum.LastModifiedDate:
                    // OrderByDescending is stable, so files with equal times keep the order in
                    // which GetFiles returned them.
                    files = files.OrderByDescending(o => o.LastWriteTime);
                    break;

                case Options.NewestFileStrategyEnum.CreatedDate:
                    files = files.OrderByDescending(o => o.CreationTime);
                    break;

                case Options.NewestFileStrategyEnum.FileNameAlpha:
                    // Names compare as strings, not numbers: "file-9" sorts ahead of "file-10"
                    // because '9' is greater than '1', so numeric parts order correctly only when
                    // they have a fixed width.
                    files = files.OrderByDescending(o => o.Name);
                    break;

                default:
                    // Reached only for a value outside the three named strategies.
                    throw new ArgumentOutOfRangeException();
            }

            var newestFile = files.FirstOrDefault();
            // With no candidates, FirstOrDefault yields null. The message then says whether the
            // filter or an empty folder is the cause, and nothing is copied.
            if (newestFile == null)
            {
                if (options.Filter != null || options.RegexFilter != null)
                    ConsoleExtensions.WriteError("No files in the folder that match the filter.");
                else
                    ConsoleExtensions.WriteError("No files in the folder.");

                return;
            }

            if (Directory.Exists(options.Destination))
            {
                AnsiConsole.WriteLine($"Copying {newestFile.FullName} to {options.Destination}");
                var destination = Path.Combine(options.Destination, newestFile.Name);

                // A ".temp" file is written next to the destination and then moved over it,
                // replacing any file with that name.
                FileHelpers.CopyWithTemporaryFile(newestFile.FullName, destination);

                AnsiConsole.WriteLine($"Copying {newestFile.FullName} to {options.Destination}");
            }
            else
            {
                // As in copy-file, a bare file name has no directory part, so nothing is created
                // and the copy goes to the working directory.
                var directoryPath = Path.GetDirectoryName(options.Destination);
                if (string.IsNullOrEmpty(directoryPath) == false)
                {
                    AnsiConsole.WriteLine($"Creating {directoryPath}");
                    Directory.CreateDirectory(directoryPath);
                }

                AnsiConsole.WriteLine($"Copying {newestFile.FullName} to {options.Destination}");
                FileHelpers.CopyWithTemporaryFile(newestFile.FullName, options.Destination);
            }
        }
    }
}
