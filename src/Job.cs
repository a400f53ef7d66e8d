/*
 * Job carries one input file or URL through a remote conversion service to an output file on disk,
 * driven by repeated calls to ProcessOneStep. Status works as a small state machine. UploadFile
 * acts only while the job is collected and sends the file, or a generated .url shortcut for a URL,
 * through the shared static client. DownloadFile polls the service status, writes the result and
 * cleans up until the job is finished. Every assignment to Error increments CountAttempts, and log
 * entries are appended to the Errors list under a lock on that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HTML2PDFCSCL.Properties;
using System.Text.RegularExpressions;
using HTML2PDFCSCL.ServiceReference1;
using System.Threading;
using System.Globalization;

namespace HTML2PDFCSCL
{
	internal class Job
	{
		/// <summary>
		/// Appends one record stamped with the current time in the current culture and this job's
		/// Id; in this class, type 1 is used for failures and type 2 for events and skipped locked
		/// files.
		/// </summary>
		private void AddRecordToLog(int typeMessage, string errorKeyword, string shortText, string inFile, string profile, string errorMessage, string action, string endFolder)
		{
			lock (Errors)
			{
				Errors.Add(new ErrorRecord
				{
					TypeMessage = typeMessage,
					DateTime = DateTime.Now.ToString(CultureInfo.CurrentCulture),
					ErrorKeyword = errorKeyword,
					ShortText = shortText,
					InFilePath = inFile,
					Profile = profile,
					Id = Id,
					ErrorMessage = errorMessage,
					Action = action,
					EndFolderPath = endFolder
				});
			}
		}

		internal int Id { get; set; }
		internal int ExitStatusCode { get; set; }
		internal string InputFile { get; set; }
		internal bool DelInFile { get; set; }
		internal bool SkipLockedFile { get; set; }
		internal string TempFile { get; set; }
		internal string OutputFile { get; set; }
		internal string ErrFolder { get; set; }
		internal bool Overwrite { get; set; }
		internal string Profile { get; set; }
		internal string JobGuId { get; set; }
		internal int ProcessingTimeout { get; set; }

		#region Service variables
		/// <summary>
		/// A static initializer copies the reference once when the type is initialised, so a later
		/// reassignment of HTML2PDFHelper.client is not seen here, and all Job instances share this
		/// one client.
		/// </summary>
		internal static WSTService2Client client = HTML2PDFHelper.client;
		#endregion

		#region Count of upload tasks
		/// <summary>
		/// Counts UploadJob calls in progress across all jobs, changed only through Interlocked so
		/// concurrent jobs can update it.
		/// </summary>
		private static int _uploadCounter = 0;
		private static void IncrementUploadCounter()
		{
			Interlocked.Increment(ref _uploadCounter);
		}
		private static void DecrementUploadCounter()
		{
			Interlocked.Decrement(ref _uploadCounter);
		}
		#endregion

		/// <summary>
		/// Names the temporary .url shortcut, so that URL jobs sharing the same temp folder do not
		/// overwrite each other's shortcut.
		/// </summary>
		private string Guid { get; set; }
		private bool IsUrl { get; set; }
		private string AbsoluteUri { get; set; }

		private int _maxAttempts;
		/// <summary>
		/// A stored value of zero or below reads back as 1.
		/// </summary>
		internal int MaxAttempts
		{
			get
			{
				return _maxAttempts > 0 ? _maxAttempts : 1;
			}
			set
			{
				_maxAttempts = value;
			}
		}

		private int _waitingTime;
		/// <summary>
		/// A stored value of zero or below reads back as 10.
		/// </summary>
		internal int WaitingTime
		{
			get
			{
				return _waitingTime > 0 ? _waitingTime : 10;
			}
			set
			{
				_waitingTime = value;
			}
		}

		internal int CountAttempts { get; set; }

		internal DateTime AllowedStartTime;

		private string _error;
		/// <summary>
		/// Установка значения свойства Error
		/// </summary>
		internal string Error
		{
			get
			{
				return _error;
			}
			// Every assignment counts as an attempt, even an empty string; success paths clear the
			// message by writing _error directly so that no attempt is counted.
			set
			{
				_error = value;
				CountAttempts++;
			}
		}

		private delegate void AddJobSyncDelegate(JobResult jobResult);

		/// <summary>
		/// Holds the arguments of one UploadJobEx8 call; the constructor gives Priority 5 and empty
		/// strings so that unset fields are never null.
		/// </summary>
		private class UploadJobData
		{
			internal string Ext { get; set; }
			internal string SettingsName { get; set; }
			internal int MaxPages { get; set; }
			internal string AdditionalOutput { get; set; }
			internal string Label { get; set; }
			internal string FilePath { get; set; }
			internal int Priority { get; set; }
			internal string GfiName { get; set; }
			internal UploadJobData()
			{
				Ext = "";
				SettingsName = "";
				AdditionalOutput = "";
				Priority = 5;
				GfiName = "";
			}
		}

		internal bool Working { get; set; }

		/// <summary>
		/// The normal path is collected, uploaded, downloaded, finished; stopped marks a failed
		/// upload, and error is turned into finished with ExitStatusCode -1 at the end of
		/// DownloadFile.
		/// </summary>
		internal enum jobStatus
		{
			collected, stopped, uploaded, downloaded, finished, error
		}

		internal jobStatus Status { get; set; }
		internal List<ErrorRecord> Errors = new List<ErrorRecord>();

		/// <summary>
		/// Overwrite is copied from HTML2PDFHelper once, here, so later changes there do not affect
		/// an existing job.
		/// </summary>
		internal Job(string inputFile, string outputFile, string errFolder, string profile, int maxAttempts, int waitingTime, int processingTimeout, bool delInFile, bool skipLockedFile, bool isUrl, string absoluteUri)
		{
			InputFile = inputFile;
			DelInFile = delInFile;
			OutputFile = outputFile;
			ErrFolder = errFolder;
			Profile = profile;
			MaxAttempts = maxAttempts;
			WaitingTime = waitingTime;
			ProcessingTimeout = processingTimeout;
			SkipLockedFile = skipLockedFile;
			Overwrite = HTML2PDFHelper.Overwrite;
			IsUrl = isUrl;
			AbsoluteUri = absoluteUri;
			
			Guid = System.Guid.NewGuid().ToString().Trim(new[] { '{','}' });
			Status = jobStatus.collected;
			Working = false;
			_error = "";
			// An output path without a .pdf extension is treated as a folder: with output
			// "D:\out", input "C:\in\a.html" gives "D:\out\a.html", while a URL input "site" gives
			// "D:\out\site.pdf".
			if (Path.GetExtension(outputFile).ToLower() != ".pdf")
			{
				OutputFile = Path.Combine(outputFile, isUrl ? inputFile + ".pdf" : Path.GetFileName(inputFile));
			}
		}

		/// <summary>
		/// Placeholders are found in a lower-cased copy of the original path and replaced
		/// case-insensitively; for example, "D:\out\{OrigName}_{date}.pdf" with input
		/// "C:\in\report.html" becomes "D:\out\report_yyyy.MM.dd.pdf" filled with today's date. For
		/// a URL, {origname} keeps any extension.
		/// </summary>
		private string GetPathWithoutVariables(string path)
		{
			string pathtoLower = path.ToLower();
			if (pathtoLower.Contains("{date}"))
			{
				path = Regex.Replace(path, "{date}", DateTime.Now.ToString("yyyy.MM.dd"), RegexOptions.IgnoreCase);
			}
			if (pathtoLower.Contains("{time}"))
			{
				path = Regex.Replace(path, "{time}", DateTime.Now.ToString("HH.mm.ss.fff"), RegexOptions.IgnoreCase);
			}
			if (pathtoLower.Contains("{origname}"))
			{
				path = Regex.Replace(path, "{origname}", IsUrl ? Path.GetFileName(InputFile) : Path.GetFileNameWithoutExtension(InputFile), RegexOptions.IgnoreCase);
			}
			if (pathtoLower.Contains("{origext}"))
			{
				path = Regex.Replace(path, "{origext}", Path.GetExtension(InputFile).ToLower().TrimStart(new[] { '.' }), RegexOptions.IgnoreCase);
			}
			if (pathtoLower.Contains("{profile}"))
			{
				path = Regex.Replace(path, "{profile}", Profile, RegexOptions.IgnoreCase);
			}

			return path;
		}

		/// <summary>
		/// Returns false only when the file exists and can be opened for writing; a missing file
		/// also counts as locked.
		/// </summary>
		internal static bool IsLocked(string filePath)
		{
			if (File.Exists(filePath))
			{
				try
				{
					using (FileStream file = File.OpenWrite(filePath))
					{
						file.Close();
					}

					return false;
				}
				catch
				{
					//ignored
				}
			}

			return true;
		}

		private static bool IsFileReadOnly(string filePath)
		{
		  FileInfo fileInfo = new FileInfo(filePath);
		  return fileInfo.IsReadOnly;
		}

		/// <summary>
		/// Sends the whole file's bytes in one call and sets JobGuId only when the service returns
		/// a non-empty guid and a positive page count. Every exception is swallowed, so the caller
		/// learns the outcome only from the next GetStatus call.
		/// </summary>
		private void UploadJob(object data)
		{
			IncrementUploadCounter();
			try
			{
				UploadJobData jobData = data as UploadJobData;
				JobResult jobResult = client.UploadJobEx8(jobData.Ext.ToUpper(), jobData.SettingsName, jobData.GfiName, jobData.MaxPages, jobData.AdditionalOutput, jobData.Label, jobData.Priority, File.ReadAllBytes(jobData.FilePath));
				if (!string.IsNullOrEmpty(jobResult.JobGuid) && jobResult.PageCount > 0)
				{
					JobGuId = jobResult.JobGuid;
				}
			}
			catch
			{
				//ignored
			}
			finally
			{
				DecrementUploadCounter();
			}
		}

		/// <summary>
		/// Writes the Internet Shortcut text format; on any write error it returns false, and
		/// UploadFile then keeps the original input path.
		/// </summary>
		private bool CreateShortcut(string filePath, string absoluteUri)
		{
			try
			{
				using (StreamWriter stream = new StreamWriter(filePath))
				{
					stream.WriteLine("[InternetShortcut]");
					stream.WriteLine("URL=" + absoluteUri);
					stream.WriteLine("IconIndex=0");
					stream.Flush();
				}
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Deletes recursively and ignores errors; for non-URL jobs tmpDir is "", which
		/// Directory.Exists rejects, so the call does nothing.
		/// </summary>
		private void DeleteFolder(string dir)
		{
			if (Directory.Exists(dir))
			{
				try
				{
					if (Directory.Exists(dir))
					{
						Directory.Delete(dir, true);
					}
				}
				catch
				{
				}
			}
		}

		private void UploadFile()
		{
			// A URL job uploads a shortcut that points to AbsoluteUri, created in a
			// per-application temp folder.
			string inputFile = InputFile;
			string tmpDir = ""; 
			if (IsUrl)
			{
				tmpDir = Path.Combine(Path.GetTempPath(), "GalviVel", Resources.AppName);
				try
				{
					if (!Directory.Exists(tmpDir))
					{
						Directory.CreateDirectory(tmpDir);
					}
				}
				catch (Exception e)
				{
					Error = e.Message;
					return;
				}
				string shortcut = Path.Combine(tmpDir, Guid + ".url");
				if (CreateShortcut(shortcut, AbsoluteUri))
				{
					inputFile = shortcut;
				}
			}
			if (Status == jobStatus.collected)
			{
				// проверяем сущестует ли файл
				if (File.Exists(inputFile))
				{
					// Убираем признаки Скрытый только для чтения
					if (IsFileReadOnly(inputFile))
					{
						try
						{
							File.SetAttributes(inputFile, FileAttributes.Normal);
						}
						catch
						{
							// ignored
						}
					}
					string lockFilePath = Path.Combine(Path.GetDirectoryName(inputFile), Path.GetFileName(inputFile) + ".lock");
					// проверяем не заблокирован ли файл
					if (IsLocked(inputFile) && !IsUrl)
					{
						// если PDF файл должен быть пропущен
						if (SkipLockedFile)
						{
							// создаем файл индикации о пропуске файла
							try
							{
								if (!File.Exists(lockFilePath))
								{
									File.Create(lockFilePath).Dispose();
								}
							}
							catch
							{
								// ignored
							}
							
							// устанавливаем индикаторы конца работы над заданием
							ExitStatusCode = 1;
							Status = jobStatus.finished;
							
							// удаляем врменную папку если она есть
							DeleteFolder(tmpDir);

							// добавляем запись о событии в лог события
							AddRecordToLog(2, "ERROR", Resources.FileIsBlocked, inputFile, Profile, "Ok", Resources.LockFileIsCreated, "");
						}
						else
						{
							// если PDF файл не должен быть пропущен - то создаем задержку между опросами об интересующей нас блокировке 
							Thread.Sleep(100);
						}
						return;
					}
					// проверяем подключен ли клиент
					if (client != null)
					{
						try
						{
							// A TempFile that is set takes precedence over the input as the upload
							// source, and its extension selects the conversion type.
							string dataFile = !string.IsNullOrWhiteSpace(TempFile) ? TempFile : inputFile;
							UploadJobData jobData = new UploadJobData
							{
								Ext = Path.GetExtension(dataFile).ToLower().TrimStart(new[] { '.' }),
								SettingsName = Profile,
								MaxPages = -1,
								Label = Path.GetFileName(dataFile),
								FilePath = dataFile,
								Priority = 5,
								GfiName = ""

							};
							UploadJob(jobData);
							
							// Status codes as used here: 0 means the status call failed, 1 to 5
							// mean the upload was accepted, and 6 or more means a conversion
							// error.
							int status = GetStatus();
							if (status == 0)
							{
								Error = Resources.strConnectionFailed;
								Status = jobStatus.stopped;
								return;
							}
							else if (status > 0 && status < 6)
							{
								_error = string.Empty;
								AddRecordToLog(2, "EVENT", Resources.eventUploaded, inputFile, Profile, "Ok", "", "");
								Status = jobStatus.uploaded;
								// The shortcut is sent, so it is removed from the temp folder.
								if (IsUrl)
								{
									File.Delete(Path.Combine(tmpDir, Guid + ".url"));
								}
								return;
							}
							else
							{
								Error = Resources.ErrorConverting;
								Status = jobStatus.stopped;
							}
						}
						catch (Exception e)
						{
							// If the exception occurs before Status changes, the job stays
							// collected and the upload is retried on the next step.
							Error = e.Message;
						}
						
					}
				}
				else
				{
					Error = Resources.FileNotExist;
					Status = jobStatus.stopped;
				}
				// Если сохраняли временный файл для конвертации с сервера конвертации, с URL в имени то удаляем его
				if (IsUrl && !string.IsNullOrWhiteSpace(tmpDir))
				{
					if (Directory.Exists(tmpDir))
					{
						try
						{
							Directory.Delete(tmpDir, false);
						}
						catch
						{
						}
					}
					
				}
			}
		}

		private void DownloadFile()
		{
			if (Status == jobStatus.uploaded)
			{
				int status = GetStatus();
				int overTime = 0;
				// Polls once a second while the status is 1 to 3; with a ProcessingTimeout of 30,
				// overTime runs from 0 to 30, so there are at most 31 sleeps. The loop ends early
				// on 0 or on any status of 4 or more.
				while (overTime <= ProcessingTimeout && status != 0 && status < 4)
				{
					Thread.Sleep(1000);
					overTime++;
					status = GetStatus();
				}
				if (status == 4)
				{
					try
					{
						byte[] bytes = client.DownloadResult(JobGuId, 0, false);
						if (bytes == null || bytes.Length == 0)
						{
							// Status stays uploaded, so the next step polls again and retries the
							// download.
							Error = Resources.DownloadFailed;
							return;
						}
						// Подставляем в соответствии с шаблоном значения переменных для точного определения
						//имени конечного файла
						OutputFile = GetPathWithoutVariables(OutputFile);
						string dirName = Path.GetDirectoryName(OutputFile);
						if (!Directory.Exists(dirName))
						{
							Directory.CreateDirectory(dirName);
						}
						// сохраняем индикатор того, существует ли уже файл перед его записью
						bool fileExist = File.Exists(OutputFile);
						// записываем данные в файл
						CopyFile(bytes, OutputFile, Overwrite);
						// меняем значение статуса
						Status = jobStatus.downloaded;
						_error = string.Empty;
						// добавляем запись в журнал событий
						AddRecordToLog(2, "EVENT", Resources.eventDownload, InputFile, Profile, "Ok", "", Path.GetDirectoryName(OutputFile));
						// если файл был перезаписан то добавлем запись об этом в лог
						if (fileExist && Overwrite)
						{
							AddRecordToLog(2, "EVENT", Resources.FileIsOverwritten, InputFile, Profile, "Ok", "", Path.GetDirectoryName(OutputFile));
						}
					}
					catch (Exception e)
					{
						Error = e.Message;
					}

				}
                else
				{
					// если нет подключению а подключится не удалось
					if (status == 0)
					{
						AddRecordToLog(1, "ERROR", "", InputFile, Profile, Resources.strConnectionFailed, "", "");
						Status = jobStatus.error;
						Thread.Sleep(500);
						return;
					}
					//over the status of waiting -  произошла какая-то ошибка
					if (status >= 6)
					{
						AddRecordToLog(1, "ERROR", "", InputFile, Profile, Resources.ErrorConverting, "", "");
						Status = jobStatus.error;
					}
					// over the time
					else
					{
						AddRecordToLog(1, "ERROR", "", InputFile, Profile, Resources.TimeLimitExceeded, "", "");
						Status = jobStatus.error;
						return;
					}
				}
			}

			if (Status == jobStatus.downloaded)
			{
				// delete temporary file
				try
				{
					// исправляем ошибку, если не задан временый файл
					// и происходит обращение к пути TempFile
					if (!string.IsNullOrWhiteSpace(TempFile) && File.Exists(TempFile))
					{
						string dirName = Path.GetDirectoryName(TempFile);
						if (Directory.Exists(dirName))
						{
							// Removes the whole folder that contains TempFile, not only the file
							// itself.
							Directory.Delete(dirName, true);
							AddRecordToLog(2, "EVENT", Resources.eventDeleted, InputFile, Profile, "Ok", "", dirName);
						}
					}
					// The comparison is case-insensitive against the resolved output path; when
					// output equals input and Overwrite is on, the input is now the result, so it
					// is not deleted.
					if (InputFile.ToUpper() != OutputFile.ToUpper() || !Overwrite)
					{
						// delete input file if needed
						if (DelInFile && !IsUrl)
						{
							File.Delete(InputFile);
							AddRecordToLog(2, "EVENT", Resources.eventDeleted, InputFile, Profile, "Ok", "", "");
						}
					}
					
					// change job status
					Status = jobStatus.finished;
					_error = string.Empty;
					// A finished job starts with a clean attempt count.
					CountAttempts = 0;
				}
				catch (Exception e)
				{
					Error = e.Message;
				}
			}
			// An error status set in this call is turned into finished here, so the caller sees
			// only finished together with an exit code of -1.
			if (Status == jobStatus.error)
			{
				Status = jobStatus.finished;
				ExitStatusCode = -1;
			}
		}

		/// <summary>
		/// When overwrite is off and the file exists, numbered names are tried: if out.pdf and
		/// out_1.pdf exist, the data goes to out_2.pdf. OutputFile keeps the unnumbered name. A
		/// failure to create the folder is ignored, and WriteAllBytes then throws to the caller.
		/// </summary>
		private void CopyFile(byte[] data, string outFile, bool overwrite = true)
		{
			string dir = Path.GetDirectoryName(outFile);
			if (!Directory.Exists(dir))
			{
				try
				{
					Directory.CreateDirectory(dir);
				}
				catch
				{
					//ignore
				}
			}

			if (!overwrite)
			{
				if (File.Exists(outFile))
				{
					int index = 0;
					string newPath;
					do
					{
						index++;
						newPath = Path.Combine(Path.GetDirectoryName(outFile), Path.GetFileNameWithoutExtension(outFile) + "_" + index + Path.GetExtension(outFile));

					} while (File.Exists(newPath));
					outFile = newPath;
				}
				if (!Directory.Exists(Path.GetDirectoryName(outFile)))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(outFile));
				}
			}

			File.WriteAllBytes(outFile, data);
		}

		/// <summary>
		/// A single call can take a job from collected to finished if the upload succeeds and the
		/// result is ready before the timeout; otherwise the caller repeats the call.
		/// </summary>
		internal void ProcessOneStep()
		{
			UploadFile();
			DownloadFile();
		}

		/// <summary>
		/// Any exception is reported as 0, the same code the callers treat as a failed connection.
		/// </summary>
		private int GetStatus()
		{
			try
			{
				return client.GetStatus(JobGuId);
			}
			catch
			{
				return 0;
			}
		}
	}
}
