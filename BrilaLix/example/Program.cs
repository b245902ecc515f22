/*
 * Prints the program's folders, engine name, font and a title written to the registry, then logs
 * one method entry and exit by calling MethodLogAspect's OnEntry and OnExit directly. It then
 * makes a base instance in a new temporary data folder and runs the VM jobs on it in order: two
 * clones, a listing of every registered VM, a delete, a compaction of Android, a second delete and
 * a rewrite of endpoint settings. Each later step reads the registry values and files left by the
 * steps before it.
 */
using System;
using System.IO;
using BrilaLix.Common;
using BrilaLix.hyperDroid.Common;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PostSharp.Aspects;

namespace BrilaLix.Example
{
    /// <summary>
    /// Runs the library's jobs on a base instance made in a temporary data folder (the registry is
    /// Mono's, in MONO_REGISTRY_PATH) and prints what it finds.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Console.WriteLine("Data folder beside the program: " + Configs.getProgamDataDir());
            Console.WriteLine("Program folder: " + Configs.getProgramDir());
            Console.WriteLine("Engine: " + Configs.getEngineName() + ", font: " + Configs.FontName);
            // CreateSubKey opens the base key, or creates it when missing, so Title can be written
            // before getEngineTitle reads it back.
            using (RegistryKey titleKey = Registry.LocalMachine.CreateSubKey(RegistryManager.Instance.BaseKeyPath))
            {
                titleKey.SetValue("Title", "Example title");
                Console.WriteLine("Title: " + Configs.getEngineTitle(titleKey));
            }

            // The flag is on only around the two aspect calls, and both get the same args, so
            // OnExit prints the tag that OnEntry stored.
            Logger.s_EnableMethodEntryExitLogging = true;
            MethodLogAspect aspect = new MethodLogAspect();
            MethodExecutionArgs args = new MethodExecutionArgs();
            aspect.OnEntry(args);
            aspect.OnExit(args);
            Logger.s_EnableMethodEntryExitLogging = false;

            // A GUID in "N" form is 32 hex digits with no dashes, so each run gets its own folder
            // and no files from earlier runs are listed.
            string dataDir = Path.Combine(Path.GetTempPath(), "brilalix-example-" + Guid.NewGuid().ToString("N"));
            BaseInstance.Create(dataDir);
            string settings = "{\"ram\": 2048, \"cpu\": 4, \"dpi\": \"240\"}";

            Console.WriteLine("CloneVM Android_1 fresh: " + HyperVManager.CloneVM("Android_1", "fresh", "Android", settings));
            Console.WriteLine("CloneVM Android_2 clone: " + HyperVManager.CloneVM("Android_2", "clone", "Android", settings));
            // VmList is an empty array when the value is missing, so this loop then prints
            // nothing; each VM's files are taken from dataDir\<vm>.
            foreach (string vm in RegistryManager.Instance.VmList)
            {
                string vmDir = Path.Combine(dataDir, vm);
                RegistryKey config = Registry.LocalMachine.OpenSubKey(RegistryManager.Instance.Guest[vm].AndroidKeyPath + @"\Config");
                Console.WriteLine("{0}: files {1}; attached {2}; ports {3}/{4}; boot \"{5}\"", vm,
                    string.Join(" ", Array.ConvertAll(Directory.GetFiles(vmDir), Path.GetFileName)),
                    HyperVManager.GetAttachedDataDisk(vmDir), config.GetValue("bstandroidport"), config.GetValue("BstAdbPort"),
                    Registry.LocalMachine.OpenSubKey(RegistryManager.Instance.Guest[vm].AndroidKeyPath).GetValue("BootParameters"));
            }

            Console.WriteLine("DeleteMachine Android_2: " + HyperVManager.DeleteMachine("Android_2"));
            // Starts as null and is passed by ref, so the printed value is whatever the compaction
            // call sets.
            string baseMedium = null;
            Console.WriteLine("Compaction of Android: " + HyperVManager.MergeVirtualDisksForCompaction("Android", ref baseMedium)
                + ", attached " + baseMedium + ", files " + string.Join(" ", Array.ConvertAll(Directory.GetFiles(Path.Combine(dataDir, "Android")), Path.GetFileName)));
            Console.WriteLine("DeleteMachine Android_1: " + HyperVManager.DeleteMachine("Android_1"));
            Console.WriteLine("VM list: " + string.Join(" ", RegistryManager.Instance.VmList));

            // Starts from an endpoint with an empty Policies array, so the printed array holds
            // only what the call adds.
            string endpoint = HyperVManager.AddNetworkRedirectsToEndpointSettings("{\"Policies\": []}");
            Console.WriteLine("Endpoint policies: " + JObject.Parse(endpoint)["Policies"].ToString(Newtonsoft.Json.Formatting.None));
            // DefaultGuest is the guest named by Configs.getVmName, "Android"; each port reads 0
            // when its Config value is missing.
            Console.WriteLine("Default guest ports: {0}/{1}", RegistryManager.Instance.DefaultGuest.BstAndroidPort, RegistryManager.Instance.DefaultGuest.BstAdbPort);
        }
    }
}
