// A plain stand-in for the conversion server, an outside program (an HTML renderer) that can't be
// had here. It serves the four operations the client calls, at the endpoint of the program's
// config or the address given as its argument, and turns a document's text, markup stripped,
// into a minimal one-page PDF.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ConversionServer
{
    [DataContract(Name = "JobResult", Namespace = "http://tempuri.org/")]
    public class JobResult
    {
        [DataMember]
        public string JobGuid { get; set; }

        [DataMember]
        public int PageCount { get; set; }
    }

    [ServiceContract]
    public interface IWSTService2
    {
        [OperationContract]
        string GetServerVersion();

        [OperationContract]
        JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] data);

        [OperationContract]
        int GetStatus(string jobGuid);

        [OperationContract]
        byte[] DownloadResult(string jobGuid, int index, bool temp);
    }

    public class WSTService2 : IWSTService2
    {
        private class StoredJob
        {
            internal string Ext;
            internal byte[] Data;
            internal int Status = 1;
            internal byte[] Pdf;
        }

        private static readonly Dictionary<string, StoredJob> jobs = new Dictionary<string, StoredJob>();
        private static readonly Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");

        public string GetServerVersion()
        {
            return "1.0 (stand-in)";
        }

        public JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] data)
        {
            string guid = Guid.NewGuid().ToString();
            lock (jobs)
            {
                jobs[guid] = new StoredJob { Ext = (ext ?? "").ToLower(), Data = data ?? new byte[0] };
            }
            return new JobResult { JobGuid = guid, PageCount = 1 };
        }

        /// <summary>
        /// 0 for an unknown job. A queued job (1) is converted when its status is asked for and
        /// still answers 1; later answers are 4 (done) or 6 (failed).
        /// </summary>
        public int GetStatus(string jobGuid)
        {
            StoredJob job = Find(jobGuid);
            if (job == null)
                return 0;
            lock (job)
            {
                if (job.Status != 1)
                    return job.Status;
                try
                {
                    job.Pdf = Convert(job.Ext, job.Data);
                }
                catch (Exception e)
                {
                    Console.WriteLine(jobGuid + ": " + e.Message);
                }
                job.Status = job.Pdf != null ? 4 : 6;
                return 1;
            }
        }

        public byte[] DownloadResult(string jobGuid, int index, bool temp)
        {
            StoredJob job = Find(jobGuid);
            if (job == null)
                return new byte[0];
            lock (job)
            {
                return job.Status == 4 ? job.Pdf : new byte[0];
            }
        }

        private static StoredJob Find(string jobGuid)
        {
            StoredJob job = null;
            lock (jobs)
            {
                if (jobGuid != null)
                    jobs.TryGetValue(jobGuid, out job);
            }
            return job;
        }

        private static byte[] Convert(string ext, byte[] data)
        {
            if (data.Length == 0)
                return null;
            switch (ext)
            {
                case "pdf":
                    return data;
                case "htm":
                case "html":
                case "chtm":
                case "chtml":
                    return ToPdf(Encoding.UTF8.GetString(data));
                case "url":
                    string url = Encoding.UTF8.GetString(data).Split('\n').Select(l => l.Trim()).First(l => l.StartsWith("URL=")).Substring(4);
                    using (WebClient web = new WebClient { Encoding = Encoding.UTF8 })
                    {
                        return ToPdf(web.DownloadString(url));
                    }
                case "zip":
                    using (ZipArchive zip = new ZipArchive(new MemoryStream(data)))
                    {
                        string[] pages = zip.Entries.Where(e => Regex.IsMatch(e.Name, @"\.html?$", RegexOptions.IgnoreCase)).Select(e => new StreamReader(e.Open()).ReadToEnd()).ToArray();
                        return pages.Length > 0 ? ToPdf(string.Join(" ", pages)) : null;
                    }
            }
            return null;
        }

        private static byte[] ToPdf(string html)
        {
            string text = Regex.Replace(html, @"<(script|style)\b.*?</\1\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " "));
            List<string> lines = new List<string>();
            string line = "";
            foreach (string word in text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Length > 0 && line.Length + word.Length > 80)
                {
                    lines.Add(line);
                    line = "";
                }
                line += (line.Length > 0 ? " " : "") + word;
            }
            lines.Add(line);

            StringBuilder content = new StringBuilder("BT /F1 11 Tf 14 TL 50 810 Td");
            foreach (string l in lines.Take(55))
                content.Append(" (" + Regex.Replace(l, @"[()\\]", @"\$0") + ") '");
            content.Append(" ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream"
            };
            // Latin-1 writes one byte a character, so string lengths are byte offsets.
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10") + " 00000 n \n");
            pdf.Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return latin1.GetBytes(pdf.ToString());
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            ChannelEndpointElement endpoint = ((ClientSection)ConfigurationManager.GetSection("system.serviceModel/client")).Endpoints[0];
            using (ServiceHost host = new ServiceHost(typeof(WSTService2)))
            {
                host.AddServiceEndpoint(typeof(IWSTService2), new BasicHttpBinding(endpoint.BindingConfiguration), args.Length > 0 ? args[0] : endpoint.Address.ToString());
                host.Open();
                Console.WriteLine("Listening on " + host.Description.Endpoints[0].Address);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
