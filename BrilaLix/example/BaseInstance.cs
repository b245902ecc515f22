/*
 * Builds the one instance that HyperVManager's tests clone from. It writes the product key's
 * DataDir and a VmList holding only Android, then resets the guest keys. It fills Android's guest
 * key with a boot line, three block devices, ports and network rules. Finally it writes the
 * instance folder's Android.json, endpoint and network configs, and a Data.vhdx.
 */
using System.IO;
using BrilaLix.Common;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace BrilaLix.Example
{
    /// <summary>
    /// The plainest base instance, "Android", that HyperVManager clones: its registry key, its data
    /// folder with the three configs and Data.vhdx, and the VM list holding it.
    /// </summary>
    public static class BaseInstance
    {
        public static void Create(string dataDir)
        {
            string androidDir = Path.Combine(dataDir, "Android");
            Directory.CreateDirectory(androidDir);
            using (RegistryKey product = Registry.LocalMachine.CreateSubKey(RegistryManager.Instance.BaseKeyPath))
            {
                product.SetValue("DataDir", dataDir);
                product.SetValue("VmList", new[] { "Android" }, RegistryValueKind.MultiString);
            }
            // Removes every guest key left earlier in the process-wide registry, so only Android's
            // exists afterwards; false keeps this from throwing when there are none yet.
            Registry.LocalMachine.DeleteSubKeyTree(RegistryManager.Instance.BaseKeyPath + @"\Guests", false);
            using (RegistryKey guest = Registry.LocalMachine.CreateSubKey(RegistryManager.Instance.DefaultGuest.AndroidKeyPath))
            {
                guest.SetValue("BootParameters", "fps=30 pcode=base DPI=160");
                // Records the paths Disk0 to Disk2.vhdx in the Android folder without creating
                // those files; the clone tests expect Disk0 to be repointed into the clone's own
                // folder.
                for (int i = 0; i < 3; i++)
                {
                    guest.CreateSubKey(@"BlockDevice\" + i).SetValue("Path", Path.Combine(androidDir, "Disk" + i + ".vhdx"));
                }
                guest.CreateSubKey(@"FrameBuffer\0").SetValue("GuestWidth", 1280);
                RegistryKey config = guest.CreateSubKey("Config");
                config.SetValue("bstandroidport", 9999);
                config.SetValue("BstAdbPort", 5555);
                config.SetValue("VCPUs", 2);
                guest.CreateSubKey(@"Network\0").SetValue("InboundRules", new[] { "tcp:5555:5555", "tcp:9999:9999" }, RegistryValueKind.MultiString);
                guest.CreateSubKey(@"Network\Redirect").SetValue("tcp/5555", 5555);
            }

            // Attachment 0 of the boot disk controller points at Data.vhdx, the attachment the
            // tests later read back as an instance's data disk.
            JObject attachments = new JObject(new JProperty("0", new JObject(new JProperty("Path", Path.Combine(androidDir, "Data.vhdx")))));
            JObject androidJson = new JObject(new JProperty("Owner", "Android_bgp64_hyperv"), new JProperty("VirtualMachine", new JObject(
                new JProperty("ComputeTopology", JObject.Parse("{'Memory': {'SizeInMB': 4096}, 'Processor': {'Count': 2}}")),
                new JProperty("Devices", new JObject(
                    new JProperty("NetworkAdapters", JObject.Parse("{'default': {'EndpointId': 'base'}}")),
                    new JProperty("Scsi", new JObject(new JProperty("Boot Disk Controller", new JObject(new JProperty("Attachments", attachments))))))))));
            // Memory 4096, two processors and endpoint id base are the values the clone tests
            // expect to see replaced.
            File.WriteAllText(Path.Combine(androidDir, "Android.json"), androidJson.ToString());
            File.WriteAllText(Path.Combine(androidDir, "Android.Endpoint.json"), "{\"IPAddress\": \"172.16.0.2\"}");
            File.WriteAllText(Path.Combine(androidDir, "Android.Network.json"), "{}");
            // Plain text with no PARENT line, so this disk is the root of the disk chains the
            // tests follow.
            File.WriteAllText(Path.Combine(androidDir, "Data.vhdx"), "base disk\n");
        }
    }
}
