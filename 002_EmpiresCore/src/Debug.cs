/*
 * Writes log messages to the console and to a log file named after the process, filtered by
 * category flags. StartLogging sets the enabled categories and opens the file in a Logs folder
 * under Game.Parameters["LogFileLocation"]. Log, and the shortcuts that call it, write only while
 * a writer is open. StopLogging closes the writer, and one lock guards it.
 */
using System;
using System.IO;

namespace Empires.Core
{
	public static class Debug
	{
		[Flags]
		public enum Type
		{
			None = 0,
			Test = 1,
			Performance = 2,
			Network = 4,
			Debugging = 8,
			Info = 16,
			Error = 32,
			AI = 64,
			GUI = 128,
		}

		private static Type type = Type.None;
		private static readonly string nameFormatString;
		/// <summary>
		/// Stays null until StartLogging runs, so Log writes nothing before then or after
		/// StopLogging.
		/// </summary>
		private static StreamWriter sw = null;

		private static readonly object swLock = new object();

		static Debug()
		{
			int max = 0;
			string[] names = Enum.GetNames(typeof(Type));
			foreach (string name in names)
				max = Math.Max(name.Length, max);
			// Pads category names to the longest one, "Performance", giving "{0,-11}", so "AI" is
			// followed by nine spaces and the columns line up.
			nameFormatString = "{0,-" + max + "}";
		}

		public static void Test(string message, params object[] args) { Log(Type.Test, message, args); }
		public static void Debugging(string message, params object[] args) { Log(Type.Debugging, message, args); }
		public static void Info(string message, params object[] args) { Log(Type.Info, message, args); }
		public static void Error(string message, params object[] args) { Log(Type.Error, message, args); }
		public static void Network(string message, params object[] args) { Log(Type.Network, message, args); }
		public static void Performance(string message, params object[] args) { Log(Type.Performance, message, args); }
		public static void AI(string message, params object[] args) { Log(Type.AI, message, args); }
		public static void GUI(string message, params object[] args) { Log(Type.GUI, message, args); }

		public static void Log(Type type, string message, params object[] args)
		{
			// HasFlag needs every bit of the given type to be enabled, so a combined value like
			// Network | Error logs only if both are on.
			if (Debug.type.HasFlag(type))
			{
				lock (swLock)
				{
					if (sw != null)
					{
						// The message is always used as a format string, so literal braces must be
						// doubled even with no args.
						string data = string.Format(message, args);
						Console.WriteLine(data);
						sw.Write(DateTime.UtcNow);
						sw.Write(" [");
						sw.Write(string.Format(nameFormatString, type));
						sw.Write("] ");
						sw.WriteLine(data);
						sw.Flush();
					}
				}
			}
		}

		public static void StartLogging(Type type, bool overwrite)
		{
			Debug.type = type;
			lock (swLock)
			{
				if (sw != null)
				{
					sw.Dispose();
					sw = null;
				}

				int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
				string directory = Path.Combine((string)Game.Parameters["LogFileLocation"], "Logs");
				Directory.CreateDirectory(directory);
				string file = Path.Combine(directory, pid + ".empires.log");
				// The second argument is append, so overwrite=false adds to an existing file with
				// the same process id.
				StreamWriter writer = new StreamWriter(file, !overwrite);
				writer.AutoFlush = true;
				sw = writer;
			}
		}

		public static void StopLogging()
		{
			lock (swLock)
			{
				if (sw != null)
				{
					sw.Dispose();
					sw = null;
				}
			}
		}
	}
}
