/*
 * Appends level-tagged lines, stamped with a millisecond time of day, to a log file under the
 * documents folder; one lock guards both the file and ErrorOnce's set of reported keys.
 */
using System;
using System.Collections.Generic;
using System.IO;

#nullable enable

namespace SpatialHud;

/// <summary>Appends every line to one file under the documents folder.</summary>
internal static class Log
{
	public static readonly string UserDir;

	public static readonly string FilePath;

	static Log()
	{
		UserDir = KSA.Constants.DocumentsFolderPath;
		FilePath = Path.Combine(UserDir, "logs", "SpatialHud.log");
	}

	private static readonly object Gate = new object();

	private static readonly HashSet<string> Once = [];

	public static void Info(string m)
	{
		Write("info", m);
	}

	public static void Error(string m)
	{
		Write("ERROR", m);
	}

	/// <summary>A caller that runs every frame reports its failure once, then would drown in it.</summary>
	public static void ErrorOnce(string key, Exception e)
	{
		lock (Gate)
		{
			// HashSet.Add returns false for a key already seen, so each key is logged only once.
			if (!Once.Add(key))
			{
				return;
			}
		}
		Write("ERROR", $"{key}: {e}");
	}

	private static void Write(string level, string m)
	{
		try
		{
			lock (Gate)
			{
				// Creating the folder on each write does nothing when it already exists, and the
				// catch below keeps logging from ever throwing.
				Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
				File.AppendAllText(FilePath, $"{DateTime.Now:HH:mm:ss.fff} {level} {m}{Environment.NewLine}");
			}
		}
		catch
		{
			/* Nowhere to put it - never the loader's fault. */
		}
	}
}
