using System.IO;
using HTML2PDFCSCL.ServiceReference1;

namespace HTML2PDFCSCL
{
    internal static class HTML2PDFHelper
    {
        /// <summary>
        /// The client shared by all jobs, made from the endpoint in the program's config.
        /// </summary>
        internal static WSTService2Client client = new WSTService2Client();

        internal static bool Overwrite { get; set; }

        internal static string CurrentDirectory()
        {
            return Directory.GetCurrentDirectory();
        }
    }
}
