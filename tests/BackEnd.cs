/*
 * Test fixture that runs the server on a free loopback port, waits for its listening line and then
 * gives tests a remoting proxy to it; Dispose kills the process. Its static helpers are also used
 * by tests to run other programs and read their output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace EvvoFen.Tests
{
	// Starts the built back end under Mono and reaches it as a front end does.
	public class BackEnd : IDisposable
	{
		public EvvoFen Remote;
		private Process server;

		public BackEnd()
		{
			int port = FreePort();
			server = Start("mono", String.Format("\"{0}\" {1}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvvoFen.exe"), port));
			ReadUntil(server, "listens");
			// Keeps reading the rest of the output in the background, so console trace output
			// cannot fill the redirected pipe and stall the server.
			server.StandardOutput.ReadToEndAsync();
			ChannelServices.RegisterChannel(new TcpChannel(), false);
			Remote = (EvvoFen)Activator.GetObject(typeof(EvvoFen), "tcp://localhost:" + port + "/EvvoFen");
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static Process Start(String program, String arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
			// Makes a Python child such as aiosmtpd write each line at once, so ReadUntil sees it
			// without waiting.
			info.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";
			return Process.Start(info);
		}

		// Reads a started program's output up to the first line that holds the given text.
		public static String ReadUntil(Process process, String last)
		{
			String read = "", line;
			while ((line = process.StandardOutput.ReadLine()) != null && !(read += line + "\n").Contains(last)) { }
			return read;
		}

		public void Dispose()
		{
			server.Kill();
		}
	}
}
