using System;
using System.Diagnostics;

namespace Sydadex.Shared.Logs
{
	public static class Log
	{
		public enum LevelType
		{
			Info,
			Debug
		}

		public enum LoggerType
		{
			Default,
			None
		}

		/// <summary>Writes one line to System.Diagnostics.Trace: level, logger, message, and the exception and data when given.</summary>
		public static void WriteLog(LevelType Level, LoggerType Logger, string Message, Exception Ex = null, object Data = null)
		{
			string strLine = $"{Level} {Logger} {Message}";
			if (Ex != null)
				strLine += " " + Ex;
			if (Data != null)
				strLine += " " + Data;

			Trace.WriteLine(strLine);
		}
	}
}
