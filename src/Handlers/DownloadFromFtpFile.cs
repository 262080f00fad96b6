/*
 * Downloads one file from an FTP or FTPS server, with three progress rows for connecting,
 * downloading and disconnecting. The file is fetched into a ".temp" sibling, moved over the local
 * path, and then given the remote file's modification time.
 */
using System.IO;
using System.Net.Security;
using CommandLine;
using FluentFTP;
using Spectre.Console;

namespace DalbeMex.Cli.Handlers
{
    internal class DownloadFromFtpFile : IHandler<DownloadFromFtpFile.Options>
    {
        [Verb("download-ftp-file", HelpText = "Downloads a file from FTP(S).")]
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

            [Option("remote-file-path", Required = true, HelpText = "The remote path of file to download.")]
            public string RemoteFilePath { get; set; }

            [Option("local-file-path", Required = true, HelpText = "The local path to download the file to.")]
            public string LocalFilePath { get; set; }

            [Option("encryption-mode", Default = FtpEncryptionMode.None,
                HelpText = "The encryption mode for FTPS connections: None | Implicit | Explicit | Auto.")]
            public FtpEncryptionMode EncryptionMode { get; set; }
        }

        public void Handle(Options options)
        {
            AnsiConsole.Progress()
                .WithStandardColumns()
                .Start(ctx =>
                {
                    using (var client =
                           new FtpClient(options.Host, options.Username, options.Password, options.Port))
                    {
                        client.Config.EncryptionMode = options.EncryptionMode;
                        // As in the directory download, a certificate is accepted only when there
                        // are no SSL policy errors.
                        client.ValidateCertificate += (control, args) => { args.Accept = args.PolicyErrors == SslPolicyErrors.None; };

                        var fileLocation = $"{options.RemoteFilePath} to {options.LocalFilePath}";

                        // All three rows are added before connecting, so the display lists every
                        // step, in order, from the start.
                        var connectingTask = ctx.AddTask("Connect");
                        var downloadingTask = ctx.AddTask("Download");
                        var disconnectingTask = ctx.AddTask("Disconnect");


                        connectingTask.Begin("Connecting...");
                        client.Connect();
                        connectingTask.Finish("Connected");

                        downloadingTask.Begin($"Downloading {fileLocation}");
                        // Passing true requests the modification date, which is copied onto the
                        // local file after the move.
                        var ftpInfo = client.GetObjectInfo(options.RemoteFilePath, true);
                        // For "report.csv" the temporary path is "report.csv.temp"; any existing
                        // file there is overwritten by the download.
                        var temporaryLocalPath = Path.ChangeExtension(options.LocalFilePath,
                            Path.GetExtension(options.LocalFilePath) + ".temp");
                        // Progress arrives as a percentage, which fits the task's default maximum
                        // of 100.
                        client.DownloadFile(temporaryLocalPath, options.RemoteFilePath, FtpLocalExists.Overwrite,
                            FtpVerify.None, progress => { downloadingTask.Value(progress.Progress); });
                        // The local path is replaced only after the whole file has been received.
                        FileHelpers.MoveWithOverwrite(temporaryLocalPath, options.LocalFilePath);

                        var fileInfo = new FileInfo(options.LocalFilePath);
                        fileInfo.LastWriteTimeUtc = ftpInfo.Modified;

                        downloadingTask.Finish("Downloaded");


                        disconnectingTask.Begin("Disconnecting...");
                        // An exception in any earlier step skips the disconnect row, but leaving
                        // the using block still disposes the client.
                        client.Disconnect();
                        disconnectingTask.Finish("Disconnected");
                    }
                });
        }
    }
}
