namespace HTML2PDFCSCL
{
    /// <summary>
    /// One record of the run's log, written by a job or by the dispatcher.
    /// </summary>
    internal class ErrorRecord
    {
        internal int TypeMessage { get; set; }
        internal string DateTime { get; set; }
        internal string ErrorKeyword { get; set; }
        internal string ShortText { get; set; }
        internal string InFilePath { get; set; }
        internal string Profile { get; set; }
        internal int Id { get; set; }
        internal string ErrorMessage { get; set; }
        internal string Action { get; set; }
        internal string EndFolderPath { get; set; }
    }
}
