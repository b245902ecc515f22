namespace BrilaLix.Common
{
	public static class Strings
	{
		public const string ProductDisplayName = "BrilaLix";

		/// <summary>
		/// The name of the lock that an instance's frontend holds while it runs.
		/// </summary>
		public static string GetPlayerLockName(string vmName, string suffix)
		{
			return "Global\\BrilaLix_Player_Lock_" + vmName + "_" + suffix;
		}
	}
}
