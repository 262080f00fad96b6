/*
 * Downloads the files of one remote FTP or FTPS directory into a local directory while showing a
 * Spectre progress display. A single client connects and lists the remote directory. For each
 * plain file whose name passes the filters, it adds a progress row, downloads to a ".temp" file,
 * moves that file into place and copies the server's modification time onto it. Names that would
 * resolve outside the local directory are skipped, and subdirectories are not descended into.
 */
using System;
using System.IO;
using System.Net.Security;
using CommandLine;
using FluentFTP;
using Spectre.Console;

namespace DalbeMex.Cli.Handlers
{
    internal class DownloadFromFtpDirectory : IHandler<DownloadFromFtpDirectory.Options>
    {
        [Verb("download-ftp-directory", HelpText = "Downloads a directory from FTP(S).")]
        internal class Options
        {
            [Option("host", Required = true, HelpText = "The host name.")]
            public string Host { get; set; }

            [Option("port", HelpText = "The port number.", Default = 21)]
            public int Port { get; set; }

            [Option("username", HelpText = "The username.")]
            public string Username { get; set; }

            [Option("password", HelpText = "The password.")]
            public string Password { get; set; }

            [Option("remote-directory-path", Required = true, HelpText = "The remote path of directory to download.")]
            public string RemoteDirectoryPath { get; set; }

            [Option("local-directory-path", Required = true,
                HelpText = "The local path to download the files to.")]
            public string LocalDirectoryPath { get; set; }

            [Option("filter",
                HelpText =
                    "A wildcard filter to determine which files to download, for example: *.mp3 to download all .mp3 files.")]
            public string Filter { get; set; }

            [Option("regex-filter",
                HelpText =
                    "A regular expression filter to determine which files to download, for example: Part [0-9]+ to download the word Part followed by a number.")]
            public string RegexFilter { get; set; }

            [Option("encryption-mode", Default = FtpEncryptionMode.None,
                HelpText = "The encryption mode for FTPS connections: None | Implicit | Explicit | Auto.")]
            public FtpEncryptionMode EncryptionMode { get; set; }
        }

        public void Handle(Options options)
        {
            var fileRegexMatcher = new FileRegexMatcher(options.Filter, options.RegexFilter);

            AnsiConsole.Progress()
                .WithStandardColumns()
                .Start(ctx =>
                {
                    using (var client =
                           new FtpClient(options.Host, options.Username, options.Password, options.Port))
                    {
                        client.Config.EncryptionMode = options.EncryptionMode;
                        // A certificate is accepted only when no SSL policy errors are reported;
                        // any error rejects it.
                        client.ValidateCertificate += (control, args) => { args.Accept = args.PolicyErrors == SslPolicyErrors.None; };

                        var connectingTask = ctx.AddTask("Connect");
                        connectingTask.Begin("Connecting...");
                        client.Connect();
                        connectingTask.Finish("Connected");

                        // FtpListOption.Modify asks for each item's modification time, which is
                        // later written onto the local file.
                        foreach (var item in client.GetListing(options.RemoteDirectoryPath, FtpListOption.Modify))
                        {
                            // Directories and links in the listing are ignored.
                            if (item.Type == FtpObjectType.File)
                            {
                                if (fileRegexMatcher.Matches(item.Name))
                                {
                                    var downloadingTask = ctx.AddTask("Download " + item.Name);
                                    downloadingTask.Begin("Downloading " + item.Name);

                                    var localPath = Path.Combine(options.LocalDirectoryPath, item.Name);
                                    // A name such as "../x" combines to "out/../x", which resolves
                                    // beside "out" rather than inside it, so the item is reported
                                    // and skipped.
                                    if (!_IsInsideDirectory(options.LocalDirectoryPath, localPath))
                                    {
                                        ConsoleExtensions.WriteError(
                                            $"Skipping {item.Name}: it resolves outside {options.LocalDirectoryPath}");
                                        // Stopping leaves the skipped row short of 100%, and the
                                        // loop moves on to the next item.
                                        downloadingTask.StopTask();
                                        continue;
                                    }

                                    var temporaryFilePath = Path.ChangeExtension(localPath,
                                        Path.GetExtension(localPath) + ".temp");
                                    // Progress is reported as a percentage, which fits the task's
                                    // default maximum of 100. A temp file left over from an
                                    // earlier run is overwritten.
                                    client.DownloadFile(temporaryFilePath, item.FullName, FtpLocalExists.Overwrite,
                                        FtpVerify.None, progress => { downloadingTask.Value(progress.Progress); });
                                    // The final name appears only after the whole file has
                                    // arrived.
                                    FileHelpers.MoveWithOverwrite(temporaryFilePath, localPath);

                                    var fileInfo = new FileInfo(localPath);
                                    // The local timestamp is set to the remote one, so the
                                    // downloaded file's date mirrors the server.
                                    fileInfo.LastWriteTimeUtc = item.Modified;

                                    downloadingTask.Finish("Downloaded");
                                }
                            }
                        }

                        var disconnectingTask = ctx.AddTask("Disconnect");
                        disconnectingTask.Begin("Disconnecting...");
                        client.Disconnect();
                        disconnectingTask.Finish("Disconnected");
                    }
                });
        }

        private static bool _IsInsideDirectory(string directoryPath, string path)
        {
            // The trailing separator is trimmed and then exactly one is appended. As a result
            // "out/" and "out" give the same base, and "outer/x" does not count as inside "out".
            // An empty directory means the working directory.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(directoryPath) ? "." : directoryPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Both sides are full paths and are compared without regard to case.
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
