/*
 * Maps the product's settings to values under HKLM by joining "HKEY_LOCAL_MACHINE\" with a key
 * path and passing the result to Registry.GetValue and Registry.SetValue. Guest settings sit under
 * BaseKeyPath\Guests\<vmName>, and each guest lookup builds a new InstanceRegistry that holds only
 * that path.
 */
using Microsoft.Win32;

namespace BrilaLix.Common
{
	/// <summary>
	/// The product's settings under HKLM\BaseKeyPath. Every value is read from the registry when
	/// asked, never cached.
	/// </summary>
	public sealed class RegistryManager
	{
		public static RegistryManager Instance { get; } = new RegistryManager();

		private RegistryManager()
		{
		}

		public string BaseKeyPath => @"Software\BrilaLix";

		/// <summary>
		/// The DataDir value when set, else the data folder beside the program.
		/// </summary>
		public string DataDir => GetString(BaseKeyPath, "DataDir") ?? Configs.getProgamDataDir();

		public string[] VmList
		{
			// A missing value gives an empty array, so callers can loop without a null check.
			get => (string[])GetValue(BaseKeyPath, "VmList", null) ?? new string[0];
			set => SetValue(BaseKeyPath, "VmList", value, RegistryValueKind.MultiString);
		}

		public GuestList Guest { get; } = new GuestList();

		public InstanceRegistry DefaultGuest => Guest[Configs.getVmName()];

		public int CommonFPS => (int)GetValue(BaseKeyPath, "CommonFPS", 60);

		public string DeviceProfileFromCloud => GetString(BaseKeyPath, "DeviceProfileFromCloud");

		public void DeleteAndroidSubKey(string vmName)
		{
			// With false as the second argument, a guest that has no key is skipped without an
			// exception.
			Registry.LocalMachine.DeleteSubKeyTree(Guest[vmName].AndroidKeyPath, false);
		}

		internal static object GetValue(string keyPath, string name, object defaultValue)
		{
			// Registry.GetValue returns null when the key itself is missing, so ?? applies the
			// default then as well. For example, keyPath Software\BrilaLix reads
			// HKEY_LOCAL_MACHINE\Software\BrilaLix.
			return Registry.GetValue(Registry.LocalMachine.Name + "\\" + keyPath, name, defaultValue) ?? defaultValue;
		}

		/// <summary>
		/// The string value, or null when it is missing or empty.
		/// </summary>
		internal static string GetString(string keyPath, string name)
		{
			string value = GetValue(keyPath, name, null) as string;
			return string.IsNullOrEmpty(value) ? null : value;
		}

		internal static void SetValue(string keyPath, string name, object value, RegistryValueKind kind)
		{
			// Registry.SetValue creates the key when it is missing.
			Registry.SetValue(Registry.LocalMachine.Name + "\\" + keyPath, name, value, kind);
		}

		public class GuestList
		{
			/// <summary>
			/// Nothing is cached here: every lookup builds a new object.
			/// </summary>
			public InstanceRegistry this[string vmName] => new InstanceRegistry(vmName);
		}

		/// <summary>
		/// One guest's key, BaseKeyPath\Guests\&lt;vmName&gt;.
		/// </summary>
		public class InstanceRegistry
		{
			internal InstanceRegistry(string vmName)
			{
				AndroidKeyPath = Instance.BaseKeyPath + @"\Guests\" + vmName;
			}

			public string AndroidKeyPath { get; }

			public string[] NetworkInboundRules => (string[])GetValue(AndroidKeyPath + @"\Network\0", "InboundRules", null);

			public int BstAndroidPort
			{
				// Reads 0 when the Config key or the value is missing.
				get => (int)GetValue(AndroidKeyPath + @"\Config", "bstandroidport", 0);
				set => SetValue(AndroidKeyPath + @"\Config", "bstandroidport", value, RegistryValueKind.DWord);
			}

			public int BstAdbPort
			{
				get => (int)GetValue(AndroidKeyPath + @"\Config", "BstAdbPort", 0);
				set => SetValue(AndroidKeyPath + @"\Config", "BstAdbPort", value, RegistryValueKind.DWord);
			}
		}
	}
}
