using BrilaLix.Common;

namespace BrilaLix.InstallImage {
    public class Opt : GetOpt {
        public string imageFolder = "";
        public string imageName;
        public string path;
        public string md5;
        public string destPath;
        public bool registerVm;
        public bool createVmRegistry;
        public string baseImageName;
        public bool extractImage;
    }
}
