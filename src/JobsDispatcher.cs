/*
 * Builds PDF conversion jobs from a single path, a wildcard, a folder, a URL or a .txt list, then
 * runs them on worker threads until none remain, recording errors and an overall exit code.
 * CreateJobs resolves each input through AddJobs and AddFilesToList into a temporary list and then
 * merges it into the jobs dictionary, which is keyed by input path. Start reads the last job id
 * from the registry and launches a thread that polls the server connection. It then calls
 * CollectFiles, which runs NumThreads workers on ProcessJobs, waits for all of them, and writes
 * the id back. The threads share the jobs dictionary, the errors list, ShouldStop and
 * ExitStatusCode; the dictionary and the list are locked on access, and setting ShouldStop ends
 * the worker and connection loops at their next check.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;

namespace HTML2PDFCSCL
{
    internal class JobsDispatcher
    {
        /// <summary>
        /// Shared stop flag, read at the top of each worker and connection loop. A worker sets it
        /// when the dictionary is empty, and the connection monitor sets it when the server cannot
        /// be reached.
        /// </summary>
        internal bool ShouldStop = false;
        private int _numThreads = 0;
        private int _processingTimeout = 0;

        /// <summary>
        /// A value of zero or below falls back to one, so CollectFiles always starts at least one
        /// worker; for example, -3 gives 1.
        /// </summary>
        internal int NumThreads
        {
            get
            {
                return _numThreads > 0 ? _numThreads : 1;
            }
            set
            {
                _numThreads = value;
            }
        }
        /// <summary>
        /// An unset or non-positive value falls back to 120; the result is passed to every Job
        /// created here.
        /// </summary>
        internal int ProcessingTimeout
        {
            get
            {
                return _processingTimeout > 0 ? _processingTimeout : 120;
            }
            set
            {
                _processingTimeout = value;
            }
        }
        /// <summary>
        /// Keyed by Job.InputFile, so a path appears at most once; adding it again resets the
        /// existing job instead (see the merge at the end of CreateJobs).
        /// </summary>
        private Dictionary<string, Job> jobs = new Dictionary<string, Job>();
        internal List<ErrorRecord> errors = new List<ErrorRecord>();
        /// <summary>
        /// Starts at 0; any failure sets -1, and a job's own code is copied in only while the value
        /// is still 0.
        /// </summary>
        internal int ExitStatusCode;
        /// <summary>
        /// Default masks for folder input; a wildcard input uses its own pattern instead.
        /// </summary>
        string[] filters = new string[] { "*.zip", "*.htm", "*.html", "*.chtm", "*.chtml", "*.url", "*.pdf" };
        /// <summary>
        /// Placeholders that ContainsVariables looks for; this class only detects them and does not
        /// substitute them.
        /// </summary>
        private string[] _variables = new string[] { "{date}", "{time}", "{origname}", "{origext}", "{profile}" };
        internal string UsersExts;
        /// <summary>
        /// Extensions that IsUrl(string) treats as local files, so a path ending in one of them is
        /// never taken as a URL.
        /// </summary>
        internal static List<string> allowedExts = new List<string>(new string[] { ".zip", ".htm", ".html", ".chtm", ".chtml", ".zip", ".url", ".pdf", ".txt" });

        /// <summary>
        /// Convert job data from/to JSON
        /// </summary>
        [DataContract]
        private class JobStatusData
        {
            [DataMember]
            internal string Status { get; set; }

            [DataMember]
            internal string Error { get; set; }
        }

        /// <summary>
        /// The input is lowercased first, so "{DATE}" matches "{date}"; this is a plain substring
        /// test.
        /// </summary>
        private bool ContainsVariables(string str)
        {
            str = str.ToLower();
            foreach (string s in _variables)
            {
                if (str.Contains(s))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Appends under the lock on the list, because worker threads log concurrently; the
        /// timestamp uses the current culture.
        /// </summary>
        private void AddRecordToLog(int typeMessage, string errorKeyword, string shortText, string inFile, string profile, string errorMessage, string action, string endFolder)
        {
            lock (errors)
            {
                errors.Add(new ErrorRecord { TypeMessage = typeMessage, DateTime = DateTime.Now.ToString(CultureInfo.CurrentCulture), ErrorKeyword = errorKeyword, InFilePath = inFile, Profile = profile, ShortText = shortText, ErrorMessage = errorMessage, Action = action, EndFolderPath = endFolder });
            }
        }


        /// <summary>
        /// When addJobError is true, a record built from job.Error is added to the job's own list
        /// first, so the copy loop below carries it into the shared list along with the errors the
        /// job already held.
        /// </summary>
        private void AddError(Job job, bool addJobError)
        {
            if (addJobError)
            {
                ErrorRecord jobError = new ErrorRecord { TypeMessage = 1, DateTime = DateTime.Now.ToString(CultureInfo.CurrentCulture), ErrorKeyword = "ERROR", InFilePath = job.InputFile, Id = job.Id, Profile = job.Profile, ErrorMessage = job.Error, Action = "", EndFolderPath = "" };
                lock (job.Errors)
                {
                    job.Errors.Add(jobError);
                } // lock
            }
            foreach (var error in job.Errors)
            {
                lock (errors)
                {
                    errors.Add(error);
                } // lock
            }
        }

        /// <summary>
        /// Get next job
        /// </summary>
        /// <returns>Job</returns>
        internal Job GetNextJob()
        {
            // The whole scan runs under the lock, and setting Working inside it is what claims a
            // job, so two workers cannot take the same one. A job on its first attempt is ready at
            // once; a retry waits until AllowedStartTime. For example, CountAttempts 1,
            // MaxAttempts 3 and an AllowedStartTime five seconds ahead is skipped until that time
            // passes.
            lock (jobs)
            {
                foreach (Job job in jobs.Values)
                    if (!job.Working)
                        if ((job.CountAttempts > 0 && job.AllowedStartTime <= DateTime.Now) || job.CountAttempts == 0)
                            if (job.CountAttempts < job.MaxAttempts)
                            {
                                // A job keeps its Id across retries; only a job still at 0 takes
                                // the current ProcessId.Id.
                                if (job.Id == 0) 
                                    job.Id = ProcessId.Id;
                                job.Working = true;
                                return job;
                            }
            }
            // Null means nothing is ready now, which can mean jobs are running or waiting, not
            // only that the dictionary is empty; ProcessJobs tells these cases apart.
            return null;
        }

        /// <summary>
        /// Remove job
        /// </summary>
        /// <param name="job">Job to remove</param>
        internal void RemoveJob(Job job)
        {
            // Removes by input path; a path that is already gone is ignored by Dictionary.Remove.
            lock (jobs)
            {
                jobs.Remove(job.InputFile);
            } // lock
        }

        /// <summary>
        /// Start job dispatcher
        /// </summary>
        internal void Start()
        {
            // CreateSubKey opens the key or creates it; LastJobID defaults to 1 when the value is
            // absent.
            using (RegistryKey regWork = Registry.CurrentUser.CreateSubKey(Properties.Resources.RegistryKey + Properties.Resources.AppName))
            {
                if (regWork != null)
                    ProcessId.Id = Convert.ToInt32(regWork.GetValue("LastJobID", 1));
            }

            // Started before CollectFiles, which returns once all workers have ended.
            Thread testingConnection = new Thread(TestingConnection) { CurrentCulture = Thread.CurrentThread.CurrentCulture, CurrentUICulture = Thread.CurrentThread.CurrentUICulture };
            testingConnection.Start();
            // Blocks the caller until every worker has ended; the connection thread exits on its
            // own once ShouldStop is set.
            CollectFiles();
        }
        /// <summary>
        /// On the first failed check it stops all workers, logs ConnectionFalied and sets the exit
        /// code to -1. Workers notice at the top of their next loop, so a step already in progress
        /// finishes.
        /// </summary>
        private void TestingConnection()
        {
            while (true)
            {
                if (ShouldStop)
                    break;
                if (!IsConnect())
                {
                    ShouldStop = true;
                    AddRecordToLog(1, "ERROR", "", "", "", Properties.Resources.ConnectionFalied, "", "");
                    ExitStatusCode = -1;
                    break;
                } // if
                Thread.Sleep(300);
            }
        }
        /// <summary>
        /// Any exception from the server call counts as no connection.
        /// </summary>
        protected bool IsConnect()
        {
            try
            {
                Job.client.GetServerVersion();
                return true;
            }
            catch
            {
                return false;
            } // try - catch
        }
        private void CollectFiles()
        {
            // Sized by NumThreads, which is at least one.
            Thread[] jobProcessors = new Thread[NumThreads];
            for (int i = 0; i < NumThreads; i++)
            {
                jobProcessors[i] = new Thread(ProcessJobs) { CurrentCulture = Thread.CurrentThread.CurrentCulture, CurrentUICulture = Thread.CurrentThread.CurrentUICulture };
                jobProcessors[i].Start();
            }
            // Polls IsAlive every 500 ms until all workers have ended.
            while (true)
            {
                bool processorsDone = true;
                for (int i = 0; i < NumThreads; i++)
                {
                    if (jobProcessors[i].IsAlive)
                    {
                        // at least one thread still works
                        processorsDone = false;
                        break;
                    }
                }
                if (processorsDone)
                    break;
                Thread.Sleep(500);
            }

            // all threads done, we can save last id
            using (RegistryKey regWork = Registry.CurrentUser.CreateSubKey(Properties.Resources.RegistryKey + Properties.Resources.AppName))
            {
                // Written only after every worker has stopped, so the next run resumes from the
                // last id used.
                regWork.SetValue("LastJobID", ProcessId.Id);
            }
        }

        /// <summary>
        /// A path not ending in .txt is handled directly; a .txt file is read as a list with one
        /// input per line. Every job created here gets one attempt and a waiting time of 5.
        /// </summary>
        internal void CreateJobs(string sourceFilePath, string destinationFilePath, string errFolder, string profile, bool processSubfolders, bool delInFile, bool skipLockedFile, string usersExts)
        {
            UsersExts = usersExts;
            string inFilePath = sourceFilePath;
            string outFilePath = destinationFilePath;
            int maxAttempts = 1;
            int waitingTime = 5;
            List<Job> tempListFiles = new List<Job>();
            string ext = string.Empty;
            try
            {
                // If GetExtension throws, ext stays empty, so after the error is logged the input
                // is still passed to AddJobs.
                ext = Path.GetExtension(inFilePath);
            }
            catch
            {
                AddRecordToLog(1, "ERROR", "", "", profile, Properties.Resources.ParameterSRC, "", "");
                ExitStatusCode = -1;
            }

            // ToUpper makes the .txt test case-insensitive.
            if (ext.ToUpper() != ".TXT")
                AddJobs(ref tempListFiles, inFilePath, outFilePath, errFolder, processSubfolders, maxAttempts, waitingTime, profile, delInFile, skipLockedFile);
            else
            {
                if (ext.ToUpper() == ".TXT")
                {
                    if (File.Exists(inFilePath))
                    {
                        try
                        {
                            // A line is "input;output". A line without ';' is used whole as the
                            // input, with the default destination.
                            foreach (string line in File.ReadLines(inFilePath))
                            {
                                if (!string.IsNullOrWhiteSpace(line))
                                {
                                    if (line.Contains(";"))
                                    {
                                        // Empty fields are dropped, so "a.html;;" yields only an
                                        // input and keeps the default destination.
                                        var splittedLine = line.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                        if (splittedLine.Length == 0)
                                            continue;
                                        inFilePath = splittedLine[0].Trim();
                                        // Reset for each line so that one line's output does not
                                        // carry over to the next.
                                        outFilePath = destinationFilePath; // initial

                                        // A second field containing ':' or '/' is a path. With no
                                        // destination it is used as is. With a destination ending
                                        // in .pdf, the destination wins. Otherwise the path's file
                                        // name is appended to the destination when it ends in
                                        // .pdf, or else the destination folder is used; for
                                        // example "D:\pdf" with "C:\x\a.pdf" gives "D:\pdf\a.pdf".
                                        if (splittedLine.Length > 1 && !string.IsNullOrWhiteSpace(splittedLine[1].Trim()))
                                        {
                                            string newName = splittedLine[1].Trim(); // name of out file or path
                                            // Without ':' or '/', the field is a bare file name,
                                            // and ".pdf" is appended when it is missing.
                                            if (!newName.Contains(":") && !newName.Contains("/"))
                                            {
                                                // new file name without the path
                                                if (string.IsNullOrWhiteSpace(outFilePath))
                                                    outFilePath = Path.Combine(HTML2PDFHelper.CurrentDirectory(), (Path.GetExtension(newName).ToLower() == ".pdf") ? newName : (newName + ".pdf"));
                                                else
                                                {
                                                    // A destination ending in .pdf contributes only its
                                                    // folder. For example, destination "C:\out\x.pdf"
                                                    // with name "report" gives "C:\out\report.pdf", and
                                                    // destination "C:\out" gives the same result.
                                                    outFilePath = Path.Combine((Path.GetExtension(outFilePath).ToLower() == ".pdf") ? Path.GetDirectoryName(outFilePath) : outFilePath, (Path.GetExtension(newName).ToLower() == ".pdf") ? newName : (newName + ".pdf"));
                                                }
                                            }
                                            else
                                            {
                                                // the path
                                                if (string.IsNullOrWhiteSpace(destinationFilePath))
                                                    outFilePath = newName;
                                                else
                                                    outFilePath = (Path.GetExtension(destinationFilePath).ToLower() == ".pdf") ? destinationFilePath : Path.Combine(destinationFilePath, Path.GetExtension(newName).ToLower() == ".pdf" ? Path.GetFileName(newName) : "");
                                            }
                                        }

                                        AddJobs(ref tempListFiles, inFilePath, outFilePath, errFolder, processSubfolders, maxAttempts, waitingTime, profile, delInFile, skipLockedFile);
                                    }
                                    else
                                        AddJobs(ref tempListFiles, line, destinationFilePath, errFolder, processSubfolders, maxAttempts, waitingTime, profile, delInFile, skipLockedFile);
                                }
                            }
                        }
                        catch
                        {
                            // A failure while reading stops the loop; jobs already gathered in
                            // tempListFiles are still merged below.
                            AddRecordToLog(1, "ERROR", "", "", profile, Properties.Resources.ParameterSRC, "", "");
                            ExitStatusCode = -1;
                        }
                    }
                    else
                    {
                        AddRecordToLog(1, "ERROR", "", inFilePath, profile, Properties.Resources.FileNotExist, "", "");
                        ExitStatusCode = -1;
                    }
                }
            }

            // A duplicate input path throws ArgumentException, whether it was queued earlier or
            // listed twice. The existing job is then reset (error cleared, attempts 0, status
            // collected) so it runs again, and the new Job object is discarded.
            foreach (Job job in tempListFiles) // files
            {
                lock (jobs)
                {
                    try
                    {
                        jobs.Add(job.InputFile, job);
                    }
                    catch (ArgumentException) // file already handled
                    {
                        jobs[job.InputFile].Error = "";
                        jobs[job.InputFile].CountAttempts = 0;
                        jobs[job.InputFile].Status = Job.jobStatus.collected;
                    } // try - catch
                }
            } // foreach
        }

        private delegate string[] GetJobGuidsSyncDelegate();

        //Get List of files to process
        private void AddJobs(ref List<Job> tempListFiles, string inPath, string outPath, string errFolder, bool processSubfolders, int maxAttempts, int waitingTime, string profile, bool delInFile, bool skipLockedFile)
        {
            // check if it's list of files
            bool isWildcard = false;
            // '*' or '?' anywhere in the input makes it a file pattern instead of a single file.
            if (inPath.Contains("*") || inPath.Contains("?"))
                isWildcard = true;

            // With no output given, an input with an extension writes beside itself and a folder
            // writes into itself; for example "C:\in\a.html" gives "C:\in".
            if (string.IsNullOrWhiteSpace(outPath))
            { // no output file defined (dir or file - doesn't matter)
              // 1st case: inpath - folder --> outpath -- not defined -or- it's file / folder - doesn't matter --> place output in the same directory we have input one (absolute path) -- but just for inPath folder
                if (Path.GetExtension(inPath) != "" && Path.GetExtension(inPath) != ".")
                    outPath = Path.GetDirectoryName(inPath);
                else
                    outPath = inPath;
            } // if
            // An output folder paired with a single local file gets that file's name plus .pdf;
            // for example "C:\in\a.html" and "C:\out" give "C:\out\a.pdf".
            if (Path.GetExtension(outPath) == "." || Path.GetExtension(outPath) == "")
            { // outpath - folder, but single file for inpath
                if (!isWildcard && Path.GetExtension(inPath) != "." && Path.GetExtension(inPath) != "" && !IsUrl(inPath))
                    outPath = Path.Combine(outPath, Path.GetFileNameWithoutExtension(inPath) + ".pdf"); // we already know inpath is file -> lets add to the end of outpath full filename + pdf extension
            }

            Uri uriResult = null;
            // This overload also returns the parsed Uri and, unlike the one used above, does not
            // exclude the local extensions in allowedExts.
            bool isUrl = IsUrl(inPath, out uriResult);
            // if it's a file we add it. If it's a directory we collect files
            if ((Path.GetExtension(inPath) != "." && Path.GetExtension(inPath) != "") | isUrl && !isWildcard)
            {
                // add file
                if (uriResult != null && !string.IsNullOrWhiteSpace(uriResult.Host))
                    inPath = uriResult.Host;

                // check lock file here
                if (!File.Exists(Path.Combine(Path.GetDirectoryName(inPath), Path.GetFileName(inPath) + ".lock")))
                {
                    // Created only when no "<name>.lock" file sits beside the input, for example
                    // "a.html.lock". For a URL the path has been replaced by the host name above,
                    // so the job is keyed by host, and the full absolute URI is passed separately.
                    Job job = new Job(inPath, outPath, errFolder, profile, maxAttempts, waitingTime, ProcessingTimeout, delInFile, skipLockedFile, isUrl, (uriResult != null) ? uriResult.AbsoluteUri : "");
                    try
                    {
                        tempListFiles.Add(job);
                    }
                    catch { }
                }
                else
                {
                    // A locked input is logged as skipped and ends this call without adding a job.
                    AddRecordToLog(1, "ERROR", Properties.Resources.LockIsExist, inPath, profile, "", Properties.Resources.FileIsSkipped, "");
                    return;
                } // if - else
            }
            else
            {
                // add all files from folder (wildcard)
                string[] masks = filters;
                // A wildcard input uses its own file pattern as the only mask, searched in the
                // pattern's folder.
                if (isWildcard)
                    masks = new string[] { Path.GetFileName(inPath) };

                // User extensions replace the masks entirely. For example, UsersExts "txt, md"
                // with pattern "rep*.htm" gives the masks "rep*.txt" and "rep*.md"; without a
                // wildcard they become "*.txt" and "*.md". Spaces are removed from each extension.
                if (!string.IsNullOrWhiteSpace(UsersExts))
                {
                    string fileName = "*";
                    if (isWildcard)
                        fileName = Path.GetFileName(inPath).Split(new char[] { '.' }).First();
                    var argumentsList = UsersExts.Split(new char[] { ',' });
                    foreach (string exts in argumentsList)
                        AddFilesToList(ref tempListFiles, inPath, outPath, errFolder, processSubfolders, maxAttempts, waitingTime, profile, fileName + "." + exts.Replace(" ", string.Empty), delInFile, skipLockedFile, isWildcard);

                    // Returns so the default masks below are not searched as well.
                    return; // we write files from other dir which was sent as args
                }
                foreach (string filter in masks)
                    AddFilesToList(ref tempListFiles, inPath, outPath, errFolder, processSubfolders, maxAttempts, waitingTime, profile, filter, delInFile, skipLockedFile, isWildcard);
            } // if - else  
        }

        internal static bool IsUrl(string uriName)
        {
            Uri uriResult;

            try
            {
                string ext = Path.GetExtension(uriName).ToLower();
                if (allowedExts.Contains(ext))
                    return false;
            }
            catch
            { }

            // check if file with http(s) name
            if (!uriName.Contains("https://") && !uriName.Contains("http://"))
            {
                if (!Uri.TryCreate(uriName, UriKind.Absolute, out uriResult) || (uriResult.Scheme != Uri.UriSchemeHttp && uriResult.Scheme != Uri.UriSchemeHttps))
                {
                    if (!Uri.TryCreate("https://" + uriName, UriKind.Absolute, out uriResult) || (uriResult.Scheme != Uri.UriSchemeHttp && uriResult.Scheme != Uri.UriSchemeHttps))
                    {
                        if (!Uri.TryCreate("http://" + uriName, UriKind.Absolute, out uriResult) || (uriResult.Scheme != Uri.UriSchemeHttp && uriResult.Scheme != Uri.UriSchemeHttps))
                            return false;
                    }
                }
                return true;
            }

            if (Uri.TryCreate(uriName, UriKind.Absolute, out uriResult))
                return (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);

            return false;
        }
        /// <summary>
        /// Follows the same prefix order as the overload above but returns the parsed Uri. Any
        /// exception, such as a null input, yields false with a null result.
        /// </summary>
        internal static bool IsUrl(string uriName, out Uri uriResult)
        {
            try
            {
                // check if file with http(s) name
                if (!uriName.Contains("https://") && !uriName.Contains("http://"))
                {
                    if (!Uri.TryCreate(uriName, UriKind.Absolute, out uriResult) || (uriResult.Scheme != Uri.UriSchemeHttp && uriResult.Scheme != Uri.UriSchemeHttps))
                    {
                        if (!Uri.TryCreate("https://" + uriName, UriKind.Absolute, out uriResult) || (uriResult.Scheme != Uri.UriSchemeHttp && uriResult.Scheme != Uri.UriSchemeHttps))
                            return Uri.TryCreate("http://" + uriName, UriKind.Absolute, out uriResult) && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
                    }

                    return true;
                }

                return Uri.TryCreate(uriName, UriKind.Absolute, out uriResult) && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
            }
            catch
            {
                uriResult = null;
                return false;
            } // try - catch
        }

        /// <summary>
        /// Get files to convert
        /// </summary>
        /// <param name="list">List with Jobs</param>
        /// <param name="inFolder">IN folder</param>
        /// <param name="outFolder">OUT folder</param>
        /// <param name="subfolders">Process subfolders</param>
        /// <param name="maxAttempts">Count of attempts for each file</param>
        /// <param name="waitingTime">Waiting time before new attempt</param>
        /// <param name="filter">Mask for getting files</param>
        private void AddFilesToList(ref List<Job> list, string inFolder, string outFolder, string errFolder, bool subfolders, int maxAttempts, int waitingTime, string profile, string filter, bool delInFile, bool skipLockedFile, bool isWildcard)
        {
            // When the output contains a placeholder and has an extension, it is split into a
            // folder and one fixed report name that every matched file receives. For example
            // "C:\out\{date}_rep.xyz" gives folder "C:\out" and name "{date}_rep.pdf".
            string newReportName = "";
            if (!string.IsNullOrWhiteSpace(outFolder) && ContainsVariables(outFolder))
            {
                string outExt = Path.GetExtension(outFolder).ToLower();
                if (outExt != "" && outExt != ".")
                {
                    newReportName = Path.GetFileNameWithoutExtension(outFolder) + ".pdf";
                    outFolder = Path.GetDirectoryName(outFolder);
                }
            }
            string[] files = null;
            // For a wildcard input the search starts in the folder of the pattern.
            string searchFolder = isWildcard ? Path.GetDirectoryName(inFolder) : inFolder;
            try
            {
                // Any error, such as a folder that does not exist, is logged and yields no files.
                files = Directory.GetFiles(searchFolder, filter, subfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            }
            catch (Exception e)
            {
                AddRecordToLog(1, "ERROR", "", inFolder, profile, e.Message, "", "");
                ExitStatusCode = -1;
            }

            if (files != null)
            {
                foreach (string file in files)
                {
                    // With no output folder, the PDF goes beside the source file. With subfolders,
                    // the search folder prefix is swapped for the output folder to mirror the
                    // tree; for example search "C:\in", output "C:\out" and file
                    // "C:\in\sub\a.html" give "C:\out\sub". Without subfolders, every file goes
                    // straight into the output folder.
                    string outPath = outFolder;
                    if (string.IsNullOrWhiteSpace(outFolder))
                        outPath = Path.GetDirectoryName(file);
                    else
                        if (subfolders)
                        outPath = Path.GetDirectoryName(file.Replace(searchFolder, outFolder));

                    // Files with a sibling ".lock" file are logged and skipped, as in AddJobs.
                    if (!File.Exists(Path.Combine(Path.GetDirectoryName(file), Path.GetFileName(file) + ".lock")))
                    {
                        string reportNameFile = Path.GetFileNameWithoutExtension(file) + ".pdf";
                        // Folder matches are always local files, so the URL flag is false and the
                        // URI is empty.
                        Job job = new Job(file, Path.Combine(outPath, string.IsNullOrWhiteSpace(newReportName) ? reportNameFile : newReportName), errFolder, profile, maxAttempts, waitingTime, ProcessingTimeout, delInFile, skipLockedFile, false, "");
                        try
                        {
                            list.Add(job);
                        }
                        catch { }
                    }
                    else
                        AddRecordToLog(1, "ERROR", Properties.Resources.LockIsExist, file, profile, "", Properties.Resources.FileIsSkipped, "");
                }
            }
        }

        /// <summary>
        /// Process Jobs
        /// </summary>
        private void ProcessJobs()
        {
            // Each worker claims a ready job, advances it by one step, and then removes it,
            // retires it or schedules a retry.
            while (true)
            {
                if (ShouldStop)
                    break;

                // exit if jobs variable is empty
                Job job = GetNextJob();
                // If nothing is ready and the dictionary is empty, ShouldStop ends every worker.
                // If jobs remain that are running or waiting, the loop tries again at once without
                // sleeping.
                if (job == null)
                {
                    lock (jobs)
                    {
                        if (jobs.Count == 0)
                        {
                            ShouldStop = true;
                            break;
                        } // if
                    } // lock
                    continue;
                } // if

                // The job stays claimed (Working) until it is classified below.
                job.ProcessOneStep();

                if (job.Status == Job.jobStatus.stopped)
                    ExitStatusCode = -1;

                if (job.Status == Job.jobStatus.stopped || job.Status == Job.jobStatus.finished)
                {
                    // A job code of -1 always wins. Any other code is stored only while the
                    // overall code is still 0, so the first code wins; for example 2, then 3,
                    // leaves 2.
                    if (job.ExitStatusCode == -1)
                        ExitStatusCode = -1;
                    else
                        Interlocked.CompareExchange(ref ExitStatusCode, job.ExitStatusCode, 0);
                    // Stopped jobs also log their own Error; finished jobs copy only the errors
                    // they already collected.
                    AddError(job, job.Status == Job.jobStatus.stopped);
                    RemoveJob(job);
                }
                else if (job.CountAttempts >= job.MaxAttempts)
                {
                    // Attempts are used up, so the job is dropped as a failure, and its last error
                    // is logged when there is one.
                    ExitStatusCode = -1;
                    if (!string.IsNullOrWhiteSpace(job.Error))
                        AddError(job, true);

                    RemoveJob(job);
                }
                else if (job.CountAttempts < job.MaxAttempts)
                {
                    // Schedules the retry after WaitingTime seconds. The job is released only
                    // after this, so GetNextJob cannot pick it up before the new start time is
                    // set.
                    lock (jobs)
                    {
                        jobs[job.InputFile].AllowedStartTime = DateTime.Now.AddSeconds(job.WaitingTime);
                        jobs[job.InputFile].CountAttempts = job.CountAttempts;
                    } //lock
                    job.Working = false;
                } // if - else
            } // while
        }
    }
}
