using System;
using BrilaLix.Common;
using Microsoft.Win32;
using System.Linq;
using System.IO;
using System.Xml;
using System.Security;
using BstkTypeLib;
using System.Security.Cryptography;

namespace BrilaLix.InstallImage
{
    public class InstallImageManager
    {
        protected static IVirtualBoxClient sVirtualBoxClient = null;
        protected static IVirtualBox sVirtualBox = null;
        protected static Session sSession = null;
        protected static IConsole sConsole = null;
        protected static IMachine sMachine = null;

        /// <summary>
        /// Location of the image archive
        /// </summary>
        private static string sImagePath;
        internal static string sImageName;        

        /// <summary>
        /// Extract Destination path for image and VM file
        /// </summary>
        private static string sDestPath;

        /// <summary>
        /// It will keep path of the data dir which will either be same as registry value or one set from argument
        /// </summary>
        private static string sDataDir;

        private static string sMD5;

        internal static void InitProperties(Opt opt)
        {
            sImagePath = opt.path;
            sImageName = opt.imageName;
            sMD5 = opt.md5;

            if (string.IsNullOrEmpty(opt.destPath))
            {
                sDestPath = Path.Combine(RegistryStrings.DataDir, sImageName);
                sDataDir = RegistryStrings.DataDir;
            }
            else
            {
                sDestPath = Path.Combine(opt.destPath, sImageName);
                sDataDir = opt.destPath;
            }
        }

        private static bool Init()
        {
            Console.WriteLine("Init virtualbox client");
            try
            {
                if (sVirtualBox == null)
                {
                    sVirtualBoxClient = new VirtualBoxClientClass();
                    sVirtualBox = sVirtualBoxClient.VirtualBox;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Virtual box init failed, error : {0}", ex.ToString());
                try
                {
                    ComRegistration.Register();
                    Console.WriteLine("Retrying to init VBox");
                    if (sVirtualBox == null)
                    {
                        sVirtualBoxClient = new VirtualBoxClientClass();
                        sVirtualBox = sVirtualBoxClient.VirtualBox;
                    }
                }
                catch (Exception virtualBoxEx)
                {
                    Console.WriteLine("Virtual box init failed, error : {0}", virtualBoxEx.ToString());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// This moves the oem.cfg from the sys folder to the data folder.
        /// </summary>
        private static void MoveOemCfg()
        {
            try
            {
                string path = Path.Combine(sDestPath, "oem_" + sImageName + ".cfg");

                string newpath = Path.Combine(RegistryManager.Instance.DataDir, "oem_" + sImageName + ".cfg");
                Console.WriteLine(path + "  " + newpath);
                if (File.Exists(path))
                {
                    if (File.Exists(newpath))
                    {
                        File.Delete(newpath);
                    }
                    File.Move(path, newpath);
                }
                else
                {
                    Logger.Warning("File does not exist: {0}", path);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Error in copying oem.cfg. Ex:  " + ex?.ToString());
            }
        }

        /// <summary>
        /// Function to extract the Android.bstk and USERDATASTORE.VDI files from the 7z archive
        /// </summary>
        internal static bool ExtractImage()
        {
            Console.WriteLine("In ExtractImage");
            int ret = Utils.Extract7Zip(sImagePath, sDestPath);
            Console.WriteLine("Exctracting ret: {0}", ret);
            if (ret != 0)
            {
                return false;
            }
            MoveOemCfg();
            
            return true;
        }

        private static bool PrepareVMConfigs()
        {
            return BuildVBoxConfig(sImageName);
        }

        internal static int InstallImage()
        {
            if (!ExtractImage())
            {
                Console.WriteLine("Unable to ExtractImage");
                return (int)InstallImageCodes.EXTRACT_ISO_FAILED;
            }

            if (PrepareVMConfigs() == false)
            {
                Console.WriteLine("Error in creating configs from template");
                return (int)InstallImageCodes.CREATE_BSTK_FAILED;
            }
            
            if(RegisterMachine() == false)
            {
                return (int)InstallImageCodes.REGISTER_VM;
            }
			
			string vmName = RegistryManager.Instance.VmList.FirstOrDefault();

            if (CopyVMRegistry(sImageName, vmName) == false)
            {
                Console.WriteLine("Some Error while copying registry");
            }

            AddVmNameToVmList(sImageName);

            return (int)InstallImageCodes.SUCCESS;
        }

        internal static bool CreateVmRegistry(String imageName, string baseImageName)
        {
            if(CopyVMRegistry(imageName, baseImageName) == false)
            {
                return false;
            }

            AddVmNameToVmList(imageName);

            return true;
        }

        public static void AddVmNameToVmList(string vmName)
        {
            HyperVManager.AddVmNameToVmList(vmName);
        }

        internal static bool RegisterVm(string imagePath, string imageName)
        {
            if (!Init()) return false;
            IMachine machine = null;
            try
            {
                string bstkFile = Path.Combine(imagePath, sImageName + ".bstk");
                machine = sVirtualBox.OpenMachine(bstkFile);
                sVirtualBox.RegisterMachine(machine);
                Console.WriteLine("Registering vm {0} successful", imageName);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to register a VM {0}", imageName);
                Console.WriteLine("Unable to register a VM {0}", imageName);
                Console.WriteLine(ex.ToString());
            }
            return false;
        }

        private static bool RegisterMachine()
        {
            return RegisterVm(Path.Combine(RegistryStrings.DataDir, sImageName), sImageName);
        }

        /// <summary>
        /// Writes the vm config from its template
        /// </summary>
        public static bool InstallVmConfig(string imageName)
        {
            Console.WriteLine("InstallVmConfig()");
            string installDir = RegistryStrings.InstallDir;
            string dataDir = RegistryStrings.DataDir;

            string dstFile = Path.Combine(sDestPath, imageName + ".bstk");
            string srcFile = Path.Combine(sDestPath, "Android.bstk.in");

            string s = null;

            // Read the entire source file.
            try
            {
                using (StreamReader sr = new StreamReader(srcFile))
                {
                    s = sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot read '" + srcFile + "': " + e);
                return false;
            }

            // Do the replace.
			//NOTE: We dont use RegistryStrings.BstkDir as it would have been possibly got overwritten during the oem installation
            s = s.Replace("@@HD_VDES_SERVICE_DLL_PATH@@", SecurityElement.Escape(Path.Combine(installDir, "HD-Vdes-Service.dll")));

            // add Documents and Pictures folder as shared folder for VM.
            string strMyDocumentFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!string.IsNullOrEmpty(strMyDocumentFolderPath))
            {
                string strMyDocument = @"<SharedFolder name=""Documents"" hostPath=""" + SecurityElement.Escape(strMyDocumentFolderPath) + @""" writable=""true"" autoMount=""false""/>";
                s = s.Replace("@@USER_DOCUMENTS_FOLDER@@", strMyDocument);
            }
            else
            {
                s = s.Replace("@@USER_DOCUMENTS_FOLDER@@", "");
            }
            
            string strMyPictureFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (!string.IsNullOrEmpty(strMyPictureFolderPath))
            {
                string strMyPicture = @"<SharedFolder name=""Pictures"" hostPath=""" + SecurityElement.Escape(strMyPictureFolderPath) + @""" writable=""true"" autoMount=""false""/>";
                s = s.Replace("@@USER_PICTURES_FOLDER@@", strMyPicture);
            }
            else
            {
                s = s.Replace("@@USER_PICTURES_FOLDER@@", "");
            }

            s = s.Replace("@@INPUT_MAPPER_FOLDER@@", SecurityElement.Escape(Path.Combine(dataDir, @"UserData\InputMapper")));
            s = s.Replace("@@BST_SHARED_FOLDER@@", SecurityElement.Escape(Path.Combine(dataDir, @"UserData\SharedFolder")));
            s = s.Replace("@@BST_VM_MEMORY_SIZE@@", SecurityElement.Escape(Utils.GetAndroidVMMemory(true).ToString()));

            // Write the file out again.
            // NOTE: We use XmlDocument to write the file out in Xml format
            // This will avoid lot of bad formattings issues like \t\t etc :)
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(s);
                doc.Save(dstFile);
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot write '" + dstFile + "': " + e);
                return false;
            }
            return true;
        }

        private static bool BuildVBoxConfig(String imageName)
        {
            if (InstallVmConfig(imageName))
            {
                String xmlConfigPath = Path.Combine(sDestPath, imageName + ".bstk");

                string xml = File.ReadAllText(xmlConfigPath);

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(xml);

                XmlNamespaceManager xnm = new XmlNamespaceManager(xmlDocument.NameTable);
                xnm.AddNamespace("bstk", "http://www.virtualbox.org/");

                XmlNode machineNode = xmlDocument.SelectSingleNode("descendant::bstk:Machine",
                                                                   xnm);
                machineNode.Attributes["name"].Value = imageName;
                xmlDocument.Save(xmlConfigPath);
                return true;
            }
            return false;
        }

        private static bool CopyVMRegistry(String imageName, String copyFromVm)
        {
            Console.WriteLine("In CopyVMRegistry imageName is " + imageName + " copyFromVm is " + copyFromVm);
            
            try
            {
                using (RegistryKey srcKey = Registry.LocalMachine.OpenSubKey(RegistryManager.Instance.Guest[copyFromVm].AndroidKeyPath))
                using (RegistryKey desKey = Registry.LocalMachine.CreateSubKey(RegistryManager.Instance.BaseKeyPath + "\\Guests\\" + imageName))
                {
                    RecursiveRegistryCopy(srcKey, desKey);
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in Registry Copy: {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Recursive register copy.
        /// </summary>
        private static void RecursiveRegistryCopy(RegistryKey srcKey, RegistryKey desKey)
        {
            foreach (string itemName in srcKey.GetValueNames())
            {
                object value = srcKey.GetValue(itemName);
                Console.WriteLine(string.Format("Copying key: {0}, value: {1}", itemName, value));
                desKey.SetValue(itemName, value, srcKey.GetValueKind(itemName));
            }
            foreach (string item in srcKey.GetSubKeyNames())
            {
                Console.WriteLine("Opening SubKey {0}", item);
                using (RegistryKey srcSubKey = srcKey.OpenSubKey(item, false))
                {
                    RegistryKey newsubKey = desKey.CreateSubKey(item);
                    RecursiveRegistryCopy(srcSubKey, newsubKey);
                    newsubKey.Close();
                    srcSubKey.Close();
                }
            }
        }
    }
}
