/*
 * Checks the program from outside: the hello verb still dispatches, and the parser's help, version
 * and error screens read as expected. Runs in the temp folder, since no files are touched.
 */
using System.IO;
using Xunit;

namespace DalbeMex.Cli.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Hello_IsFoundByReflectionAndDispatchedToItsHandler()
        {
            Assert.Equal("Hello", Cli.Run(Path.GetTempPath(), "hello").Trim());
        }

        [Fact]
        public void ParserScreens_ListVisibleVerbs_ShowVersion_AndReportErrors()
        {
            var help = Cli.Run(Path.GetTempPath(), "--help");
            foreach (var verb in new[] { "copy-file", "copy-newest-file", "download-ftp-directory", "download-ftp-file" })
            {
                Assert.Contains(verb, help);
            }

            // hello runs but must stay hidden from the help list.
            Assert.DoesNotContain("hello", help);

            Assert.StartsWith("DalbeMex.Cli 1.0.0", Cli.Run(Path.GetTempPath(), "--version"));
            Assert.Contains("Verb 'bogus' is not recognized.", Cli.Run(Path.GetTempPath(), "bogus"));
            // The parser reports a missing required option by its long name.
            Assert.Contains("Required option 'destination' is missing.",
                Cli.Run(Path.GetTempPath(), "copy-file", "--source", "a.txt"));
        }
    }
}
