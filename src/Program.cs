/*
 * Hosts EvvoFen as a .NET Remoting service over TCP, with a new instance for each call, on the
 * port from the first argument or 8085, then sleeps forever so the process keeps serving.
 */
using System;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

namespace EvvoFen
{
	public class Program
	{
		public static void Main(String[] args)
		{
			int port = args.Length > 0 ? Int32.Parse(args[0]) : 8085;
			Trace.Listeners.Add(new ConsoleTraceListener());
			ChannelServices.RegisterChannel(new TcpChannel(port), false);
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(EvvoFen), "EvvoFen", WellKnownObjectMode.SingleCall);
			Console.WriteLine("EvvoFen listens on port {0}", port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
