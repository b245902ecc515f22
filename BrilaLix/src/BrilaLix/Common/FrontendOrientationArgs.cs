/*
 * Defines event payloads carrying an orientation flag, optionally with a package name, or a single
 * string, plus a three-value enum.
 */
using System;

namespace BrilaLix.Common
{
	public class FrontendOrientationArgs : EventArgs
	{
		public bool IsPotrait { get; set; }

		/// <summary>
		/// The empty default is overwritten by the constructor, so passing null leaves this null.
		/// </summary>
		public string PackageName { get; set; } = string.Empty;

		public FrontendOrientationArgs(bool isPotrait, string packageName)
		{
			IsPotrait = isPotrait;
			PackageName = packageName;
		}
	}
	public class ChangeOrientationArgs : EventArgs
	{
		public bool IsPotrait { get; set; }

		public ChangeOrientationArgs(bool isPotrait)
		{
			IsPotrait = isPotrait;
		}
	}
	public class StringArgs : EventArgs
	{
		public string Str { get; set; } = string.Empty;

		public StringArgs(string str)
		{
			Str = str;
		}
	}
	public enum HD_VIRT_TYPE
	{
		/// <summary>
		/// As the first member this is 0, the default value.
		/// </summary>
		HD_VIRT_TYPE_LEGACY,
		HD_VIRT_TYPE_VMX,
		HD_VIRT_TYPE_SVM
	}
}
