using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace BrilaLix.Common
{
	/// <summary>
	/// Writes timestamped lines to the process's log, &lt;DataDir&gt;\Logs\&lt;program&gt;.log, once
	/// InitUserLog has run, and to standard error before that.
	/// </summary>
	public static class Logger
	{
		public static bool s_EnableMethodEntryExitLogging = false;

		private static TextWriter sWriter;

		public static void InitUserLog()
		{
			string logDir = Path.Combine(RegistryStrings.DataDir, "Logs");
			Directory.CreateDirectory(logDir);
			string logFile = Path.Combine(logDir, Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName) + ".log");
			FileStream stream = new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
			sWriter = TextWriter.Synchronized(new StreamWriter(stream) { AutoFlush = true });
		}

		/// <summary>
		/// The log's writer, for Console.SetOut; null before InitUserLog.
		/// </summary>
		public static TextWriter GetWriter()
		{
			return sWriter;
		}

		public static void Info(string fmt, params object[] args)
		{
			Write("INFO", fmt, args);
		}

		public static void Warning(string fmt, params object[] args)
		{
			Write("WARNING", fmt, args);
		}

		public static void Error(string fmt, params object[] args)
		{
			Write("ERROR", fmt, args);
		}

		public static void MethodEntry(string methodName)
		{
			Write("ENTRY", methodName, null);
		}

		public static void MethodExit(string methodName)
		{
			Write("EXIT", methodName, null);
		}

		private static void Write(string level, string fmt, object[] args)
		{
			// Messages often hold JSON or exception text, so they are formatted only when given
			// arguments.
			string msg = (args == null || args.Length == 0) ? fmt : string.Format(CultureInfo.InvariantCulture, fmt, args);
			(sWriter ?? Console.Error).WriteLine("{0} {1} {2} {3}",
				DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
				Process.GetCurrentProcess().Id, level, msg);
		}
	}
}
