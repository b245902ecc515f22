/*
 * Launches HD-InstallImage.exe under mono in a fresh temp root, and reads and writes the XML files
 * that serve as its registry. The constructor makes the data and home folders and records DataDir
 * under BaseKey before any Run. Tests then seed values with SetValue, call Run, and check the exit
 * code, Log and GetValue. All three share the registry folder that Run hands to mono.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BrilaLix.Tests
{
    /// <summary>
    /// Runs the built HD-InstallImage under mono with its own registry, data and home folders.
    /// The registry is Mono's file store: a folder a key, its values in values.xml.
    /// </summary>
    public sealed class InstallImageRun
    {
        public const string BaseKey = @"Software\BrilaLix";

        public InstallImageRun()
        {
            // A GUID in N form gives each instance its own folder, so separate instances don't
            // share registry, data or home state.
            Root = Path.Combine(Path.GetTempPath(), "hdii-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            Directory.CreateDirectory(HomeDir);
            SetValue(BaseKey, "DataDir", DataDir);
        }

        public string Root { get; }

        public string DataDir => Path.Combine(Root, "data");

        public string HomeDir => Path.Combine(Root, "home");

        /// <summary>
        /// Read afresh on each access; it throws if the tool has written no log yet.
        /// </summary>
        public string Log => File.ReadAllText(Path.Combine(DataDir, "Logs", "HD-InstallImage.log"));

        public int Run(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HD-InstallImage.exe");
            // Each argument is wrapped in double quotes and joined by spaces, so Run("-x", "a b")
            // passes "<exe>" "-x" "a b" and keeps the space inside the second argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // This is the same folder ValuesFile writes under, so seeded values reach the child
            // process and its writes can be read back.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            info.EnvironmentVariables["HOME"] = HomeDir;
            using (Process proc = Process.Start(info))
            {
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }

        /// <summary>
        /// Software\BrilaLix maps to Root/registry/LocalMachine/software/brilalix/values.xml.
        /// </summary>
        private string ValuesFile(string keyPath) =>
            Path.Combine(Root, "registry", "LocalMachine", keyPath.ToLowerInvariant().Replace('\\', '/'), "values.xml");

        /// <summary>
        /// Writes an int, string or string[] value.
        /// </summary>
        public void SetValue(string keyPath, string name, object value)
        {
            string file = ValuesFile(keyPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            // Dropping any earlier value of this name first keeps one entry per name, so the last
            // write wins.
            values.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
            XElement element = new XElement("value", new XAttribute("name", name));
            if (value is string[] strings)
            {
                element.Add(new XAttribute("type", "string-array"), strings.Select(s => new XElement("string", s)));
            }
            else
            {
                element.Add(new XAttribute("type", value is int ? "int" : "string"), value);
            }
            values.Add(element);
            values.Save(file);
        }

        /// <summary>
        /// An int, string or string[] value; null when the key or value is missing.
        /// </summary>
        public object GetValue(string keyPath, string name)
        {
            string file = ValuesFile(keyPath);
            XElement value = File.Exists(file)
                ? XElement.Load(file).Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)
                : null;
            // A missing file, a missing name, or a value without a type attribute all fall to case
            // null.
            switch ((string)value?.Attribute("type"))
            {
                case null: return null;
                case "int": return (int)value;
                case "string-array": return value.Elements("string").Select(s => s.Value).ToArray();
                default: return value.Value;
            }
        }
    }
}
