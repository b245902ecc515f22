/*
 * Clones and deletes Hyper-V based Android VM instances and compacts their differencing-disk
 * chains. CloneVM drives a clone: Clone makes the target folder, copies the JSON configs, builds
 * differencing disks and patches Android.json; CopyAppsJson then copies per-VM app files;
 * CopyVMRegistry copies the source registry tree and shifts every port by ten times the index
 * taken from the VM name; the name is added to VmList last. Disk work goes through three native
 * calls plus the "Data" attachment in Android.json, which GetAttachedDataDisk reads and
 * AttachDataDisk rewrites. DeleteMachine undoes a clone, and MergeVirtualDisksForCompaction folds
 * a disk chain back toward its base.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Globalization;

namespace BrilaLix.Common
{
	/// <summary>
	/// All state lives in the registry, in files under RegistryStrings.DataDir and in VirtDiskTree;
	/// the class holds no fields of its own.
	/// </summary>
	public static class HyperVManager
	{
		/// <summary>
		/// Native helpers return 0 on success and a non-zero error code otherwise; every caller
		/// here checks for that.
		/// </summary>
		[DllImport("HD-HyperV.dll", CharSet = CharSet.Unicode)]
		private extern static int HyperVCreateDifferencingDisk(string parent, string child);

		[DllImport("HD-HyperV.dll", CharSet = CharSet.Unicode)]
		private extern static int HyperVGetParent(string virtDiskPath, StringBuilder parent);

		[DllImport("HD-HyperV.dll", CharSet = CharSet.Unicode)]
		private extern static int HyperVMergeVirtualDisks(string leafPath, int targetDepth);

		/// <summary>
		/// Guest-side ports; a rule whose guest port matches one of these also updates the matching
		/// DefaultGuest port, and CopyVMRegistry uses them as defaults before adding the index
		/// offset.
		/// </summary>
		private const int BstAndroidPort = 9999;
		private const int BstAdbPort = 5555;

		/// <summary>
		/// Checks only TCP listeners, so a port that is merely in an outgoing connection, or used
		/// by UDP, counts as free.
		/// </summary>
		private static bool IsPortInUse(int port)
		{
			bool inUse = false;

			//Get information on all active TCP Connections currently on this machine
			IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
			IPEndPoint[] ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();

			foreach (var item in ipEndPoints)
			{
				if (item.Port == port)
				{
					Logger.Info("port {0} is in use", port);
					inUse = true;
					break;
				}
			}

			return inUse;
		}

		/// <summary>
		/// Each inbound rule has the form "protocol:guestPort:hostPort". For example
		/// "tcp:5555:5555" with host 5555 busy and 5556 free becomes a NAT policy with InternalPort
		/// 5555 and ExternalPort 5556, and DefaultGuest.BstAdbPort is set to 5556. Returns null
		/// when the rules cannot be read; a non-numeric port makes Int32.Parse throw out of this
		/// method.
		/// </summary>
		public static string AddNetworkRedirectsToEndpointSettings(string settings, bool removeOldPolicies = false)
		{
			string[] networkInboundRules = RegistryManager.Instance.DefaultGuest.NetworkInboundRules;

			if (networkInboundRules == null)
			{
				Logger.Error("Cannot get network inbound rules");
				return null;
			}

			Logger.Info("Applying network rules:");

			JObject SettingsJson = (JObject)JsonConvert.DeserializeObject(settings);
			// When old policies are kept, this is the live array inside SettingsJson, so adding to
			// it edits the document in place and no reassignment is needed.
			JArray ExistingPolicies = (JArray)SettingsJson["Policies"];
			if (removeOldPolicies)
			{
				ExistingPolicies = new JArray();
			}
			foreach (string r in networkInboundRules)
			{
				string[] rule = r.Split(':');

				if (rule.Length != 3)
				{
					Logger.Info("Cannot parse rule: " + r);
					continue;
				}

				Int32 guestPort = Int32.Parse(rule[1], NumberFormatInfo.InvariantInfo);
				Int32 requestedPort = Int32.Parse(rule[2], NumberFormatInfo.InvariantInfo);
				Int32 port;

				// Tries at most ten host ports starting at the requested one. If all ten are busy
				// the loop exits with requestedPort + 10, which is used without being checked.
				for (port = requestedPort; port < requestedPort + 10; ++port)
				{
					if (!IsPortInUse(port))
					{
						break;
					}
				}

				Logger.Info("the port number tried is " + port);

				// A fixed en-US culture keeps the upper-casing the same on every machine locale,
				// for example where "i" would otherwise not map to "I".
				string protocolUpperCase = rule[0].ToUpper(new CultureInfo("en-US", false));
				JObject newRedirectObject = new JObject
				{
				    new JProperty("Type", "NAT"),
				    new JProperty("Protocol", protocolUpperCase),
                    new JProperty("InternalPort", guestPort),
                    new JProperty("ExternalPort", port)
                };
				ExistingPolicies.Add(newRedirectObject);

				if (guestPort == BstAndroidPort)
				{
					RegistryManager.Instance.DefaultGuest.BstAndroidPort = port;
				}

				if (guestPort == BstAdbPort)
				{
					RegistryManager.Instance.DefaultGuest.BstAdbPort = port;
				}
			}
			// Only a new array has to be stored back; without this step a replaced list would be
			// lost.
			if (removeOldPolicies)
			{
				SettingsJson["Policies"] = ExistingPolicies;
			}

			return JsonConvert.SerializeObject(SettingsJson, Formatting.Indented);
		}

		/// <summary>
		/// Overwrites any existing files for the new VM. Missing source files are skipped.
		/// </summary>
		private static void CopyAppsJson(string vmName, string cloneFromVm)
		{
			//Copy Apps Json
			string appendStr = string.Format(CultureInfo.InvariantCulture, "UserData\\Gadget\\apps_{0}.json", cloneFromVm);
			string srcAppsJson = Path.Combine(RegistryStrings.DataDir, appendStr);
			string dstAppsJson = Path.Combine(RegistryStrings.DataDir, "UserData\\Gadget\\apps_" + vmName + ".json");

			if (File.Exists(srcAppsJson))
			{
				File.Copy(srcAppsJson, dstAppsJson, true);
			}

			string appendReqStr = string.Format(CultureInfo.InvariantCulture, "UserData\\Gadget\\requirements_{0}.json", cloneFromVm);
			//Copy Requirements Json
			string srcReqJson = Path.Combine(RegistryStrings.DataDir, appendReqStr);
			string dstReqJson = Path.Combine(RegistryStrings.DataDir, "UserData\\Gadget\\requirements_" + vmName + ".json");

			if (File.Exists(srcReqJson))
			{
				File.Copy(srcReqJson, dstReqJson, true);
			}
		}

		/// <summary>
		/// Copies values with their original value kinds, then recurses into each subkey
		/// depth-first. Values already in the destination are overwritten; extra destination values
		/// are left as they are.
		/// </summary>
		private static void RecursiveRegistryCopy(RegistryKey srcKey, RegistryKey desKey, string vmType)
		{
			// Copy values first
			foreach (string valueName in srcKey.GetValueNames())
			{
				var value = srcKey.GetValue(valueName);
				Logger.Info(string.Format(CultureInfo.InvariantCulture, "Copying key: {0}, value: {1}", valueName, value));

				desKey.SetValue(valueName, value, srcKey.GetValueKind(valueName));
			}

			foreach (string subKeyName in srcKey.GetSubKeyNames())
			{
				Logger.Info("Opening SubKey {0}", subKeyName);

				using (RegistryKey subSrcKey = srcKey.OpenSubKey(subKeyName))
				{
					RegistryKey subDestKey = desKey.CreateSubKey(subKeyName);
					RecursiveRegistryCopy(subSrcKey, subDestKey, vmType);
					subDestKey.Close();
					subSrcKey.Close();
				}
			}
		}

		/// <summary>
		/// Returns the "IPAddress" entry of the VM's Android.Endpoint.json, or null if the file
		/// cannot be read or the entry is absent.
		/// </summary>
		private static string GetEndpointIpAddress(string vmName)
		{
			string endpointJsonFile = Path.Combine(Path.Combine(RegistryStrings.DataDir, vmName), "Android.Endpoint.json");
			string jsonData;

			try
			{
				using (StreamReader file = new StreamReader(endpointJsonFile))
				{
					jsonData = file.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				Logger.Error("Cannot read '" + endpointJsonFile + "': " + e);
				return null;
			}

			JObject json = (JObject)JsonConvert.DeserializeObject(jsonData);
			return (string)json["IPAddress"];
		}

		/// <summary>
		/// Returns false on any exception, including a missing subkey: OpenSubKey then returns null
		/// and the next call throws into the outer catch.
		/// </summary>
		private static bool CopyVMRegistry(string vmName, string vmType, string cloneFromVm, string engineSettings)
		{
			try
			{

				// The index is the second '_'-separated part of the name; "vm_3" gives 3, so every
				// port below is shifted by 30. A name without '_' throws and fails the copy.
				int reqVmIdx = Convert.ToInt32(vmName.Split('_')[1], CultureInfo.InvariantCulture);

				// Requirements for fork: 	BstAndroidPort
				//				BstAdbPort	
				//				GlPort
				// 				HostSensorPort
				// Requirements for normal vm and newly created fts/cc clone : 	DisplayName
				// Ports will be fixed after file is copied

				// Copy android registry
				RegistryKey androidReg =
					Registry.LocalMachine.OpenSubKey(RegistryManager.Instance.Guest[cloneFromVm].AndroidKeyPath, false);
				RegistryKey dstVMReg = Registry.LocalMachine.CreateSubKey(RegistryManager.Instance.BaseKeyPath + "\\Guests\\" + vmName);

				int memory = Utils.GetAndroidVMMemory(false);
				int cpu = 0;
				string abi = string.Empty;
				string dpi = string.Empty;
				int guestWidth = 1280;
				int guestHeight = 720;

				// Malformed engine settings are logged and ignored, so the defaults above are
				// used; this differs from FixupConfigs, where a parse failure aborts the clone.
				if (!string.IsNullOrEmpty(engineSettings))
				{
					try
					{
						JObject settings = JObject.Parse(engineSettings);
						Logger.Info("settings received are : " + settings.ToString(Formatting.None));

						if (settings.ContainsKey("ram"))
						{
							memory = int.Parse(settings["ram"].ToString(), CultureInfo.InvariantCulture);
						}
						if (settings.ContainsKey("cpu"))
						{
							cpu = int.Parse(settings["cpu"].ToString(), CultureInfo.InvariantCulture);
						}
						if (settings.ContainsKey("abi"))
						{
							abi = settings["abi"].ToString();
						}
						if (settings.ContainsKey("dpi"))
						{
							dpi = settings["dpi"].ToString();
						}
						if (settings.ContainsKey("resolutionwidth"))
						{
							guestWidth = int.Parse(settings["resolutionwidth"].ToString(), CultureInfo.InvariantCulture);
						}
						if (settings.ContainsKey("resolutionheight"))
						{
							guestHeight = int.Parse(settings["resolutionheight"].ToString(), CultureInfo.InvariantCulture);
						}
					}
					catch (Exception e)
					{
						Logger.Error("Failed to parse engine settings. Ex : " + e.ToString());
					}
				}

				// Applies the source tree first so that every override below lands on top of the
				// copied values.
				RecursiveRegistryCopy(androidReg, dstVMReg, vmType);
				androidReg.Close();

				dstVMReg.SetValue("Memory", memory);

				// For fresh instances, exactly 1024 MB maps to the Low performance preset and any
				// other amount to Custom.
				if (vmType == "fresh")
				{
					if (memory == 1024)
					{
						dstVMReg.SetValue("PerformanceSettings", PerformanceSetting.Low);
					}
					else
					{
						dstVMReg.SetValue("PerformanceSettings", PerformanceSetting.Custom);
					}
					dstVMReg.DeleteValue("ASTCOption", false);
					dstVMReg.DeleteValue("IsHardwareAstcSupported", false);
				}
				Logger.Info("Copying Done");

				// Fix up BlockDevice\* keys' paths
				RegistryKey subKey = null;
				String path = null;

				// Rewrites the Path of BlockDevice 0 to 2 so that paths naming the source VM point
				// at the new VM's folder. An empty Path stays empty.
				for (int i = 0; i < 3; ++i)
				{
					Logger.Info("Open regex");
					subKey = dstVMReg.OpenSubKey("BlockDevice\\" + i.ToString(CultureInfo.InvariantCulture), true);

					path = (string)subKey.GetValue("Path", "");
					if (path.Contains(cloneFromVm))
					{
						path = path.Replace(cloneFromVm, vmName);
					}
					Logger.Info("updating BlockDevice\\{0} key Path: {1}", i, path);
					subKey.SetValue("Path", path);
					subKey.Close();
				}

				subKey = dstVMReg.OpenSubKey("FrameBuffer\\0", true);
				subKey.SetValue("GuestWidth", guestWidth);
				subKey.SetValue("GuestHeight", guestHeight);
				Logger.Info("Updating default Guest width x height to {0}x{1}", guestWidth, guestHeight);
				subKey.Close();

				// Fix up config keys

				subKey = dstVMReg.OpenSubKey("Config", true);
				Logger.Info("Updating Config key FrontendServerPort: {0}", (int)subKey.GetValue("FrontendServerPort", 2881));
				// Reads FrontendServerPort and writes it back, which makes the 2881 default
				// explicit when the value was not copied.
				subKey.SetValue("FrontendServerPort", (int)subKey.GetValue("FrontendServerPort", 2881));

				Logger.Info("updating Config key bstandroidport: {0}", (int)subKey.GetValue("bstandroidport", BstAndroidPort) + (reqVmIdx * 10));
				// With the default 9999 and index 3 this stores 10029; a copied value is shifted
				// the same way, so each clone gets its own band of ten ports.
				subKey.SetValue("bstandroidport", (int)subKey.GetValue("bstandroidport", BstAndroidPort) + (reqVmIdx * 10));

				Logger.Info("Updating Config key bstadbport : {0}", (int)subKey.GetValue("BstAdbPort", BstAdbPort) + (reqVmIdx * 10));
				// Registry value names are not case-sensitive, so "BstAdbPort" here and
				// "bstandroidport" above are distinct values written consistently with their
				// reads.
				subKey.SetValue("BstAdbPort", (int)subKey.GetValue("BstAdbPort", BstAdbPort) + (reqVmIdx * 10));

				Logger.Info("updating Config key GlPort: {0}", (int)subKey.GetValue("GlPort", 0) + (reqVmIdx * 10));
				subKey.SetValue("GlPort", (int)subKey.GetValue("GlPort", 0) + (reqVmIdx * 10));

				Logger.Info("updating Config key HostSensorPort: {0}", (int)subKey.GetValue("HostSensorPort", 0) + (reqVmIdx * 10));
				subKey.SetValue("HostSensorPort", (int)subKey.GetValue("HostSensorPort", 0) + (reqVmIdx * 10));

				Logger.Info("updating Config key DisplayName: ");
				subKey.SetValue("DisplayName", string.Format("{0}_{1}", Strings.ProductDisplayName, reqVmIdx));

				// Fresh instances get their first-run flags and several per-game settings reset,
				// so they do not inherit the template's state.
				if (string.Equals(vmType, "fresh", StringComparison.InvariantCultureIgnoreCase))
				{
					Logger.Info("updating Config key ConfigSynced: {0}", 0);
					subKey.SetValue("ConfigSynced", 0);

					Logger.Info("Updating google signin details and popup visibility for fresh instance");
					if (Oem.Instance.IsResetSigninRegistryForFreshVM)
					{
						subKey.SetValue("IsOneTimeSetupDone", 0);
						subKey.SetValue("IsGoogleSigninDone", 0);
						subKey.SetValue("IsGoogleSigninPopupShown", 0);
					}

					Logger.Info("updating Config key FPS :{0}", (int)subKey.GetValue("CommonFPS", 60));
					subKey.SetValue("FPS", RegistryManager.Instance.CommonFPS);
					Logger.Info("updating Config key IsFreeFireInGameSettingsCustomized");
					subKey.SetValue("IsFreeFireInGameSettingsCustomized", 1);
					Logger.Info("Resetting PUBG Game Settings");
					subKey.SetValue("GamingResolutionPubg", "1");
					subKey.SetValue("DisplayQualityPubg", "-1");
					subKey.SetValue("PUBGLaunchedCount", 0);
					Logger.Info("Updating config key IsNativeGamepadEnabled: 0");
					subKey.SetValue("IsNativeGamepadEnabled", 0);
				}
				if (string.Equals(vmType, "clone", StringComparison.InvariantCultureIgnoreCase))
				{
					// A clone whose source never finished sign-in gets the sign-in popup shown
					// again; a signed-in clone keeps the copied flags.
					if ((int)subKey.GetValue("IsGoogleSigninDone", 0) == 0)
					{
						Logger.Info("Updating google signin popup visibility for clone instance");
						subKey.SetValue("IsGoogleSigninPopupShown", 0);
					}
				}

				Logger.Info("updating Config key FirstLaunchDateTime: {0}", "");
				subKey.SetValue("FirstLaunchDateTime", "");

				// Read after the fresh-instance update, so for fresh VMs this is the common FPS
				// and for clones it is the copied FPS. It is used later to rewrite the boot
				// parameters.
				int common_fps = (int)subKey.GetValue("FPS", RegistryManager.Instance.CommonFPS);

				subKey.Close();

				subKey = dstVMReg.OpenSubKey("Network\\0", true);
				var inBound = (string[])subKey.GetValue("InboundRules", null);

				// Shifts the host part of each "protocol:guest:host" rule by the index offset;
				// "tcp:5555:5555" at index 2 becomes "tcp:5555:5575". Rules with fewer than three
				// parts are left as they are.
				for (var i = 0; i < (inBound != null ? inBound.Length : 0); i++)
				{
					string[] rule = inBound[i].Split(':');

					if (rule.Length < 3)
					{
						continue;
					}

					var hostPort = int.Parse(rule[2], CultureInfo.InvariantCulture) + (reqVmIdx * 10);
					inBound[i] = string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", rule[0], rule[1], hostPort);
				}

				Logger.Info("updating network\\0 key inboundrules: {0}", inBound);
				subKey.SetValue("InboundRules", inBound);
				subKey.Close();

				subKey = dstVMReg.OpenSubKey("Network\\Redirect", true);

				// Update default values of "Network\\Redirect" keys
				subKey.SetValue("tcp/5555", (int)subKey.GetValue("tcp/5555", BstAdbPort) + (reqVmIdx * 10), RegistryValueKind.DWord);
				subKey.SetValue("tcp/6666", (int)subKey.GetValue("tcp/6666", 6666) + (reqVmIdx * 10), RegistryValueKind.DWord);
				subKey.SetValue("tcp/7777", (int)subKey.GetValue("tcp/7777", 7777) + (reqVmIdx * 10), RegistryValueKind.DWord);
				subKey.SetValue("tcp/9999", (int)subKey.GetValue("tcp/9999", BstAndroidPort) + (reqVmIdx * 10), RegistryValueKind.DWord);
				subKey.SetValue("udp/12000", (int)subKey.GetValue("udp/12000", 12000) + (reqVmIdx * 10), RegistryValueKind.DWord);
				subKey.Close();

				subKey = dstVMReg.OpenSubKey("Config", true);
				// A cpu of 0 means none was given, so any copied VCPUs value is removed rather
				// than kept from the source.
				if (cpu == 0)
				{
					subKey.DeleteValue("VCPUs", false);
				}
				else
				{
					subKey.SetValue("VCPUs",cpu, RegistryValueKind.DWord);
				}
				subKey.Close();

				// Update DPI & FPS
				string parameters = (string)dstVMReg.GetValue("BootParameters", "");
				// BootParameters is a space-separated list of key=value tokens; tokens without
				// exactly one '=' are dropped when the list is rebuilt. A repeated key makes
				// ToDictionary throw, which fails the whole registry copy.
				if (!parameters.IsNullOrWhiteSpace())
				{
					var pairs = parameters.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(part => part.Split('='))
					.Where(x => x.Length == 2);

					var settings = pairs.ToDictionary(pair => pair[0], pair => pair[1]);
					// fps is replaced only if it is already present, while DPI and abivalue are
					// added even when absent.
					if (settings.ContainsKey("fps"))
					{
						settings["fps"] = common_fps.ToString(CultureInfo.InvariantCulture);
					}
					if (!string.IsNullOrEmpty(dpi))
					{
						settings["DPI"] = dpi;
					}
					// The cloud device profile replaces pcode only for fresh instances and only if
					// pcode is already present.
					if (settings.ContainsKey("pcode") && (string.Equals(vmType, "fresh", StringComparison.InvariantCultureIgnoreCase)) 
						&& !string.IsNullOrEmpty(RegistryManager.Instance.DeviceProfileFromCloud))
					{
						settings["pcode"] = RegistryManager.Instance.DeviceProfileFromCloud;
					}
					if (!string.IsNullOrEmpty(abi))
					{
						settings["abivalue"] = abi;
					}

					List<string> configs = (from x in settings select x.Key + "=" + x.Value).ToList();
					string joinedParameters = string.Join(" ", configs.ToArray());

					dstVMReg.SetValue("BootParameters", joinedParameters);

					if (string.Equals(vmType, "fresh", StringComparison.InvariantCultureIgnoreCase))
					{
						Logger.Info("updating Sidebar Visibilty key");
						dstVMReg.SetValue("IsSidebarVisible", 1);
					}
				}

				dstVMReg.Close();

			}
			catch (Exception e)
			{
				Logger.Error("Error in Registry Copy: {0}", e.ToString());
				return false;
			}

			return true;
		}

		/// <summary>
		/// Appends without checking for an existing entry and writes the whole array back.
		/// </summary>
		public static void AddVmNameToVmList(string vmName)
		{
			List<string> existing = new List<string>(RegistryManager.Instance.VmList);
			existing.Add(vmName);
			RegistryManager.Instance.VmList = existing.ToArray();
		}

		/// <summary>
		/// File.Copy without overwrite throws if the target already exists, so this relies on Clone
		/// having just created an empty folder.
		/// </summary>
		private static void CopyConfigs(string srcDir, string destDir)
		{
			File.Copy(Path.Combine(srcDir, "Android.json"),
				Path.Combine(destDir, "Android.json"));
			File.Copy(Path.Combine(srcDir, "Android.Endpoint.json"),
				Path.Combine(destDir, "Android.Endpoint.json"));
			File.Copy(Path.Combine(srcDir, "Android.Network.json"),
				Path.Combine(destDir, "Android.Network.json"));
		}

		/// <summary>
		/// Returns 0 or the first non-zero native error code. A null attached disk name makes the
		/// Split below throw, which Clone catches.
		/// </summary>
		private static int CreateDifferencingDisks(string srcDir, string destDir, string targetVmName, string vmType)
		{
			string parent, child;
			int targetVmIdx = 0;
			int exitCode = 0;

			string parentFileName = GetAttachedDataDisk(srcDir);
			string childFileName = null;

			parent = Path.Combine(srcDir, parentFileName);

			// If no differencing disk is attached yet, create Data_0.vhdx first
			if (parentFileName.Split('_').Length < 2)
			{
				child = Path.Combine(srcDir, "Data_0.vhdx");
				exitCode = HyperVCreateDifferencingDisk(parent, child);
				if (exitCode != 0)
				{
					Logger.Error("Couldn't create differencing disk parent: {0}, child {1}", parent, child);
					return exitCode;
				}
				AttachDataDisk(srcDir, "Data_0.vhdx");
				parentFileName = "Data_0.vhdx";
				parent = child;
			}

			// Fresh instances always branch from the untouched base disk, not from the current
			// leaf of the chain.
			if (string.Equals(vmType, "fresh", StringComparison.InvariantCultureIgnoreCase))
			{
				parent = Path.Combine(srcDir, "Data.vhdx");
			}

			targetVmIdx = Convert.ToInt32(targetVmName.Split('_')[1], CultureInfo.InvariantCulture);

			// Index 3 gives Data_3.vhdx in the target folder, attached there as the new VM's data
			// disk.
			childFileName = "Data_" + targetVmIdx.ToString() + ".vhdx";
			child = Path.Combine(destDir, "Data_" + targetVmIdx.ToString() + ".vhdx");
			exitCode = HyperVCreateDifferencingDisk(parent, child);
			if (exitCode != 0)
			{
				Logger.Error("Couldn't create differencing disk parent: {0}, child {1}", parent, child);
				return exitCode;
			}
			AttachDataDisk(destDir, childFileName);

			// for fresh type, no need to create another differencing disk for
			// the src dir
			if (string.Equals(vmType, "fresh", StringComparison.InvariantCultureIgnoreCase))
			{
				return exitCode;
			}

			// For a clone the shared parent must stop changing, so the source VM also moves onto a
			// new child. "Data_0.vhdx" leads to "Data_0_1.vhdx", and "Data_0_1.vhdx" leads to
			// "Data_0_2.vhdx".
			if (parentFileName.Split('_').Length == 2)
			{
				// Note due to static parent information, check if following case happens
				// we have two children disks with same name Data_1.vhdx

				childFileName = Path.GetFileNameWithoutExtension(parentFileName)
							+ "_1" + Path.GetExtension(parentFileName);
			}
			else
			{
				int parentIdx = int.Parse(parentFileName.Split('_')[2].Split('.')[0], CultureInfo.InvariantCulture) + 1;
				childFileName = parentFileName.Substring(0, parentFileName.LastIndexOf('_') + 1)
						+ parentIdx + Path.GetExtension(parentFileName);
			}
			child = Path.Combine(srcDir, childFileName);
			exitCode = HyperVCreateDifferencingDisk(parent, child);
			if (exitCode != 0)
			{
				Logger.Error("Couldn't create differencing disk parent: {0}, child {1}", parent, child);
				return exitCode;
			}
			AttachDataDisk(srcDir, childFileName);

			return exitCode;
		}

		/// <summary>
		/// Returns early without raising an error if either config cannot be read, so Clone still
		/// reports success. Endpoint JSON is read only to check that it is readable.
		/// </summary>
		private static void FixupConfigs(string destDir, string vmName, string engineSettings)
		{
			string androidJson = Path.Combine(destDir, "Android.json");
			string endpointJson = Path.Combine(destDir, "Android.Endpoint.json");

			string jsonData;
			try
			{
				using (StreamReader file = new StreamReader(androidJson))
				{
					jsonData = file.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				Logger.Error("Cannot read '" + androidJson + "': " + e);
				return;
			}

			try
			{
				using (StreamReader file = new StreamReader(endpointJson))
				{
					file.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				Logger.Error("Cannot read '" + endpointJson + "': " + e);
				return;
			}

			JObject json = (JObject)JsonConvert.DeserializeObject(jsonData);

			// Owner:
			json["Owner"] = vmName + "_bgp64_hyperv";

			int memory = 4096;
			int cpu = 2;
			// engineSettings must be valid JSON here; a null or malformed value throws into
			// Clone's catch and the clone fails. Defaults of 4096 MB and 2 CPUs apply when keys
			// are missing.
			JObject settings = JObject.Parse(engineSettings);

			if (settings.ContainsKey("ram"))
			{
				memory = int.Parse(settings["ram"].ToString(), CultureInfo.InvariantCulture);
			}
			if (settings.ContainsKey("cpu"))
			{
				cpu = int.Parse(settings["cpu"].ToString(), CultureInfo.InvariantCulture);
			}

			//VirtualMachine:
			//		ComputeTopology:
			// 			Memory:
			//				SizeInMB
			//		Processor
			//			Count
			json["VirtualMachine"]["ComputeTopology"]["Memory"]["SizeInMB"] = memory;
			json["VirtualMachine"]["ComputeTopology"]["Processor"]["Count"] = cpu;

			int vmIdx = Convert.ToInt32(vmName.Split('_')[1], CultureInfo.InvariantCulture);

			// VirtualMachine:
			//		Devices
			// 			NetworkAdapters
			//				default
			//					EndpointId
			try
			{
				// A fresh GUID keeps the new VM's network adapter from sharing the source's
				// endpoint id.
				json["VirtualMachine"]["Devices"]["NetworkAdapters"]["default"]["EndpointId"] = Guid.NewGuid().ToString();
				string output = JsonConvert.SerializeObject(json, Formatting.Indented);
				File.WriteAllText(androidJson, output);
			}
			catch (Exception e)
			{ 
				Logger.Error("Cannot add Data_x.vhdx in json:" + e);
				return;
			} 
		}

		/// <summary>
		/// Records a parent-to-child link for every Data_*.vhdx in every listed VM, using names
		/// without extensions. Disks whose parent cannot be read are skipped.
		/// </summary>
		private static void CreateVirtDiskTree()
		{
			List<string> vmList = new List<string>(RegistryManager.Instance.VmList);
			foreach (string vmName in vmList)
			{
				string androidDir = Path.Combine(RegistryStrings.DataDir, vmName);
				string[] attDataDisks = Directory.GetFiles(androidDir, "Data_*.vhdx");
				foreach (string attachedDisk in attDataDisks)
				{
					// 1000-character buffer filled by the native call.
					var parent = new StringBuilder(1000);
					if (HyperVGetParent(attachedDisk, parent) != 0)
					{
						Logger.Error("Failed getting parent for {0}", attachedDisk);
						continue;
					}

					var child = Path.GetFileNameWithoutExtension(attachedDisk);
					VirtDiskTree.AddRelationship(Path.GetFileNameWithoutExtension(parent.ToString()), child);
				}
			}
		}

		/// <summary>
		/// Names come without extensions, as stored in the tree, so ".vhdx" is appended here.
		/// </summary>
		private static void RemoveVirtualDisks(string dir, List<string> disksToBeRemoved)
		{
			foreach (var diskName in disksToBeRemoved)
			{
				File.Delete(Path.Combine(dir, diskName) + ".vhdx");
			}
		}

		/// <summary>
		/// baseMediumName is set even when no merge happens. A depth of 1 means the attached disk
		/// is already the target.
		/// </summary>
		public static bool MergeVirtualDisksForCompaction(string vmName, ref string baseMediumName)
		{
			CreateVirtDiskTree();
			string androidDir = Path.Combine(RegistryStrings.DataDir, vmName);
			string attDataDisk = GetAttachedDataDisk(androidDir);
			attDataDisk = Path.GetFileNameWithoutExtension(attDataDisk);
			Logger.Info("Calling merge for disk {0} ", attDataDisk);

			int targetDepth = 1;
			string targetDiskName = null;
			List<string> disksToBeRemoved = VirtDiskTree.GetMergeTargetWithDepth(attDataDisk, ref targetDepth, ref targetDiskName);
			baseMediumName = targetDiskName + ".vhdx";
			if (targetDepth == 1)
			{
				Logger.Info("No merging needed, returning!");
				return true;
			}

			Logger.Info("Target medium to merge {0} with depth {1}", baseMediumName, targetDepth);
			if (HyperVMergeVirtualDisks(Path.Combine(androidDir, attDataDisk) + ".vhdx", targetDepth) != 0)
			{
				Logger.Error("HyperVMergeVirtualDisks failed!");
				return false;
			}

			// The merged target is attached before the folded disks are deleted, so Android.json
			// never points at a deleted file.
			AttachDataDisk(androidDir, baseMediumName);
			RemoveVirtualDisks(androidDir, disksToBeRemoved);
			Logger.Info("Attached data disk {0} done!",baseMediumName);
			return true;
		}

		/// <summary>
		/// Returns the file name only, not the full path, of the first Boot Disk Controller
		/// attachment whose name contains "Data". Returns null if Android.json is unreadable or has
		/// no such attachment.
		/// </summary>
		public static string GetAttachedDataDisk(string androidDir)
		{
			string androidJson = Path.Combine(androidDir, "Android.json");

			string jsonData;
			try
			{
				using (StreamReader file = new StreamReader(androidJson))
				{
					jsonData = file.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				Logger.Error("Cannot read '" + androidJson + "': " + e);
				return null;
			}

			JObject json = (JObject)JsonConvert.DeserializeObject(jsonData);
			JObject attachments = (JObject)json["VirtualMachine"]["Devices"]["Scsi"]["Boot Disk Controller"]["Attachments"];

			foreach (JProperty attachment in attachments.Properties())
			{
				string path = (string)((JObject)attachment.Value)["Path"];

				if (Path.GetFileName(path).Contains("Data"))
				{
					return Path.GetFileName(path);
				}
			}

			return null;
		}

		/// <summary>
		/// Every matching attachment gets the full path to diskName. An unreadable file is logged
		/// and the method returns silently, so callers go on as if the disk were attached.
		/// </summary>
		private static void AttachDataDisk(string androidDir, string diskName)
		{
			string androidJson = Path.Combine(androidDir, "Android.json");
			string jsonData;
			try
			{
				using (StreamReader file = new StreamReader(androidJson))
				{
					jsonData = file.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				Logger.Error("Cannot read '" + androidJson + "': " + e);
				return;
			}

			JObject json = (JObject)JsonConvert.DeserializeObject(jsonData);
			JObject attachments = (JObject)json["VirtualMachine"]["Devices"]["Scsi"]["Boot Disk Controller"]["Attachments"];

			foreach (JProperty attachment in attachments.Properties())
			{
				JObject elem = (JObject)attachment.Value;
				string path = (string)elem["Path"];
				if (Path.GetFileName(path).Contains("Data"))
				{
					elem["Path"] = Path.Combine(androidDir, diskName);
				}
			}

			string output = JsonConvert.SerializeObject(json, Formatting.Indented);
			File.WriteAllText(androidJson, output);
		}

		/// <summary>
		/// Both paths copy configs from the shared Android folder, not from the source VM. Fresh
		/// instances also take their base disk from there, while clones take disks from
		/// cloneFromVm's folder.
		/// </summary>
		private static bool Clone(string cloneFromVm, string vmName, string vmType, string engineSettings)
		{
			try
			{
				string targetVmDir = Path.Combine(RegistryStrings.DataDir, vmName);
				string androidDir = Path.Combine(RegistryStrings.DataDir, "Android");
				string srcDir = Path.Combine(RegistryStrings.DataDir, cloneFromVm);

				// An existing folder means the name is taken, so nothing is overwritten.
				if (Directory.Exists(targetVmDir))
				{
					Logger.Error("Virtual Machine directory exists!!");
					return false;
				}

				// Create target directory 
				Directory.CreateDirectory(targetVmDir);
				Logger.Info("Android directory {0} successfully created", targetVmDir);

				// Copy .json configs to target directory
				CopyConfigs(androidDir, targetVmDir);

				int exitCode;
				if (string.Equals(vmType, "fresh", StringComparison.InvariantCultureIgnoreCase))
				{
					exitCode = CreateDifferencingDisks(androidDir, targetVmDir, vmName, vmType);
				}
				else
				{
					exitCode = CreateDifferencingDisks(srcDir, targetVmDir, vmName, vmType);
				}
				if (exitCode != 0)
				{
					return false;
				}

				FixupConfigs(targetVmDir, vmName, engineSettings);
			}
			catch (Exception e)
			{
				Logger.Error("Exception in clone: " + e);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Removes the apps and requirements files for the VM together with their .bak copies,
		/// skipping any that do not exist.
		/// </summary>
		private static void DeleteAppsJson(string vmName)
		{
			string dstAppsJson = Path.Combine(RegistryStrings.DataDir, "UserData\\Gadget\\apps_" + vmName + ".json");
			if (File.Exists(dstAppsJson))
			{
				File.Delete(dstAppsJson);
			}

			dstAppsJson = Path.Combine(RegistryStrings.DataDir, "UserData\\Gadget\\apps_" + vmName + ".json.bak");
			if (File.Exists(dstAppsJson))
			{
				File.Delete(dstAppsJson);
			}

			//Requirements Json
			string dstReqJson = Path.Combine(RegistryStrings.DataDir, "UserData\\Gadget\\requirements_" + vmName + ".json");
			if (File.Exists(dstReqJson))
			{
				File.Delete(dstReqJson);
			}

			dstReqJson = Path.Combine(RegistryStrings.DataDir, "UserData\\Gadget\\requirements_" + vmName + ".json.bak");
			if (File.Exists(dstReqJson))
			{
				File.Delete(dstReqJson);
			}
		}

		/// <summary>
		/// List.Remove drops only the first matching entry and does nothing if the name is absent.
		/// </summary>
		public static void DeleteVmNameFromVmList(string vmName)
		{
			List<string> existing = new List<string>(RegistryManager.Instance.VmList);
			existing.Remove(vmName);
			RegistryManager.Instance.VmList = existing.ToArray();
		}

		/// <summary>
		/// A running frontend is stopped first so its files can be deleted. A folder that cannot be
		/// deleted is logged, and the registry and list cleanup still run; the result is always 0.
		/// </summary>
		public static int DeleteMachine(string vmName)
		{
			if (ProcessUtils.IsAlreadyRunning(Strings.GetPlayerLockName(vmName,"bgp64_hyperv")))
			{
				Utils.StopFrontend(vmName, true);
			}

			// Delete folder
			try
			{
				Directory.Delete(Path.Combine(RegistryStrings.DataDir, vmName), true);
			}
			catch (Exception x)
			{
				Logger.Error("couldn't remove the directory {0} err: {1}", Path.Combine(RegistryStrings.DataDir, vmName), x.ToString());
			}

			// Delete Apps Json
			Logger.Info("Deleting apps json");
			DeleteAppsJson(vmName);

			// Delete registry
			Logger.Info("Deleting regsitry");
			RegistryManager.Instance.DeleteAndroidSubKey(vmName);
			DeleteVmNameFromVmList(vmName);

			return 0;
		}

		/// <summary>
		/// Returns 0 on success, -1 for a null name, -2 if disks or configs fail, -3 if the
		/// registry copy fails, and -5 on an unexpected exception. The name joins VmList only after
		/// every step has succeeded.
		/// </summary>
		public static int CloneVM(string vmName, string vmType, string cloneFromVm, string engineSettings)
		{
			if (vmName == null)
			{
				return -1;
			}
			try
			{
				if (!Clone(cloneFromVm, vmName, vmType, engineSettings))
				{
					Logger.Error("Create Machine failed!!");
					return -2;
				}

				if (string.Equals(vmType, "clone", StringComparison.InvariantCultureIgnoreCase))
				{
					//Copy Apps Json
					CopyAppsJson(vmName, cloneFromVm);
				}

				if (!CopyVMRegistry(vmName, vmType, cloneFromVm, engineSettings))
				{
					Logger.Error("Create Machine failed!!");
					return -3;
				}

				AddVmNameToVmList(vmName);
			}
			catch (Exception x)
			{
				Logger.Error("Clone VM failed!!, err :{0}", x.ToString());
				return -5;
			}

			return 0;
		}
	}
}
