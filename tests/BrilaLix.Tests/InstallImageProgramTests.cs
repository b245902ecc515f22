/*
 * Drives the image installer through InstallImageRun, one Run call per operation word followed by
 * its -name value options. Each test checks the return code, files under the run's data and home
 * folders, registry values and the log. Most tests start from RunWithBaseGuest, which gives the
 * run an Android guest to copy and a 7z archive of an image. The failure cases also check that
 * VmList is left as it was.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using BrilaLix.InstallImage;
using Xunit;

namespace BrilaLix.Tests
{
    public class InstallImageProgramTests
    {
        private const string Template =
            "<VirtualBox xmlns=\"http://www.virtualbox.org/\"><Machine name=\"Template\">" +
            "<Memory RAMSize=\"@@BST_VM_MEMORY_SIZE@@\"/><Folders>@@USER_DOCUMENTS_FOLDER@@@@USER_PICTURES_FOLDER@@" +
            "<SharedFolder name=\"a\" hostPath=\"@@INPUT_MAPPER_FOLDER@@\"/><SharedFolder name=\"b\" hostPath=\"@@BST_SHARED_FOLDER@@\"/>" +
            "</Folders><ExtraDataItem value=\"@@HD_VDES_SERVICE_DLL_PATH@@\"/></Machine></VirtualBox>";

        private static readonly string BaseGuest = InstallImageRun.BaseKey + @"\Guests\Android";

        /// <summary>
        /// A run whose VM list holds Android, with a guest key of its own, and an image archive.
        /// </summary>
        private static InstallImageRun RunWithBaseGuest(out string archive, bool withTemplate = true)
        {
            // The VmList, a boot line and one Config port give the copied guest key something to
            // check.
            InstallImageRun run = new InstallImageRun();
            run.SetValue(InstallImageRun.BaseKey, "VmList", new[] { "Android" });
            run.SetValue(BaseGuest, "BootParameters", "fps=60");
            run.SetValue(BaseGuest + @"\Config", "bstandroidport", 9999);
            string src = Path.Combine(run.Root, "src");
            Directory.CreateDirectory(src);
            if (withTemplate)
            {
                File.WriteAllText(Path.Combine(src, "Android.bstk.in"), Template);
            }
            // The image's OEM config, named oem_<image>.cfg, which installation moves into the
            // data folder.
            File.WriteAllText(Path.Combine(src, "oem_N.cfg"), "IsResetSigninRegistryForFreshVM=1");
            File.WriteAllText(Path.Combine(src, "Root.vhd"), "disk");
            archive = Path.Combine(run.Root, "image.7z");
            // Run in src with "." so files sit at the archive's root and extract straight into the
            // image folder; -bso0 silences 7z, and WaitForExit lets the archive finish first.
            Process.Start(new ProcessStartInfo("7z", "a -bso0 \"" + archive + "\" .") { WorkingDirectory = src, UseShellExecute = false }).WaitForExit();
            return run;
        }

        [Fact]
        public void StartsWithoutOperationAndFailsOnUnknownOneBothInItsLog()
        {
            InstallImageRun run = new InstallImageRun();

            // With no operation word, the run does nothing and returns 0.
            Assert.Equal(0, run.Run());
            Assert.Equal((int)InstallImageCodes.UNHANDLED_EXCEPTION, run.Run("NoSuchOperation"));

            string log = run.Log;
            // Both runs log the start line, the failing one too, and the failure logs the
            // enum-parse message for the unknown word.
            Assert.Equal(2, Regex.Matches(log, "INFO Image installation started").Count);
            Assert.Contains("Requested value 'NoSuchOperation' was not found", log);
        }

        [Fact]
        public void InstallImageExtractsWritesRegistersAndListsTheImage()
        {
            InstallImageRun run = RunWithBaseGuest(out string archive);

            Assert.Equal(0, run.Run("InstallImage", "-imageName", "N", "-path", archive));

            string imageDir = Path.Combine(run.DataDir, "N");
            Assert.True(File.Exists(Path.Combine(imageDir, "Root.vhd")));
            Assert.True(File.Exists(Path.Combine(run.DataDir, "oem_N.cfg")));
            // The OEM config is moved out of the image folder, not copied.
            Assert.False(File.Exists(Path.Combine(imageDir, "oem_N.cfg")));
            string bstk = File.ReadAllText(Path.Combine(imageDir, "N.bstk"));
            // No placeholder is left, and the XML still parses with the machine renamed to N.
            Assert.DoesNotContain("@@", bstk);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(bstk);
            Assert.Equal("N", doc.DocumentElement["Machine"].GetAttribute("name"));
            // Registration appends "name<TAB>settings file" to .bstk-machines in the run's home
            // folder.
            Assert.Contains("N\t" + Path.Combine(imageDir, "N.bstk"), File.ReadAllText(Path.Combine(run.HomeDir, ".bstk-machines")));
            // The base guest's keys are copied under the new image's name.
            Assert.Equal(9999, run.GetValue(InstallImageRun.BaseKey + @"\Guests\N\Config", "bstandroidport"));
            Assert.Equal(new[] { "Android", "N" }, run.GetValue(InstallImageRun.BaseKey, "VmList"));
            Assert.Contains("Image installed successfully", run.Log);
        }

        [Fact]
        public void InstallImageFailsOnDamagedArchiveAndOnMissingTemplate()
        {
            InstallImageRun run = RunWithBaseGuest(out string archive, withTemplate: false);
            string damaged = Path.Combine(run.Root, "damaged.7z");
            File.WriteAllText(damaged, "not an archive");

            // A file that is not an archive fails at extraction; an archive without
            // Android.bstk.in fails when the .bstk is written.
            Assert.Equal((int)InstallImageCodes.EXTRACT_ISO_FAILED, run.Run("InstallImage", "-imageName", "D", "-path", damaged));
            Assert.Equal((int)InstallImageCodes.CREATE_BSTK_FAILED, run.Run("InstallImage", "-imageName", "N", "-path", archive));
            // Neither failure adds an entry to VmList.
            Assert.Equal(new[] { "Android" }, run.GetValue(InstallImageRun.BaseKey, "VmList"));
        }

        [Fact]
        public void ExtractImageExtractsAndMovesTheOemConfigOnly()
        {
            InstallImageRun run = RunWithBaseGuest(out string archive);

            Assert.Equal(0, run.Run("ExtractImage", "-imageName", "N", "-path", archive));

            Assert.True(File.Exists(Path.Combine(run.DataDir, "N", "Android.bstk.in")));
            Assert.True(File.Exists(Path.Combine(run.DataDir, "oem_N.cfg")));
            // ExtractImage stops after extracting and moving the OEM config: no .bstk and no
            // VmList entry.
            Assert.False(File.Exists(Path.Combine(run.DataDir, "N", "N.bstk")));
            Assert.Equal(new[] { "Android" }, run.GetValue(InstallImageRun.BaseKey, "VmList"));
        }

        [Fact]
        public void RegisterVMRegistersOnceAndNeedsTheFolder()
        {
            InstallImageRun run = new InstallImageRun();
            string imageDir = Path.Combine(run.DataDir, "N");
            Directory.CreateDirectory(imageDir);
            File.WriteAllText(Path.Combine(imageDir, "N.bstk"), Template.Replace("Template", "N"));

            Assert.Equal(0, run.Run("RegisterVM", "-imageFolder", imageDir, "-imageName", "N"));
            Assert.Contains("N\t", File.ReadAllText(Path.Combine(run.HomeDir, ".bstk-machines")));
            // Registering the same name again returns REGISTER_VM, and a folder that does not
            // exist returns NO_IMAGE_FOLDER.
            Assert.Equal((int)InstallImageCodes.REGISTER_VM, run.Run("RegisterVM", "-imageFolder", imageDir, "-imageName", "N"));
            Assert.Equal((int)InstallImageCodes.NO_IMAGE_FOLDER, run.Run("RegisterVM", "-imageFolder", Path.Combine(run.Root, "none"), "-imageName", "N"));
        }

        [Fact]
        public void CreateVMRegistryCopiesTheBaseGuestAndFailsWithoutIt()
        {
            InstallImageRun run = RunWithBaseGuest(out _);

            Assert.Equal(0, run.Run("CreateVMRegistry", "-imageName", "N", "-baseImageName", "Android"));
            // Both the guest key's own value and its Config subkey are copied.
            Assert.Equal("fps=60", run.GetValue(InstallImageRun.BaseKey + @"\Guests\N", "BootParameters"));
            Assert.Equal(9999, run.GetValue(InstallImageRun.BaseKey + @"\Guests\N\Config", "bstandroidport"));
            Assert.Equal(new[] { "Android", "N" }, run.GetValue(InstallImageRun.BaseKey, "VmList"));

            // A base image with no guest key returns NO_OEM_CONF_FILE and leaves VmList unchanged.
            Assert.Equal((int)InstallImageCodes.NO_OEM_CONF_FILE, run.Run("CreateVMRegistry", "-imageName", "M", "-baseImageName", "Missing"));
            Assert.Equal(new[] { "Android", "N" }, run.GetValue(InstallImageRun.BaseKey, "VmList"));
        }
    }
}
