/*
 * Each test instance works in a fresh temp folder that Dispose deletes. Run calls Program.Main
 * directly with Console.Out swapped for a StringWriter and keeps what was printed in Output, even
 * when Main throws. Because the console is swapped for the whole process, the assembly attribute
 * makes the tests run one at a time.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HTML2PDFCSCL.Tests
{
    /// <summary>
    /// Runs the program as a user does, on files written into a temp folder of its own.
    /// </summary>
    public abstract class RunTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        protected string Output;

        protected string TestPath(string path)
        {
            return Path.Combine(dir, path);
        }

        protected string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TestPath(path)));
            File.WriteAllText(TestPath(path), text);
            return TestPath(path);
        }

        protected int Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
                Output = output.ToString();
            }
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }
    }
}
