// Stand-in for BstkTypeLib, the emulator's VirtualBox COM API, a host program this machine lacks.
// A machine is read from its .bstk settings file; registered machines are kept one a line, as
// "name<TAB>settings file", in .bstk-machines in the user's home folder.
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace BstkTypeLib
{
    public interface IVirtualBoxClient
    {
        IVirtualBox VirtualBox { get; }
    }

    public interface IVirtualBox
    {
        IMachine OpenMachine(string settingsFile);

        void RegisterMachine(IMachine machine);
    }

    public interface IMachine
    {
    }

    public interface IConsole
    {
    }

    public class Session
    {
    }

    public class VirtualBoxClientClass : IVirtualBoxClient
    {
        public IVirtualBox VirtualBox { get; } = new VirtualBoxStub();
    }

    /// <summary>
    /// Stands in for the COM server's registration; this host has no COM, so there is nothing to do.
    /// </summary>
    public static class ComRegistration
    {
        public static void Register()
        {
        }
    }

    internal class MachineStub : IMachine
    {
        public string Name { get; set; }

        public string SettingsFilePath { get; set; }
    }

    internal class VirtualBoxStub : IVirtualBox
    {
        private static string RegistryFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".bstk-machines");

        public IMachine OpenMachine(string settingsFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(settingsFile);
            XmlNamespaceManager xnm = new XmlNamespaceManager(doc.NameTable);
            xnm.AddNamespace("vbox", "http://www.virtualbox.org/");
            XmlElement machine = doc.SelectSingleNode("descendant::vbox:Machine", xnm) as XmlElement;
            if (machine == null || string.IsNullOrEmpty(machine.GetAttribute("name")))
            {
                throw new InvalidDataException("No named Machine element in " + settingsFile);
            }
            return new MachineStub { Name = machine.GetAttribute("name"), SettingsFilePath = Path.GetFullPath(settingsFile) };
        }

        public void RegisterMachine(IMachine machine)
        {
            MachineStub stub = (MachineStub)machine;
            string[] lines = File.Exists(RegistryFile) ? File.ReadAllLines(RegistryFile) : new string[0];
            if (lines.Any(line => line.Split('\t')[0] == stub.Name))
            {
                throw new InvalidOperationException("Machine '" + stub.Name + "' is already registered");
            }
            File.AppendAllText(RegistryFile, stub.Name + "\t" + stub.SettingsFilePath + Environment.NewLine);
        }
    }
}
