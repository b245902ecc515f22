namespace BrilaLix.Common
{
	/// <summary>
	/// The product's folders: the DataDir and InstallDir values under RegistryManager's key when
	/// set, else the folders that Configs works out from the program's own folder.
	/// </summary>
	public static class RegistryStrings
	{
		public static string DataDir => RegistryManager.Instance.DataDir;

		public static string InstallDir =>
			RegistryManager.GetString(RegistryManager.Instance.BaseKeyPath, "InstallDir") ?? Configs.getProgramDir();
	}
}
