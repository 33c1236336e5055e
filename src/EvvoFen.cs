/*
 * Exposes file operations to a remote caller: chunked upload and download in 65536-byte pieces,
 * copy, move, delete, size queries, emailing a document, unzipping an archive and building an
 * AES-256 encrypted backup zip. Every public operation catches its own exceptions and reports the
 * outcome in a returned result struct, with Result -1 and the exception text in LogMessage on
 * failure, and most also write a timestamped trace line. ExtractFile and CreateBackupFile share
 * four static counters with their progress handlers, and getArchiveProgress reads the resulting
 * percentage. Since the counters are static, that percentage follows whichever archive operation
 * last reset them, across all instances.
 */
using System;
using System.IO;
using System.Diagnostics;
using DaltavoCommonSettings;
using System.Net.Mail;
using Ionic.Zip;

namespace EvvoFen
{

	#region Structures

	#endregion

	#region RemoteObjects

	/// <summary>
	/// Derives from MarshalByRefObject, so a caller in another application domain works with the
	/// instance through a proxy.
	/// </summary>
	[Serializable]
	public class EvvoFen : MarshalByRefObject
	{
		/// <summary>
		/// Sum of uncompressed or source sizes for the current archive operation. It is the divisor
		/// in both progress handlers.
		/// </summary>
		static long totalSize = 0;
		/// <summary>
		/// Bytes from entries already fully processed. The entry in progress is counted separately
		/// in currentSizeComplete.
		/// </summary>
		static long currentSize = 0;
		static long currentSizeComplete = 0;
		/// <summary>
		/// Percentage from 0 to 100, written by the progress handlers and read by
		/// getArchiveProgress.
		/// </summary>
		private static int archiveProgress = 0;		

		#region FileFunctions

		public RemBaseStruct SendFileByPieces(byte[] file, String filePath,bool firsttime)
		{
			RemBaseStruct FunctionResult = new RemBaseStruct();

			try
			{
				if (!Directory.Exists(Path.GetDirectoryName(filePath)))
					Directory.CreateDirectory(Path.GetDirectoryName(filePath));

				BinaryWriter bw;
				// The first piece opens with Create, which truncates any existing file. Later
				// pieces append, so the caller must send the pieces in order and set firsttime
				// only on the first one.
				if (firsttime)
					bw = new System.IO.BinaryWriter(System.IO.File.Open(filePath, System.IO.FileMode.Create));
				else
					bw = new System.IO.BinaryWriter(System.IO.File.Open(filePath, System.IO.FileMode.Append));
				using (bw)
					bw.Write(file);

				FunctionResult.Result = 0;
				// Only the first piece is logged, which keeps a multi-piece upload to one trace
				// line.
				if (firsttime)
					System.Diagnostics.Trace.WriteLine(string.Format("{0}/{1}/{2}, {3}:{4}:{5} EvvoFen.SendFileByPieces File received: {6}",
						DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, filePath));
				if (firsttime)
					System.Diagnostics.Trace.Flush();
				return FunctionResult;
			}
			catch (Exception err)
			{
				FunctionResult.Result = -1;
				FunctionResult.UserMessage = "Problem when saveing file";
				FunctionResult.LogMessage = err.Message;
				System.Diagnostics.Trace.WriteLine(string.Format("{0}/{1}/{2}, {3}:{4}:{5} EvvoFen.SendFileByPieces: Error saving received file! - : {6}",
						DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, err.Message));
				System.Diagnostics.Trace.Flush();
			}
			return FunctionResult;
		}

		public RemBaseStruct DeleteFile(String filePath)
		{
			RemBaseStruct FunctionResult = new RemBaseStruct();

			try
			{
				// A missing file is not an error here: Result is 0 and the deletion is still
				// logged.
				if (File.Exists(filePath))
					File.Delete(filePath);

				FunctionResult.Result = 0;
				System.Diagnostics.Trace.WriteLine(string.Format("{0}/{1}/{2}, {3}:{4}:{5} EvvoFen.DeleteFile: File deleted:  - : {6}",
					DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, filePath));
				System.Diagnostics.Trace.Flush();
				return FunctionResult;
			}
			catch (Exception e)
			{
				FunctionResult.Result = -1;
				FunctionResult.UserMessage = "Problem deleting file";
				FunctionResult.LogMessage = e.Message;
				System.Diagnostics.Trace.WriteLine(string.Format("{0}/{1}/{2}, {3}:{4}:{5} EvvoFen.DeleteFile: Error deleting file! -  {6}",
					DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, e.Message));
				System.Diagnostics.Trace.Flush();
			}
			return FunctionResult;
		}

		public RemBaseStruct CopyFile(String srcFile, String dstFile,bool ReplaceIfExists)
		{
			RemBaseStruct FunctionResult = new RemBaseStruct();

			try
			{
				FunctionResult.Result = 0;
				// Result -2 reports that the destination already existed. Without ReplaceIfExists
				// it returns before copying. With it, the copy overwrites the file and -2 is still
				// returned on success.
				if (File.Exists(dstFile))
				{
					FunctionResult.Result = -2;
					if (!ReplaceIfExists)
					return(FunctionResult);
				}
				if (!Directory.Exists(Path.GetDirectoryName(dstFile)))
					Directory.CreateDirectory(Path.GetDirectoryName(dstFile));

				// Passing ReplaceIfExists to File.Copy also covers a destination created between
				// the existence check and this call.
				File.Copy(srcFile, dstFile,ReplaceIfExists);
				System.Diagnostics.Trace.WriteLine(string.Format("{0}/{1}/{2}, {3}:{4}:{5} EvvoFen.Copy: File Copied:  - : {6}",
					DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, dstFile));
				System.Diagnostics.Trace.Flush();

				return FunctionResult;
			}
			catch (Exception e)
			{
				FunctionResult.Result = -1;
				FunctionResult.UserMessage = "Problem copying file";
				FunctionResult.LogMessage = e.Message;
				System.Diagnostics.Trace.WriteLine(string.Format("{0}/{1}/{2}, {3}:{4}:{5} EvvoFen.CopyFile: Error copying file! -  {6}",
					DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, e.Message));
				System.Diagnostics.Trace.Flush();
			}
			return FunctionResult;
		}

		public RemBaseStruct EmailServcieDoc(String filePath, String EmailAddresses, String FromAddress, String SmtpServer, String UserName, String Password, int PortNo, String EmailSubject, String EmailBody)
		{
			RemBaseStruct FunctionResult = new RemBaseStruct();

			try
			{
				using (MailMessage mail = new MailMessage())
				using (mail.Attachments)
				{
					// EmailAddresses is a semicolon-separated list, for example "a@x;b@y" yields
					// two recipients. An empty segment makes MailAddress parsing throw, which
					// lands in the catch.
					foreach (var addr in EmailAddresses.Split(';'))
						mail.To.Add(addr);
					mail.Subject = EmailSubject;
					mail.From = new MailAddress(FromAddress);
					mail.Body = EmailBody;
					mail.Attachments.Add(new System.Net.Mail.Attachment(filePath));

					// The port and the network credentials must be set before Send.
					SmtpClient smtpClient = new SmtpClient(SmtpServer);
					smtpClient.Port = PortNo;
					smtpClient.Credentials = new System.Net.NetworkCredential(UserName, Password);
					smtpClient.Send(mail);
				}

				// After a successful send, every file in the attachment's directory is removed,
				// not just the attachment. Failures on individual files are swallowed so that the
				// rest are still attempted.
				string[] files = Directory.GetFiles(Path.GetDirectoryName(filePath));
				foreach (var sfile in files)
				{
					try {
						File.Delete(sfile);
					} catch { }
				}
					
				return FunctionResult;
			}
			catch (Exception err)
			{
				FunctionResult.Result = -1;
				FunctionResult.UserMessage = "Problem when saveing file";
				FunctionResult.LogMessage = err.Message;
				System.Diagnostics.Trace.WriteLine(string.Format("{0}/{1}/{2}, {3}:{4}:{5} EvvoFen.EmailServcieDoc: Error saving received file! - : {6}",
						DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, err.Message));
				System.Diagnostics.Trace.Flush();
			}
			return FunctionResult;
		}

		   public RemBaseStruct MoveFile(String srcFile, String dstFile)
		   {
			   RemBaseStruct FunctionResult = new RemBaseStruct();
               try {
				   FunctionResult.Result = 0;
				   if (!Directory.Exists(Path.GetDirectoryName(dstFile)))
					   Directory.CreateDirectory(Path.GetDirectoryName(dstFile));

				   // The move is a copy followed by a delete, overwriting any destination. If the
				   // delete fails, the copy remains in place and Result is -1.
				   File.Copy(srcFile, dstFile, true);
				   File.Delete(srcFile);
				   return (FunctionResult);
			   }
			   catch (Exception e)
			   {
				   FunctionResult.Result = -1;
				   FunctionResult.UserMessage = "Problem moving file";
				   FunctionResult.LogMessage = e.Message;
				   System.Diagnostics.Trace.WriteLine(string.Format("{0}/{1}/{2}, {3}:{4}:{5} EvvoFen.MoveFile: Error copying file! -  {6}",
					   DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, e.Message));
				   System.Diagnostics.Trace.Flush();
			   }
			   return FunctionResult;
		   }

		public RemBaseStruct ExtractFile(String srcFile,Boolean deleteAfter,String Password="")
        {
			RemBaseStruct FunctionResult = new RemBaseStruct();
			
			try {
				FunctionResult.Result = 0;
					using (ZipFile zip = ZipFile.Read(srcFile))
					{
						// The counters are reset before summing so the progress handler divides by
						// this archive's total.
						totalSize = 0;
						currentSize = 0;
						currentSizeComplete = 0;
						archiveProgress = 0;
						foreach (ZipEntry entry in zip)
							totalSize += entry.UncompressedSize;
						zip.ExtractProgress += new EventHandler<ExtractProgressEventArgs>(zip_ExtractProgress);
						// An empty Password leaves the archive's password unset.
						if (Password != "")
							zip.Password = Password;
						// Entries are extracted next to the archive itself, and existing files are
						// overwritten without prompting.
						zip.ExtractAll(Path.GetDirectoryName(srcFile),ExtractExistingFileAction.OverwriteSilently);
					}
				// The archive is deleted only after ExtractAll returns, so an extraction failure
				// leaves it in place.
				if (deleteAfter)
					File.Delete(srcFile);

				return FunctionResult;
			}
			catch (Exception e)
			{
				FunctionResult.LogMessage = e.Message;
				FunctionResult.Result = -1;
				return FunctionResult;
			}
         }

		private void zip_ExtractProgress(object sender, ExtractProgressEventArgs e)
		{
			switch (e.EventType)
			{
				case ZipProgressEventType.Extracting_EntryBytesWritten:
					currentSizeComplete = e.BytesTransferred;
					// Progress is computed from finished entries plus bytes written for the
					// current entry. For example, with totalSize 200, one finished 100-byte entry
					// and 50 bytes of the next, (100+50)*100/200 = 75.
					archiveProgress = Convert.ToInt32((currentSize + currentSizeComplete) * 100 / totalSize);
					break;
				case ZipProgressEventType.Extracting_AfterExtractEntry:
					// BytesTransferred restarts for each entry, so the finished entry's full size
					// is folded into currentSize here.
					currentSize += e.CurrentEntry.UncompressedSize;
					break;
				case ZipProgressEventType.Extracting_AfterExtractAll:
					archiveProgress = 100;
					break;
				case ZipProgressEventType.Extracting_BeforeExtractAll:
					archiveProgress = 0;
					break;
			}

		}

		public RemLongStruct GetFileLength(String filePath)
		{
			RemLongStruct FunctionResult = new RemLongStruct();
			try
			{
				// FileShare.ReadWrite lets the length be read while another process still has the
				// file open for writing.
				FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				FunctionResult.Answer = fs.Length;
				FunctionResult.BaseStruct.Result = 0;
				fs.Close();
				return FunctionResult;
			}
			catch (Exception e)
			{
				FunctionResult.BaseStruct.Result = -1;
				FunctionResult.BaseStruct.LogMessage = e.Message;
				FunctionResult.BaseStruct.UserMessage = "cannot return the length of this file";
			}
			return FunctionResult;
		}
	
		/// <summary>
		/// Sums the lengths of all files under folder, including subfolders. A missing folder
		/// throws DirectoryNotFoundException, which CreateBackupFile catches.
		/// </summary>
		private long GetDirectorySize(string folder)
		{
			// Get array of all file names.
			string[] files = Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories);

			// Calculate total bytes of all files in a loop.
			long size = 0;
			foreach (string name in files)
			{
				// Use FileInfo to get length of each file.
				FileInfo info = new FileInfo(name);
				size += info.Length;
			}
			// Return total size
			return size;
		}

		public RemLongStruct GetUploadFolderSize(String folder)
		{
			RemLongStruct FunctionResult = new RemLongStruct();
			try
			{
				FunctionResult.Answer = GetDirectorySize(folder);
				FunctionResult.BaseStruct.Result = 0;
				return FunctionResult;
			}
			catch (Exception e)
			{
				FunctionResult.BaseStruct.Result = -1;
				FunctionResult.BaseStruct.LogMessage = e.Message;
				FunctionResult.BaseStruct.UserMessage = "cannot return the size of this folder";
				System.Diagnostics.Trace.WriteLine(string.Format("{0}/{1}/{2}, {3}:{4}:{5} EvvoFen.GetUploadFolderSize: {6}",
					DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, e.Message));
				System.Diagnostics.Trace.Flush();
			}
			return FunctionResult;
		}

		/// <summary>
		/// counter is 1-based: piece n starts at byte 65536*(n-1), so piece 1 covers bytes 0 to
		/// 65535. The long literal keeps the offset from overflowing int on large files.
		/// </summary>
		public RemFileStruct GetFileByPieces(String filePath,int counter)
		{
			RemFileStruct FunctionResult = new RemFileStruct();

			try
			{
				System.IO.FileStream fs = System.IO.File.OpenRead(filePath);

				byte[] filebytes = new byte[65536];
				fs.Seek(65536L * (counter - 1), SeekOrigin.Begin);
				// Read may return fewer than 65536 bytes on the last piece, so only
				// totalBytestoRead bytes are copied into the answer. A piece past the end comes
				// back empty, which the caller can treat as the end of the file.
				int totalBytestoRead = fs.Read(filebytes, 0, filebytes.Length);
				MemoryStream ms = new MemoryStream();
				ms.Write(filebytes, 0, totalBytestoRead);
				FunctionResult.Answer = ms.ToArray();
				FunctionResult.BaseStruct.Result = 0;

				ms.Close();
				fs.Close();
				// As with uploads, only the first piece is logged.
				if (counter == 1)
					System.Diagnostics.Trace.WriteLine(string.Format("{0}/{1}/{2}, {3}:{4}:{5} EvvoFen.GetFileByPieces: File sent: {6}",
						DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, filePath));
				if (counter == 1)
					System.Diagnostics.Trace.Flush();
				return FunctionResult;
			}
			catch (Exception e)
			{
				FunctionResult.BaseStruct.Result = -1;
				FunctionResult.BaseStruct.UserMessage = "Problem when reading file";
				FunctionResult.BaseStruct.LogMessage = e.Message;
				System.Diagnostics.Trace.WriteLine(string.Format("{0}/{1}/{2}, {3}:{4}:{5} EvvoFen.GetFileByPieces: Error sending file! - {6}",
					DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, e.Message));
				System.Diagnostics.Trace.Flush();
			}
			return FunctionResult;
		}

		#endregion

		#region Other
		/// <summary>
		/// Returns the shared percentage from the most recent extract or backup. Polling it while
		/// that operation runs on another call shows the current progress.
		/// </summary>
		public Int32 getArchiveProgress()
		{
			return archiveProgress;
		}

		private void zip_SaveProgress(object sender, SaveProgressEventArgs e)
		{
			switch (e.EventType)
			{
				case ZipProgressEventType.Saving_AfterWriteEntry:
					// During saving, BytesTransferred is cumulative per entry, so the last value
					// read becomes the entry's size when it is added to currentSize.
					currentSize += currentSizeComplete;
					currentSizeComplete = 0;
					break;
				case ZipProgressEventType.Saving_Completed:
					archiveProgress = 100;
					break;
				case ZipProgressEventType.Saving_EntryBytesRead:
					currentSizeComplete = e.BytesTransferred;
					archiveProgress = Convert.ToInt32((currentSize + currentSizeComplete) * 100 / totalSize);
					break;
				case ZipProgressEventType.Saving_Started:
					archiveProgress = 0;
					break;
				case ZipProgressEventType.Saving_BeforeWriteEntry:
					break;
			}
		}

		public RemBaseStruct CreateBackupFile(string[] filenames,string[] dbnames, string password)
		{
			RemBaseStruct FunctionResult = new RemBaseStruct();
			try
			{
				String tempfile = Path.GetTempFileName();
				System.Diagnostics.Trace.WriteLine(string.Format("starting backup for file: {0}",
					tempfile));
				System.Diagnostics.Trace.Flush();
				using (ZipFile zip = new ZipFile())
				{
					// Every entry is encrypted with WinZip AES-256 under the supplied password.
					zip.Encryption = EncryptionAlgorithm.WinZipAes256;
					zip.Password = password;
					totalSize = 0;
					currentSize = 0;
					currentSizeComplete = 0;
					archiveProgress = 0;
					// filenames and dbnames are parallel arrays: dbnames[i] names the folder used
					// for the upload directory at filenames[i], so dbnames needs at least as many
					// entries as filenames.
					for (int i = 0; i < filenames.Length; i++)
					{

						if (filenames[i].Contains("$uplDir"))
						{
							try {
								var parts = filenames[i].Split('$');
								var uploadFolder = parts[0].TrimEnd('\\');
								zip.AddDirectory(uploadFolder, dbnames[i] + "\\Files");
								totalSize += GetDirectorySize(uploadFolder);
							}
							catch (DirectoryNotFoundException) { }
						}
						else
						{
							// Both branches add the file at the archive root and add its length to
							// totalSize.
							if (dbnames[i]=="")
							{
								var fileInfo = new System.IO.FileInfo(filenames[i]);
								zip.AddFile(filenames[i], "");
								totalSize += fileInfo.Length;
							}
							else 
							{
								var fileInfo = new System.IO.FileInfo(filenames[i]);
								zip.AddFile(filenames[i], "");
								totalSize += fileInfo.Length;
							}
						}
					}
					// The handler is attached only after every entry has been added, so totalSize
					// is complete before Save reports progress.
					zip.SaveProgress += new EventHandler<SaveProgressEventArgs>(zip_SaveProgress);
					zip.Save(tempfile);
				}
				// Once the archive is saved, the source files are deleted, but upload folders are
				// left untouched. A failed save skips this step through the catch.
				for (int i = 0; i < filenames.Length; i++)
					if (!filenames[i].Contains("$uplDir"))
						File.Delete(filenames[i]);

				// On success, UserMessage carries the path of the new temp archive rather than a
				// message.
				FunctionResult.UserMessage = tempfile;
			}
			catch (Exception e)
			{
				FunctionResult.Result = -1;
				FunctionResult.UserMessage = "Problem copying file";
				FunctionResult.LogMessage = e.Message;
				System.Diagnostics.Trace.WriteLine(string.Format("{0}/{1}/{2}, {3}:{4}:{5} EvvoFen.CreateBackupFile: Error creating zip file! -  {6}",
					DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, e.Message));
				System.Diagnostics.Trace.Flush();
			}
            return FunctionResult;
		}

		public String GetTempFolder()
		{
			// Any existing "daltavo" folder under the temp path is deleted with its contents, so
			// each call returns an empty folder.
			String result = Path.GetTempPath() + "daltavo";
			if (Directory.Exists(result)) Directory.Delete(result,true);
			Directory.CreateDirectory(result);
			return result;

		}

		/// <summary>
		/// Reads the stream from its current position in 65536-byte blocks until Read returns 0,
		/// then returns everything read as one array.
		/// </summary>
		private byte[] ReadFully(FileStream stream)
		{
			byte[] buffer = new byte[65536];
			using (MemoryStream ms = new MemoryStream())
			{
				while (true)
				{
					int read = stream.Read(buffer, 0, buffer.Length);
					if (read <= 0)
						return ms.ToArray();
					ms.Write(buffer, 0, read);
				}
			}
		}

		/// <summary>
		/// Returns a greeting stamped with the server's current local time.
		/// </summary>
		public string SendMessage()
		{
			return ("Hello @" + System.DateTime.Now);
		}

		/// <summary>
		/// Returns ItemID unchanged.
		/// </summary>
		public Int32 SynchroItem(Int32 ItemID)
		{

			return (ItemID);
		}

		#endregion


	}

	#endregion

}
