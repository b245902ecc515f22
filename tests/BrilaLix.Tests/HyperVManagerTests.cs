/*
 * Checks HyperVManager's clone, delete, compaction and network-redirect code, and VirtDiskTree's
 * merge walk, against the Android instance that BaseInstance writes. Each test gets a new class
 * instance and so a new random temp data folder, while the registry and VirtDiskTree stay shared
 * between tests. Helpers read a guest's registry values, a disk's parent from the first line of
 * its file, and an instance's Android.json. Tests mostly call CloneVM or DeleteMachine first, then
 * assert on the files, registry values and VmList left behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrilaLix.Common;
using BrilaLix.Example;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrilaLix.Tests
{
    /// <summary>
    /// HyperVManager on the native disk stand-in, in this process's registry (MONO_REGISTRY_PATH)
    /// and a data folder of each test's own.
    /// </summary>
    public class HyperVManagerTests
    {
        /// <summary>
        /// xUnit makes one class instance per test and each gets its own GUID here, so no two tests
        /// share a data folder.
        /// </summary>
        private readonly string mDataDir = Path.Combine(Path.GetTempPath(), "hvm-" + Guid.NewGuid().ToString("N"));

        public HyperVManagerTests()
        {
            // Rewrites the product key and Android's guest key before every test, setting the
            // DataDir value to this test's folder.
            BaseInstance.Create(mDataDir);
        }

        /// <summary>
        /// Registry.GetValue needs the hive's name before the key path, and an empty subKey reads
        /// the guest key itself; it returns null when the key or the value is missing.
        /// </summary>
        private static object Reg(string vmName, string subKey, string name) =>
            Registry.GetValue(Registry.LocalMachine.Name + "\\" + RegistryManager.Instance.Guest[vmName].AndroidKeyPath + subKey, name, null);

        private string DiskOf(string vmName, string disk) => Path.Combine(mDataDir, vmName, disk);

        /// <summary>
        /// The disk files read here are text whose first line is "PARENT " followed by the parent
        /// disk's path.
        /// </summary>
        private static string ParentOf(string disk) => File.ReadAllLines(disk)[0].Substring("PARENT ".Length);

        private JObject AndroidJson(string vmName) => JObject.Parse(File.ReadAllText(Path.Combine(mDataDir, vmName, "Android.json")));

        /// <summary>
        /// Writes the base instance's apps json; returns its folder.
        /// </summary>
        private string WriteAppsJsonOfAndroid()
        {
            // UserData\Gadget\apps_<name>.json is where a clone is expected to copy the apps file
            // and where a delete is expected to remove it.
            string gadget = Path.Combine(mDataDir, "UserData", "Gadget");
            Directory.CreateDirectory(gadget);
            File.WriteAllText(Path.Combine(gadget, "apps_Android.json"), "[]");
            return gadget;
        }

        [Fact]
        public void CloneVMFreshBranchesFromTheBaseDiskAndFixesUpConfigsAndRegistry()
        {
            // ram 2048 and cpu 4 from the settings JSON must reach both Android.json and the
            // guest's registry values.
            Assert.Equal(0, HyperVManager.CloneVM("Android_1", "fresh", "Android", "{\"ram\": 2048, \"cpu\": 4}"));

            // In fresh mode the new Data_1.vhdx's parent is the source's own Data.vhdx, which
            // keeps its name.
            Assert.Equal(DiskOf("Android", "Data.vhdx"), ParentOf(DiskOf("Android_1", "Data_1.vhdx")));
            Assert.True(File.Exists(DiskOf("Android_1", "Android.Endpoint.json")));
            Assert.True(File.Exists(DiskOf("Android_1", "Android.Network.json")));
            JObject json = AndroidJson("Android_1");
            Assert.Equal("Android_1_bgp64_hyperv", (string)json["Owner"]);
            Assert.Equal(2048, (int)json["VirtualMachine"]["ComputeTopology"]["Memory"]["SizeInMB"]);
            Assert.Equal(4, (int)json["VirtualMachine"]["ComputeTopology"]["Processor"]["Count"]);
            // The clone must get an endpoint id of its own instead of the base's.
            Assert.NotEqual("base", (string)json["VirtualMachine"]["Devices"]["NetworkAdapters"]["default"]["EndpointId"]);
            Assert.Equal("Data_1.vhdx", HyperVManager.GetAttachedDataDisk(Path.Combine(mDataDir, "Android_1")));

            // Android_1 is shifted by 10: 9999 to 10009 and 5555 to 5565, and each inbound rule
            // keeps its guest port and takes the shifted host port.
            Assert.Equal(10009, Reg("Android_1", @"\Config", "bstandroidport"));
            Assert.Equal(5565, Reg("Android_1", @"\Config", "BstAdbPort"));
            Assert.Equal(new[] { "tcp:5555:5565", "tcp:9999:10009" }, Reg("Android_1", @"\Network\0", "InboundRules"));
            Assert.Equal(5565, Reg("Android_1", @"\Network\Redirect", "tcp/5555"));
            Assert.Equal("BrilaLix_1", Reg("Android_1", @"\Config", "DisplayName"));
            Assert.Equal(4, Reg("Android_1", @"\Config", "VCPUs"));
            Assert.Equal(2048, Reg("Android_1", "", "Memory"));
            // Only fps changes, 30 to 60; the other boot keys keep their values and order.
            Assert.Equal("fps=60 pcode=base DPI=160", Reg("Android_1", "", "BootParameters"));
            Assert.Equal(DiskOf("Android_1", "Disk0.vhdx"), Reg("Android_1", @"\BlockDevice\0", "Path"));
            Assert.Equal(new[] { "Android", "Android_1" }, RegistryManager.Instance.VmList);
        }

        [Fact]
        public void CloneVMCloneMovesTheSourceToANewChildAndCopiesItsApps()
        {
            string gadget = WriteAppsJsonOfAndroid();

            Assert.Equal(0, HyperVManager.CloneVM("Android_2", "clone", "Android", "{}"));

            // Clone mode renames the source's Data.vhdx to Data_0.vhdx and hangs two children off
            // it: Data_0_1.vhdx for the source and Data_2.vhdx for the new instance.
            Assert.Equal(DiskOf("Android", "Data_0.vhdx"), ParentOf(DiskOf("Android_2", "Data_2.vhdx")));
            Assert.Equal(DiskOf("Android", "Data_0.vhdx"), ParentOf(DiskOf("Android", "Data_0_1.vhdx")));
            Assert.Equal("Data_0_1.vhdx", HyperVManager.GetAttachedDataDisk(Path.Combine(mDataDir, "Android")));
            Assert.True(File.Exists(Path.Combine(gadget, "apps_Android_2.json")));
            // With empty settings, no VCPUs value is written to the new guest's Config.
            Assert.Null(Reg("Android_2", @"\Config", "VCPUs"));
            Assert.Equal(new[] { "Android", "Android_2" }, RegistryManager.Instance.VmList);
        }

        [Fact]
        public void CloneVMRefusesNullNameTakenFolderUnnumberedNameBadSettingsAndAFailedDisk()
        {
            // A null name gives -1. A taken folder, a name without a _number suffix, settings that
            // are not JSON and a missing source disk each give -2.
            Assert.Equal(-1, HyperVManager.CloneVM(null, "fresh", "Android", "{}"));
            Directory.CreateDirectory(Path.Combine(mDataDir, "Android_1"));
            Assert.Equal(-2, HyperVManager.CloneVM("Android_1", "fresh", "Android", "{}"));
            Assert.Equal(-2, HyperVManager.CloneVM("Tablet", "fresh", "Android", "{}"));
            Assert.Equal(-2, HyperVManager.CloneVM("Android_3", "fresh", "Android", "not json"));
            File.Delete(DiskOf("Android", "Data.vhdx"));
            Assert.Equal(-2, HyperVManager.CloneVM("Android_4", "fresh", "Android", "{}"));
            // None of the failed clones leaves an entry in VmList.
            Assert.Equal(new[] { "Android" }, RegistryManager.Instance.VmList);
        }

        [Fact]
        public void CloneOfAShiftedInstanceAddsBothOffsets()
        {
            Assert.Equal(0, HyperVManager.CloneVM("Android_1", "fresh", "Android", "{}"));
            Assert.Equal(0, HyperVManager.CloneVM("Android_2", "clone", "Android_1", "{}"));

            // Android_2 adds its own 20 on top of Android_1's 10: 9999 + 10 + 20 = 10029, and the
            // host port 5565 + 20 = 5585.
            Assert.Equal(10029, Reg("Android_2", @"\Config", "bstandroidport"));
            Assert.Equal(new[] { "tcp:5555:5585", "tcp:9999:10029" }, Reg("Android_2", @"\Network\0", "InboundRules"));
            // Block device paths move into the new folder even when the source is itself a clone.
            Assert.Equal(DiskOf("Android_2", "Disk0.vhdx"), Reg("Android_2", @"\BlockDevice\0", "Path"));
            // The new disk hangs off Android_1's Data_1.vhdx, not off the root.
            Assert.Equal(DiskOf("Android_1", "Data_1.vhdx"), ParentOf(DiskOf("Android_2", "Data_2.vhdx")));
        }

        [Fact]
        public void BootParametersAreRewrittenAndADuplicateKeyFailsTheCopy()
        {
            string baseKey = Registry.LocalMachine.Name + "\\" + RegistryManager.Instance.BaseKeyPath;
            Registry.SetValue(baseKey, "DeviceProfileFromCloud", "cloud");
            // The boot line gets a key without '=' and a value with two '=' signs.
            Registry.SetValue(baseKey + @"\Guests\Android", "BootParameters", "fps=30 pcode=base junk a=b=c DPI=160");
            try
            {
                Assert.Equal(0, HyperVManager.CloneVM("Android_1", "fresh", "Android", "{\"dpi\": \"320\", \"abi\": \"x86\"}"));
                // pcode takes the cloud profile, DPI takes the settings' dpi, abi is appended as
                // abivalue and fps becomes 60; junk and a=b=c are dropped.
                Assert.Equal("fps=60 pcode=cloud DPI=320 abivalue=x86", Reg("Android_1", "", "BootParameters"));
                Assert.Equal(1, Reg("Android_1", "", "IsSidebarVisible"));

                Registry.SetValue(baseKey + @"\Guests\Android", "BootParameters", "fps=30 fps=40");
                // A boot line repeating fps makes the clone return -3.
                Assert.Equal(-3, HyperVManager.CloneVM("Android_2", "fresh", "Android", "{}"));
            }
            finally
            {
                // The profile is cleared in finally because the registry outlives this test.
                Registry.SetValue(baseKey, "DeviceProfileFromCloud", "");
            }
        }

        [Fact]
        public void DeleteMachineRemovesFolderAppsKeyAndListEntry()
        {
            string gadget = WriteAppsJsonOfAndroid();
            Assert.Equal(0, HyperVManager.CloneVM("Android_1", "clone", "Android", "{}"));

            Assert.Equal(0, HyperVManager.DeleteMachine("Android_1"));

            // Delete must remove the instance folder, its apps json, its guest key and its VmList
            // entry.
            Assert.False(Directory.Exists(Path.Combine(mDataDir, "Android_1")));
            Assert.False(File.Exists(Path.Combine(gadget, "apps_Android_1.json")));
            Assert.Null(Registry.LocalMachine.OpenSubKey(RegistryManager.Instance.Guest["Android_1"].AndroidKeyPath));
            Assert.Equal(new[] { "Android" }, RegistryManager.Instance.VmList);
        }

        [Fact]
        public void DeleteMachineStopsTheInstancesRunningFrontendFirst()
        {
            string player = Path.Combine(mDataDir, "HD-Player");
            // A script named HD-Player that sleeps, so its command line holds HD-Player and the VM
            // name passed as its argument.
            File.WriteAllText(player, "#!/bin/sh\nsleep 60\n");
            Process.Start("chmod", "+x \"" + player + "\"").WaitForExit();
            Mutex playerLock = null;
            // Holds the lock that Strings names for Android_1's frontend, as a running frontend
            // would.
            ProcessUtils.CheckAlreadyRunningAndTakeLock(Strings.GetPlayerLockName("Android_1", "bgp64_hyperv"), ref playerLock);
            Process mine = Process.Start(player, "Android_1");
            Process other = Process.Start(player, "Android_2");
            try
            {
                // Gives both scripts time to start before the delete looks for them.
                Thread.Sleep(200);
                Assert.Equal(0, HyperVManager.DeleteMachine("Android_1"));
                // Only the process whose arguments name Android_1 is killed; the one for Android_2
                // keeps running.
                Assert.True(mine.HasExited);
                Assert.False(other.HasExited);
            }
            finally
            {
                other.Kill();
                playerLock.ReleaseMutex();
            }
        }

        [Fact]
        public void CompactionMergesTheSourceChainAfterTheCloneIsDeletedThenNeedsNone()
        {
            // Clone then delete leaves Android with Data_0.vhdx and its lone child Data_0_1.vhdx;
            // the appended line acts as guest writes to the child.
            Assert.Equal(0, HyperVManager.CloneVM("Android_1", "clone", "Android", "{}"));
            Assert.Equal(0, HyperVManager.DeleteMachine("Android_1"));
            File.AppendAllText(DiskOf("Android", "Data_0_1.vhdx"), "guest writes\n");

            string baseMedium = null;
            // The merge folds the child into Data_0.vhdx, deletes the child file, reports
            // Data_0.vhdx through baseMedium and attaches it again.
            Assert.True(HyperVManager.MergeVirtualDisksForCompaction("Android", ref baseMedium));

            Assert.Equal("Data_0.vhdx", baseMedium);
            Assert.False(File.Exists(DiskOf("Android", "Data_0_1.vhdx")));
            Assert.EndsWith("guest writes\n", File.ReadAllText(DiskOf("Android", "Data_0.vhdx")));
            Assert.Equal("Data_0.vhdx", HyperVManager.GetAttachedDataDisk(Path.Combine(mDataDir, "Android")));

            // A second run with nothing to merge still returns true with the same base and keeps
            // the file.
            baseMedium = null;
            Assert.True(HyperVManager.MergeVirtualDisksForCompaction("Android", ref baseMedium));
            Assert.Equal("Data_0.vhdx", baseMedium);
            Assert.True(File.Exists(DiskOf("Android", "Data_0.vhdx")));
        }

        [Fact]
        public void NetworkRedirectsSkipHeldPortsRecordGuestPortsAndReplaceWhenAsked()
        {
            // Port 0 lets the OS pick a free port, which the listener then keeps busy.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int held = ((IPEndPoint)listener.LocalEndpoint).Port;
            string rules = RegistryManager.Instance.DefaultGuest.AndroidKeyPath + @"\Network\0";
            try
            {
                // Three rules: tcp with the busy host port, udp with host port held + 5, and a
                // malformed entry.
                Registry.SetValue(Registry.LocalMachine.Name + "\\" + rules, "InboundRules",
                    new[] { "tcp:5555:" + held, "udp:9999:" + (held + 5), "bad" }, RegistryValueKind.MultiString);
                string settings = "{\"Policies\": [{\"Type\": \"Old\"}]}";

                // Without replace, the old policy stays first and one NAT policy follows per valid
                // rule; "bad" adds none.
                JArray kept = (JArray)JObject.Parse(HyperVManager.AddNetworkRedirectsToEndpointSettings(settings))["Policies"];
                Assert.Equal(new[] { "Old", "NAT", "NAT" }, kept.Select(p => (string)p["Type"]));
                Assert.Equal("UDP", (string)kept[2]["Protocol"]);
                Assert.Equal(9999, (int)kept[2]["InternalPort"]);
                // The busy port is passed over for held + 1, which is also recorded as the ADB
                // port; the udp rule's held + 5 is recorded as the android port.
                Assert.Equal(held + 1, (int)kept[1]["ExternalPort"]);
                Assert.Equal(held + 1, RegistryManager.Instance.DefaultGuest.BstAdbPort);
                Assert.Equal(held + 5, RegistryManager.Instance.DefaultGuest.BstAndroidPort);

                // With replace set, the old policy is dropped and only the two NAT policies
                // remain.
                JArray replaced = (JArray)JObject.Parse(HyperVManager.AddNetworkRedirectsToEndpointSettings(settings, true))["Policies"];
                Assert.Equal(2, replaced.Count);
            }
            finally
            {
                listener.Stop();
            }

            // Outside the try: with no InboundRules value at all, the method returns null.
            Registry.LocalMachine.OpenSubKey(rules, true).DeleteValue("InboundRules");
            Assert.Null(HyperVManager.AddNetworkRedirectsToEndpointSettings("{\"Policies\": []}"));
        }

        [Fact]
        public void DiskTreeWalkStopsAtASharedParentAndAtData()
        {
            // Builds DATA -> walk-a -> walk-b, where walk-b has two children, walk-c and walk-d;
            // the walk- names stay clear of disks other tests add.
            VirtDiskTree.AddRelationship("DATA", "walk-a");
            VirtDiskTree.AddRelationship("walk-a", "walk-b");
            VirtDiskTree.AddRelationship("walk-b", "walk-c");
            VirtDiskTree.AddRelationship("walk-b", "walk-d");
            int depth = 0;
            string target = null;

            // walk-c's parent walk-b is shared, so the walk stops at once: empty list, depth 1,
            // and walk-c itself as target.
            Assert.Empty(VirtDiskTree.GetMergeTargetWithDepth("walk-c", ref depth, ref target));
            Assert.Equal(1, depth);
            Assert.Equal("walk-c", target);

            VirtDiskTree.RemoveRelationship("walk-b", "walk-d");
            // With walk-d gone, the walk climbs c, b, a and stops below DATA: list c, b, depth 3,
            // target walk-a.
            Assert.Equal(new List<string> { "walk-c", "walk-b" }, VirtDiskTree.GetMergeTargetWithDepth("walk-c", ref depth, ref target));
            Assert.Equal(3, depth);
            Assert.Equal("walk-a", target);

            // An unknown disk throws KeyNotFoundException rather than giving an empty list.
            Assert.Throws<KeyNotFoundException>(() => VirtDiskTree.GetMergeTargetWithDepth("walk-none", ref depth, ref target));
        }
    }
}
