/*
 * Reads OEM switches as trimmed key=value lines from oem.cfg, which is read again on each lookup;
 * a missing file gives false.
 */
using System;
using System.IO;
using System.Linq;

namespace BrilaLix.Common
{
	/// <summary>
	/// OEM switches, read as key=value lines from oem.cfg in the data folder.
	/// </summary>
	public sealed class Oem
	{
		public static Oem Instance { get; } = new Oem();

		private Oem()
		{
		}

		public bool IsResetSigninRegistryForFreshVM => GetBool("IsResetSigninRegistryForFreshVM");

		private static bool GetBool(string key)
		{
			string cfg = Path.Combine(RegistryStrings.DataDir, "oem.cfg");
			if (!File.Exists(cfg))
			{
				return false;
			}
			// The split stops at the first '=', and the last matching line wins.
			string value = File.ReadAllLines(cfg)
				.Select(line => line.Split(new[] { '=' }, 2))
				.Where(pair => pair.Length == 2 && pair[0].Trim() == key)
				.Select(pair => pair[1].Trim())
				.LastOrDefault();
			// Only "1" or "true" in any case counts as set.
			return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
		}
	}
}
