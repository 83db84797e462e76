// Stand-in for Microsoft SQL Server (see TdsServer.cs), started as:
//   dotnet run --project stubs/SqlServerStandIn -- PORT SEED.sql
using System;
using System.IO;
using System.Threading;

namespace SqlServerStandIn
{
	public static class Program
	{
		public static void Main(string[] Args)
		{
			using (TdsServer server = new TdsServer(int.Parse(Args[0]), File.ReadAllText(Args[1])))
			{
				Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
