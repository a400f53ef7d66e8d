/*
 * Reads the command-line options into locals and rejects a run with no source. It then stores the
 * overwrite choice in the static HTML2PDFHelper.Overwrite, gives the thread count and timeout to a
 * JobsDispatcher, and passes the rest to CreateJobs before Start. Once Start returns, it prints
 * each record in the dispatcher's errors list as one line and returns the dispatcher's exit code.
 */
using System;
using System.Linq;
using HTML2PDFCSCL.Properties;

namespace HTML2PDFCSCL
{
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            string src = null, dst = "", errFolder = "", profile = "", exts = "";
            bool subfolders = false, delete = false, skipLocked = false, overwrite = false;
            int threads = 0, timeout = 0;
            for (int i = 0; i < args.Length; i++)
            {
                // An option that ends the list gets an empty value, so a trailing -src leaves src
                // empty and fails the check below.
                string value = (i + 1 < args.Length) ? args[i + 1] : "";
                // Option names are case-insensitive, and anything unrecognised, such as a stray
                // value, is skipped.
                switch (args[i].ToLower())
                {
                    case "-src": src = value; i++; break;
                    case "-dst": dst = value; i++; break;
                    case "-err": errFolder = value; i++; break;
                    case "-profile": profile = value; i++; break;
                    case "-exts": exts = value; i++; break;
                    // Non-numeric text makes TryParse leave the count at 0, as it does for the
                    // timeout below.
                    case "-threads": int.TryParse(value, out threads); i++; break;
                    case "-timeout": int.TryParse(value, out timeout); i++; break;
                    case "-subfolders": subfolders = true; break;
                    case "-delete": delete = true; break;
                    case "-skiplocked": skipLocked = true; break;
                    case "-overwrite": overwrite = true; break;
                }
            }
            if (string.IsNullOrWhiteSpace(src))
            {
                Console.WriteLine(Resources.ParameterSRC);
                Console.WriteLine("Usage: HTML2PDFCSCL -src PATH|URL [-dst PATH] [-err FOLDER] [-profile NAME] [-exts LIST] [-threads N] [-timeout SECONDS] [-subfolders] [-delete] [-skiplocked] [-overwrite]");
                return -1;
            }

            HTML2PDFHelper.Overwrite = overwrite;
            JobsDispatcher dispatcher = new JobsDispatcher { NumThreads = threads, ProcessingTimeout = timeout };
            dispatcher.CreateJobs(src, dst, errFolder, profile, subfolders, delete, skipLocked, exts);
            dispatcher.Start();

            lock (dispatcher.errors)
            {
                foreach (ErrorRecord record in dispatcher.errors)
                {
                    // An Id of 0 becomes an empty field and the filter drops every empty field, so
                    // a record with only a time, a keyword and Id 7 prints as "time | keyword |
                    // 7".
                    string[] fields = { record.DateTime, record.ErrorKeyword, record.Id != 0 ? record.Id.ToString() : "", record.ShortText, record.InFilePath, record.Profile, record.ErrorMessage, record.Action, record.EndFolderPath };
                    Console.WriteLine(string.Join(" | ", fields.Where(f => !string.IsNullOrEmpty(f))));
                }
            }
            return dispatcher.ExitStatusCode;
        }
    }
}
