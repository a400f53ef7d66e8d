using System.Threading;

namespace HTML2PDFCSCL
{
    /// <summary>
    /// The job-id counter shared by all worker threads.
    /// </summary>
    internal static class ProcessId
    {
        private static int _id;

        /// <summary>
        /// Each read hands out the next id; a write loads the saved value.
        /// </summary>
        internal static int Id
        {
            get
            {
                return Interlocked.Increment(ref _id) - 1;
            }
            set
            {
                Interlocked.Exchange(ref _id, value);
            }
        }
    }
}
