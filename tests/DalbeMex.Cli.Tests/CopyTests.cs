/*
 * Drives the copy-file and copy-newest-file verbs as a child process against files in a temporary
 * folder that Dispose deletes with its contents. Checks look only at what the program leaves on
 * disk or prints: names in a folder, a file's content and error messages. _Write stores each
 * file's relative path as its content, so reading a single copied file shows which source was
 * chosen.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DalbeMex.Cli.Tests
{
    public class CopyTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        private readonly string m_root = Directory.CreateTempSubdirectory("dalbemex").FullName;

        public void Dispose()
        {
            Directory.Delete(m_root, true);
        }

        [Fact]
        public void CopyFile_IntoExistingFolder_KeepsTheSourceName()
        {
            File.WriteAllText(Path.Combine(m_root, "a.txt"), "content");
            Directory.CreateDirectory(Path.Combine(m_root, "out"));

            // The destination names an existing folder, so the copy keeps the source name a.txt
            // inside it.
            Cli.Run(m_root, "copy-file", "--source", "a.txt", "--destination", "out");

            Assert.Equal(["a.txt"], _Names("out"));
            Assert.Equal("content", File.ReadAllText(Path.Combine(m_root, "out", "a.txt")));
        }

        [Fact]
        public void CopyFile_ToPathWithMissingParent_CreatesTheFolder_AndMissingSourceWritesNothing()
        {
            File.WriteAllText(Path.Combine(m_root, "a.txt"), "content");

            Cli.Run(m_root, "copy-file", "--source", "a.txt", "--destination", "new/dir/b.txt");
            Assert.Equal(["b.txt"], _Names("new/dir"));

            // The missing source has to stop the verb before it creates the destination's parent
            // folder, which the last assertion checks.
            var output = Cli.Run(m_root, "copy-file", "--source", "missing.txt", "--destination", "other/c.txt");
            Assert.Contains("Source file 'missing.txt' does not exist", output);
            Assert.False(Directory.Exists(Path.Combine(m_root, "other")));
        }

        [Theory]
        [InlineData("LastModifiedDate", "m.txt")]
        [InlineData("CreatedDate", "a.txt")]
        [InlineData("FileNameAlpha", "z.txt")]
        public void CopyNewestFile_EachStrategyPicksItsOwnFile(string strategy, string expected)
        {
            // Created first but last by name; then the newest modified; then the newest created.
            // CreationTime on Linux may be the earlier of change and modified time, so m.txt gets
            // its future time before a.txt is written.
            _Write("source/z.txt");
            _Write("source/m.txt");
            // m.txt is stamped a day ahead, so LastModifiedDate picks it even though a.txt is
            // written after it.
            File.SetLastWriteTime(Path.Combine(m_root, "source/m.txt"), DateTime.Now.AddDays(1));
            _Write("source/a.txt");
            Directory.CreateDirectory(Path.Combine(m_root, "out"));

            // Expected picks: LastModifiedDate takes m.txt through its future time, CreatedDate
            // takes a.txt because it is written last, and FileNameAlpha takes z.txt, the name that
            // sorts last.
            Cli.Run(m_root, "copy-newest-file", "--source", "source", "--destination", "out", "--strategy", strategy);

            Assert.Equal([expected], _Names("out"));
        }

        [Fact]
        public void CopyNewestFile_WildcardIsAnchored_RegexMatchesAnywhere()
        {
            _Write("source/a.mp3");
            _Write("source/b.mp3.bak");
            _Write("source/Part 12 notes.txt");

            // The destination does not exist, so it becomes a file. *.mp3 must take a.mp3 and not
            // b.mp3.bak, which it would only match if the pattern were not required to cover the
            // whole name.
            Cli.Run(m_root, "copy-newest-file", "--source", "source", "--destination", "wild", "--filter", "*.mp3");
            Assert.Equal("source/a.mp3", File.ReadAllText(Path.Combine(m_root, "wild")));

            // The regex matches inside 'Part 12 notes.txt' without covering the whole name.
            Cli.Run(m_root, "copy-newest-file", "--source", "source", "--destination", "regex",
                "--regex-filter", "Part [0-9]+");
            Assert.Equal("source/Part 12 notes.txt", File.ReadAllText(Path.Combine(m_root, "regex")));
        }

        [Fact]
        public void CopyNewestFile_ReportsMissingFolder_EmptyFolder_AndFilterMatchingNothing()
        {
            // The message carries the full path combined with the working directory, not the
            // relative argument as given.
            Assert.Contains($"Directory {Path.Combine(m_root, "missing")} does not exist.",
                Cli.Run(m_root, "copy-newest-file", "--source", "missing", "--destination", "out"));

            Directory.CreateDirectory(Path.Combine(m_root, "empty"));
            Assert.Contains("No files in the folder.",
                Cli.Run(m_root, "copy-newest-file", "--source", "empty", "--destination", "out"));

            _Write("source/a.txt");
            Assert.Contains("No files in the folder that match the filter.",
                Cli.Run(m_root, "copy-newest-file", "--source", "source", "--destination", "out", "--filter", "*.mp3"));
            // None of the three failing runs may leave an out file behind.
            Assert.False(File.Exists(Path.Combine(m_root, "out")));
        }

        /// <summary>
        /// Writes the relative path as the file's content, a moment after the previous file.
        /// </summary>
        private void _Write(string relativePath)
        {
            // The 50 ms pause keeps timestamps distinct, so creation and modification order follow
            // call order.
            Thread.Sleep(50);
            var path = Path.Combine(m_root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, relativePath);
        }

        private string[] _Names(string relativePath)
        {
            // Names are sorted so that comparisons do not depend on the order the file system
            // lists them in.
            return Directory.GetFiles(Path.Combine(m_root, relativePath)).Select(Path.GetFileName).Order().ToArray();
        }
    }
}
