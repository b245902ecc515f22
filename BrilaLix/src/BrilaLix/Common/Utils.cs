using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.Devices;

namespace BrilaLix.Common
{
	public static class Utils
	{
		/// <summary>
		/// Extracts archive into destFolder with the 7-Zip command line; returns its exit code.
		/// </summary>
		public static int Extract7Zip(string archive, string destFolder)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo("7z", string.Format(CultureInfo.InvariantCulture, "x -y \"-o{0}\" \"{1}\"", destFolder, archive))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using (Process proc = Process.Start(startInfo))
			{
				string output = proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd();
				proc.WaitForExit();
				Logger.Info(output);
				return proc.ExitCode;
			}
		}

		/// <summary>
		/// The Android VM's memory in MB. The machine's default is a quarter of its physical memory,
		/// in whole GB, from 1024 to 4096. With machineDefault false, the default guest's Memory
		/// value is taken instead when it is set.
		/// </summary>
		public static int GetAndroidVMMemory(bool machineDefault)
		{
			object configured = machineDefault ? null : RegistryManager.GetValue(RegistryManager.Instance.DefaultGuest.AndroidKeyPath, "Memory", null);
			if (configured is int)
			{
				return (int)configured;
			}
			ulong quarterMb = new ComputerInfo().TotalPhysicalMemory / (4 * 1024 * 1024);
			return (int)Math.Min(4096, Math.Max(1024, quarterMb / 1024 * 1024));
		}

		/// <summary>
		/// Ends the frontend, HD-Player, started for vmName. Its arguments are read from /proc,
		/// where this runtime keeps a process's command line.
		/// </summary>
		public static void StopFrontend(string vmName, bool waitForExit)
		{
			foreach (Process proc in Process.GetProcesses())
			{
				string cmdline = Path.Combine("/proc", proc.Id.ToString(CultureInfo.InvariantCulture), "cmdline");
				string[] args = File.Exists(cmdline) ? File.ReadAllText(cmdline).Split('\0') : new string[0];
				if (args.Any(arg => Path.GetFileNameWithoutExtension(arg) == "HD-Player") && args.Contains(vmName))
				{
					Logger.Info("Stopping frontend {0} of {1}", proc.Id, vmName);
					proc.Kill();
					if (waitForExit)
					{
						proc.WaitForExit();
					}
				}
			}
		}
	}
}
