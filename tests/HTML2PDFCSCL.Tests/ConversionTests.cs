/*
 * Runs the program end to end against the conversion server. ServerFixture starts
 * ConversionServer.exe under mono once for the class and kills it after the last test. Each test
 * writes its inputs into its own temp folder, calls Run with options as a user would type them,
 * and checks the exit code, the printed records and the written PDFs. PDF checks look for page
 * text in parentheses, such as "(alpha)", which is the form that text takes in a PDF content
 * stream.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HTML2PDFCSCL.Properties;
using Xunit;

namespace HTML2PDFCSCL.Tests
{
    /// <summary>
    /// Starts the conversion server's stand-in at the config's address for the conversion tests.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// The process starts when this field is initialised, before the constructor runs, and its
        /// output is redirected so the constructor can wait on it.
        /// </summary>
        private readonly Process server = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConversionServer.exe")) { UseShellExecute = false, RedirectStandardOutput = true });

        /// <summary>
        /// ReadLine blocks until the first line arrives; if the server exits without printing one,
        /// it returns null and the tests go ahead with nothing listening.
        /// </summary>
        public ServerFixture()
        {
            // The stand-in prints its address once it listens.
            server.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Waiting for the exit makes sure the server is gone before the next test class, which
        /// expects nothing at the config's address.
        /// </summary>
        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }
    }

    public class ConversionTests : RunTests, IClassFixture<ServerFixture>
    {
        private string Pdf(string path)
        {
            return File.ReadAllText(TestPath(path));
        }

        [Fact]
        public void FileIsConvertedNamedAndReplacedOnlyWithOverwrite()
        {
            string page = Write("in/page.html", "<h1>Hello</h1><p>a &amp; b</p>");

            // A folder as -dst gives the input's name with a .pdf extension, and the heading and
            // paragraph text come out as one line with the entity decoded.
            Assert.Equal(0, Run("-src", page, "-dst", TestPath("out")));
            Assert.StartsWith("%PDF", Pdf("out/page.pdf"));
            Assert.Contains("(Hello a & b)", Pdf("out/page.pdf"));

            // The placeholders take the input's name, its extension without the dot, and the
            // profile: page, html and P1.
            Assert.Equal(0, Run("-src", page, "-dst", TestPath("out/{origname}_{origext}_{profile}.pdf"), "-profile", "P1"));
            Assert.Contains("(Hello a & b)", Pdf("out/page_html_P1.pdf"));

            // The target exists now, so without -overwrite the result goes to page_1.pdf and
            // nothing is reported as overwritten.
            Assert.Equal(0, Run("-src", page, "-dst", TestPath("out/page.pdf")));
            Assert.True(File.Exists(TestPath("out/page_1.pdf")));
            Assert.DoesNotContain(Resources.FileIsOverwritten, Output);

            // With -overwrite the same name is replaced and reported, and no further numbered name
            // appears.
            Assert.Equal(0, Run("-src", page, "-dst", TestPath("out/page.pdf"), "-overwrite"));
            Assert.Contains(Resources.FileIsOverwritten, Output);
            Assert.False(File.Exists(TestPath("out/page_2.pdf")));
        }

        [Fact]
        public void FolderIsConvertedWithSubfoldersOrUserExtensions()
        {
            Write("in/a.html", "<p>alpha</p>");
            Write("in/b.htm", "<p>beta</p>");
            Write("in/note.txt", "not converted");
            Write("in/sub/c.html", "<p>gamma</p>");

            // note.txt is not converted by default, so exactly three PDFs appear, with the
            // subfolder's PDF mirrored under out/sub.
            Assert.Equal(0, Run("-src", TestPath("in"), "-dst", TestPath("out"), "-subfolders", "-threads", "2"));
            Assert.Contains("(alpha)", Pdf("out/a.pdf"));
            Assert.Contains("(beta)", Pdf("out/b.pdf"));
            Assert.Contains("(gamma)", Pdf("out/sub/c.pdf"));
            Assert.Equal(3, Directory.GetFiles(TestPath("out"), "*", SearchOption.AllDirectories).Length);

            // -exts htm narrows conversion to .htm files, so only b.htm gives a PDF.
            Assert.Equal(0, Run("-src", TestPath("in"), "-dst", TestPath("out2"), "-exts", "htm"));
            Assert.Equal(new[] { TestPath("out2/b.pdf") }, Directory.GetFiles(TestPath("out2")));
        }

        [Fact]
        public void WildcardConvertsOnlyMatchingFiles()
        {
            Write("in/a.html", "<p>alpha</p>");
            Write("in/b.htm", "<p>beta</p>");

            // The pattern matches .htm exactly, so a.html is left out.
            Assert.Equal(0, Run("-src", TestPath("in/*.htm"), "-dst", TestPath("out")));
            Assert.Equal(new[] { TestPath("out/b.pdf") }, Directory.GetFiles(TestPath("out")));

            Write("in/sub/c.htm", "<p>gamma</p>");
            // With -subfolders the pattern also applies inside subfolders, and the output mirrors
            // their layout.
            Assert.Equal(0, Run("-src", TestPath("in/*.htm"), "-dst", TestPath("out2"), "-subfolders"));
            Assert.Contains("(gamma)", Pdf("out2/sub/c.pdf"));
        }

        [Fact]
        public void ListFileNamesSourcesAndTargets()
        {
            Write("in/a.html", "<p>alpha</p>");
            Write("in/b.htm", "<p>beta</p>");
            Write("in/c.html", "<p>gamma</p>");
            Write("in/d.html", "<p>delta</p>");
            // A .txt source is a list with one input per line and an optional ";target". A bare
            // name lands in -dst with .pdf added, and a full path keeps only its file name, so
            // c2.pdf goes to out and not to elsewhere.
            string list = Write("list.txt", TestPath("in/a.html") + "\n" + TestPath("in/b.htm") + ";named\n" + TestPath("in/c.html") + ";" + TestPath("elsewhere/c2.pdf") + "\n" + TestPath("in/d.html") + "\n");

            Assert.Equal(0, Run("-src", list, "-dst", TestPath("out")));
            Assert.Contains("(alpha)", Pdf("out/a.pdf"));
            Assert.Contains("(beta)", Pdf("out/named.pdf"));
            Assert.Contains("(gamma)", Pdf("out/c2.pdf"));
            Assert.Contains("(delta)", Pdf("out/d.pdf"));

            Write("in2/e.html", "<p>epsilon</p>");
            // List lines may also be wildcards or folders; the results are sorted because GetFiles
            // promises no order.
            string patterns = Write("patterns.txt", TestPath("in/*.htm") + "\n" + TestPath("in2") + "\n");
            Assert.Equal(0, Run("-src", patterns, "-dst", TestPath("out2")));
            Assert.Equal(new[] { TestPath("out2/b.pdf"), TestPath("out2/e.pdf") }, Directory.GetFiles(TestPath("out2")).OrderBy(f => f));
        }

        [Fact]
        public void WebPageIsConvertedThroughAShortcut()
        {
            // Binding port 0 lets the system pick a free port, which the HttpListener then takes.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                // Answers exactly one request, whatever its path, and then stops.
                Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] page = Encoding.UTF8.GetBytes("<html><body><p>served page</p></body></html>");
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                });

                // The URL source here gives out/page.pdf, and the asserted text shows the page was
                // fetched from this listener.
                Assert.Equal(0, Run("-src", prefix + "page.html", "-dst", TestPath("out")));
            }
            Assert.Contains("(served page)", Pdf("out/page.pdf"));
        }

        [Fact]
        public void DeleteRemovesInputOnceItsPdfIsWritten()
        {
            string page = Write("in/page.html", "<p>alpha</p>");

            Assert.Equal(0, Run("-src", page, "-dst", TestPath("out"), "-delete"));
            // The input is removed only after its PDF exists, and the deletion is reported.
            Assert.True(File.Exists(TestPath("out/page.pdf")));
            Assert.False(File.Exists(page));
            Assert.Contains(Resources.eventDeleted, Output);
        }

        [Fact]
        public void LockedInputsAreSkipped()
        {
            string marked = Write("in/marked.html", "<p>alpha</p>");
            // An empty file named after the input plus .lock makes the run print the LockIsExist
            // and FileIsSkipped messages and still exit 0.
            Write("in/marked.html.lock", "");
            Assert.Equal(0, Run("-src", marked, "-dst", TestPath("out")));
            Assert.Contains(Resources.LockIsExist, Output);
            Assert.Contains(Resources.FileIsSkipped, Output);

            string open = Write("in/open.html", "<p>beta</p>");
            // FileShare.None keeps the program from opening the input, so with -skiplocked the run
            // exits 1, prints FileIsBlocked, leaves a .lock file next to the input and writes no
            // output folder.
            using (new FileStream(open, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Equal(1, Run("-src", open, "-dst", TestPath("out"), "-skiplocked"));
            }
            Assert.Contains(Resources.FileIsBlocked, Output);
            Assert.True(File.Exists(open + ".lock"));
            Assert.False(Directory.Exists(TestPath("out")));
        }

        [Fact]
        public void ReportPrintsEveryRecordAndIdsContinueAcrossRuns()
        {
            string page = Write("in/page.html", "<p>alpha</p>");
            Run("-src", page, "-dst", TestPath("out"));
            string[] first = Output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Run("-src", page, "-dst", TestPath("out"));
            string[] second = Output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            // A successful single-file run prints exactly two records: the upload, then the
            // download.
            Assert.Equal(2, first.Length);
            Assert.Contains(Resources.eventUploaded, first[0]);
            Assert.Contains(Resources.eventDownload, first[1]);
            // Takes the number between " | " separators, which is the Id field that Program prints
            // only when it is non-zero; the second run's job gets the id after the first run's.
            Func<string, int> id = line => int.Parse(Regex.Match(line, @"\| (\d+) \|").Groups[1].Value);
            Assert.Equal(id(first[0]) + 1, id(second[0]));
        }

        [Fact]
        public void DocumentTheServerCannotConvertIsAnError()
        {
            string empty = Write("in/empty.html", "");

            // An empty input makes conversion fail, so the run exits -1, reports ErrorConverting
            // and creates no output folder.
            Assert.Equal(-1, Run("-src", empty, "-dst", TestPath("out")));
            Assert.Contains(Resources.ErrorConverting, Output);
            Assert.False(Directory.Exists(TestPath("out")));
        }
    }
}
