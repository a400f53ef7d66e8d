using System.IO;
using System.Threading.Tasks;
using HTML2PDFCSCL.Properties;
using Xunit;

namespace HTML2PDFCSCL.Tests
{
    /// <summary>
    /// Runs with nothing listening at the config's address: the stand-in runs only for the
    /// conversion tests, and the test classes run one after another.
    /// </summary>
    public class NoServerTests : RunTests
    {
        [Theory]
        [InlineData("", "ParameterSRC")]
        [InlineData("in/none.html", "FileNotExist")]
        [InlineData("none.txt", "FileNotExist")]
        [InlineData("in/page.html", "strConnectionFailed")]
        public void FailureIsReportedWithExitCodeMinusOne(string src, string message)
        {
            Write("in/page.html", "<p>Hello</p>");
            string[] args = src == "" ? new string[0] : new[] { "-src", TestPath(src), "-dst", TestPath("out") };

            Assert.Equal(-1, Run(args));
            Assert.Contains(Resources.ResourceManager.GetString(message), Output);
            Assert.False(Directory.Exists(TestPath("out")));
        }

        [Fact]
        public void LostServerIsReportedWhileAJobWaits()
        {
            // The locked input keeps its job waiting; the lock ends after a while, so that a run
            // which never asks for the server still ends.
            string page = Write("in/page.html", "<p>Hello</p>");
            FileStream open = new FileStream(page, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            Task.Delay(5000).ContinueWith(t => open.Dispose());

            Assert.Equal(-1, Run("-src", page, "-dst", TestPath("out")));
            Assert.Contains(Resources.ConnectionFalied, Output);
        }
    }
}
