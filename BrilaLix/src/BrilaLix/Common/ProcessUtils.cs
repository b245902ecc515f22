using System.Threading;

namespace BrilaLix.Common
{
	public static class ProcessUtils
	{
		public const string S_InstallImageLock = "Global\\BrilaLix_InstallImage_Lock";

		/// <summary>
		/// Takes the named lock into mutex; returns true, taking nothing, when it was already held.
		/// </summary>
		public static bool CheckAlreadyRunningAndTakeLock(string name, ref Mutex mutex)
		{
			mutex = new Mutex(true, name, out bool createdNew);
			if (!createdNew)
			{
				mutex.Close();
				mutex = null;
				return true;
			}
			return false;
		}

		public static bool IsAlreadyRunning(string name)
		{
			using (new Mutex(false, name, out bool createdNew))
			{
				return !createdNew;
			}
		}
	}
}
