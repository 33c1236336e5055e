using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using DaltavoCommonSettings;
using Xunit;

namespace EvvoFen.Tests
{
	public class EvvoFenTests : IClassFixture<BackEnd>, IDisposable
	{
		private EvvoFen remote;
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

		[Fact]
		public void SendMessageAndSynchroItemAnswer()
		{
			String answer = remote.SendMessage();
			Assert.StartsWith("Hello @", answer);
			Assert.True((DateTime.Now - DateTime.Parse(answer.Substring(7))).TotalMinutes < 1);
			Assert.Equal(42, remote.SynchroItem(42));
		}
	}
}
