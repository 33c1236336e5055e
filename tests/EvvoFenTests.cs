/*
 * Runs each remote file, mail, backup and temp-folder operation through the shared proxy. Each
 * test checks both the returned result code (0 on success, negative on failure) and the resulting
 * files, which the test can read directly because the server runs on the same machine. Each test
 * works in its own temporary directory, filled by Make.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using DaltavoCommonSettings;
using Ionic.Zip;
using Xunit;

namespace EvvoFen.Tests
{
	public class EvvoFenTests : IClassFixture<BackEnd>, IDisposable
	{
		private EvvoFen remote;
		/// <summary>
		/// xUnit creates an instance for each test, so each test gets a fresh Guid-named directory,
		/// which Dispose deletes.
		/// </summary>
		private String dir = Path.Combine(Path.GetTempPath(), "EvvoFenTests-" + Guid.NewGuid());

		public EvvoFenTests(BackEnd backEnd)
		{
			remote = backEnd.Remote;
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		private String Make(String name, int length)
		{
			String path = Path.Combine(dir, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			byte[] bytes = new byte[length];
			// Seeding with the length makes the bytes repeat for a given length; subfolders in the
			// name are created first.
			new Random(length).NextBytes(bytes);
			File.WriteAllBytes(path, bytes);
			return path;
		}

		[Fact]
		public void SendMessageAndSynchroItemAnswer()
		{
			String answer = remote.SendMessage();
			Assert.StartsWith("Hello @", answer);
			// The text after "Hello @" must parse as a time less than a minute before the local
			// clock.
			Assert.True((DateTime.Now - DateTime.Parse(answer.Substring(7))).TotalMinutes < 1);
			Assert.Equal(42, remote.SynchroItem(42));
		}

		[Fact]
		public void SendFileByPiecesPutsTheFileTogether()
		{
			byte[] original = File.ReadAllBytes(Make("original", 150000));
			String target = Path.Combine(dir, "a", "b", "up.bin");
			// Pieces of 65536 bytes are numbered from 0, so 150000 bytes give 65536, 65536 and
			// 18928; only the first piece passes true, and folders a/b do not exist yet.
			for (int i = 0; i * 65536 < original.Length; i++)
				Assert.Equal(0, remote.SendFileByPieces(original.Skip(i * 65536).Take(65536).ToArray(), target, i == 0).Result);
			Assert.Equal(original, File.ReadAllBytes(target));
			Assert.Equal(-1, remote.SendFileByPieces(original, "", true).Result);
		}

		[Fact]
		public void GetFileByPiecesGivesThePiecesBack()
		{
			String path = Make("down.bin", 150000);
			// Here pieces are numbered 1 to 3, giving the same three sizes, which join back into
			// the file.
			RemFileStruct[] pieces = Enumerable.Range(1, 3).Select(i => remote.GetFileByPieces(path, i)).ToArray();
			Assert.All(pieces, p => Assert.Equal(0, p.BaseStruct.Result));
			Assert.Equal(65536, pieces[1].Answer.Length);
			Assert.Equal(File.ReadAllBytes(path), pieces.SelectMany(p => p.Answer).ToArray());
			Assert.Equal(-1, remote.GetFileByPieces(path + ".missing", 1).BaseStruct.Result);
		}

		[Fact]
		public void GetFileLengthAnswersTheLength()
		{
			Assert.Equal(1234L, remote.GetFileLength(Make("len.bin", 1234)).Answer);
			RemLongStruct missing = remote.GetFileLength(Path.Combine(dir, "missing"));
			Assert.Equal(-1, missing.BaseStruct.Result);
			Assert.Equal("cannot return the length of this file", missing.BaseStruct.UserMessage);
		}

		[Fact]
		public void GetUploadFolderSizeCountsNestedFiles()
		{
			Make("up/one", 100);
			Make("up/sub/two", 250);
			RemLongStruct size = remote.GetUploadFolderSize(Path.Combine(dir, "up"));
			Assert.Equal(0, size.BaseStruct.Result);
			// Nested files count too: 100 + 250 = 350.
			Assert.Equal(350L, size.Answer);
			Assert.Equal(-1, remote.GetUploadFolderSize(Path.Combine(dir, "missing")).BaseStruct.Result);
		}

		[Fact]
		public void CopyFileCopiesAndKeepsAnExistingDestination()
		{
			String src = Make("src", 300), dst = Path.Combine(dir, "new", "dst");
			Assert.Equal(0, remote.CopyFile(src, dst, false).Result);
			Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(dst));
			String other = Make("other", 10);
			// With false, an existing destination answers -2 and keeps its 300 bytes.
			Assert.Equal(-2, remote.CopyFile(other, dst, false).Result);
			Assert.Equal(300, new FileInfo(dst).Length);
		}

		[Fact]
		public void MoveFileMovesTheFile()
		{
			String src = Make("move", 300), dst = Path.Combine(dir, "moved", "file");
			byte[] bytes = File.ReadAllBytes(src);
			Assert.Equal(0, remote.MoveFile(src, dst).Result);
			Assert.False(File.Exists(src));
			Assert.Equal(bytes, File.ReadAllBytes(dst));
		}

		[Fact]
		public void DeleteFileDeletesTheFile()
		{
			String path = Make("del", 10);
			Assert.Equal(0, remote.DeleteFile(path).Result);
			Assert.False(File.Exists(path));
			// Deleting a file that is already gone still answers 0.
			Assert.Equal(0, remote.DeleteFile(path).Result);
		}

		[Fact]
		public void EmailServcieDocSendsTheDocument()
		{
			int port = BackEnd.FreePort();
			// The default handler of aiosmtpd prints each received message, ending with an END
			// MESSAGE line that ReadUntil waits for.
			var smtp = BackEnd.Start("aiosmtpd", "-n -l 127.0.0.1:" + port);
			try
			{
				// Polls up to 100 times, 100 ms apart, until the server accepts connections.
				for (int i = 0; i < 100 && !Connects(port); i++)
					System.Threading.Thread.Sleep(100);
				String doc = Make("mail/service.pdf", 2000);
				RemBaseStruct sent = remote.EmailServcieDoc(doc, "one@example.test;two@example.test", "back@example.test", "127.0.0.1", "", "", port, "Service doc", "See attached");
				Assert.Equal(0, sent.Result);
				String message = BackEnd.ReadUntil(smtp, "END MESSAGE");
				Assert.Contains("Subject: Service doc", message);
				Assert.Contains("one@example.test", message);
				Assert.Contains("two@example.test", message);
				Assert.Contains("service.pdf", message);
				// A successful send removes the document from its folder.
				Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(doc)));
				Assert.Equal(-1, remote.EmailServcieDoc(Make("mail/again.pdf", 10), "", "back@example.test", "127.0.0.1", "", "", port, "s", "b").Result);
				String unsent = Make("mail/unsent.pdf", 10);
				// Nothing listens on a fresh free port, so the send fails; the next call checks
				// that this file's path can still be written.
				Assert.Equal(-1, remote.EmailServcieDoc(unsent, "one@example.test", "back@example.test", "127.0.0.1", "", "", BackEnd.FreePort(), "s", "b").Result);
				Assert.Equal(0, remote.SendFileByPieces(new byte[1], unsent, true).Result);
			}
			finally
			{
				smtp.Kill();
			}
		}

		private static bool Connects(int port)
		{
			try
			{
				new TcpClient("127.0.0.1", port).Close();
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		/// <summary>
		/// Backs up two files and the upload folder, given with "/$uplDir" appended and paired with
		/// "DB". Afterwards the two files are removed while the folder's contents stay, and
		/// UserMessage carries the archive path.
		/// </summary>
		private String Backup()
		{
			String one = Make("one.db", 5000), two = Make("two.db", 7000);
			Make("upload/sub/doc", 3000);
			RemBaseStruct backup = remote.CreateBackupFile(new[] { one, two, Path.Combine(dir, "upload") + "/$uplDir" }, new[] { "", "", "DB" }, "secret");
			Assert.Equal(0, backup.Result);
			Assert.False(File.Exists(one) || File.Exists(two));
			Assert.True(File.Exists(Path.Combine(dir, "upload", "sub", "doc")));
			String zip = Path.Combine(dir, "backup.zip");
			File.Move(backup.UserMessage, zip);
			return zip;
		}

		[Fact]
		public void CreateBackupFileZipsFilesAndUploadFolder()
		{
			String zip = Backup();
			Assert.True(new FileInfo(zip).Length > 0);
			// Progress reads 100 once the backup call has returned.
			Assert.Equal(100, remote.getArchiveProgress());
			using (ZipFile read = ZipFile.Read(zip))
				Assert.All(read.Where(e => !e.IsDirectory), e => Assert.Equal(EncryptionAlgorithm.WinZipAes256, e.Encryption));
		}

		[Fact]
		public void ExtractFileNeedsThePassword()
		{
			String zip = Backup();
			Assert.Equal(-1, remote.ExtractFile(zip, true, "wrong").Result);
			Assert.True(File.Exists(zip));
			// The right password restores both files, puts the upload folder's contents under
			// DB/Files and deletes the archive; the wrong password above left the archive in
			// place.
			Assert.Equal(0, remote.ExtractFile(zip, true, "secret").Result);
			Assert.Equal(5000, new FileInfo(Path.Combine(dir, "one.db")).Length);
			Assert.Equal(7000, new FileInfo(Path.Combine(dir, "two.db")).Length);
			Assert.Equal(3000, new FileInfo(Path.Combine(dir, "DB", "Files", "sub", "doc")).Length);
			Assert.False(File.Exists(zip));
		}

		[Fact]
		public void GetTempFolderIsFreshOnEachCall()
		{
			// The same path comes back on the next call, emptied of what was written into it.
			String folder = remote.GetTempFolder();
			File.WriteAllText(Path.Combine(folder, "left"), "x");
			Assert.Equal(folder, remote.GetTempFolder());
			Assert.Empty(Directory.GetFileSystemEntries(folder));
		}
	}
}
