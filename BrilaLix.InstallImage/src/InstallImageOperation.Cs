using System;
using BrilaLix.Common;

namespace BrilaLix.InstallImage
{
    public class InstallImageOperation : IImageOperation
    {
        public void PerformOperation(Opt opt)
        {
            if (string.IsNullOrEmpty(opt.path) && string.IsNullOrEmpty(opt.imageName))
            {
                Logger.Error("No/invalid arguments given. Exiting");
                Console.WriteLine("HD-InstallImage InstallImage -imageName <image> -path <fullPath>");
                Environment.Exit((int)InstallImageCodes.INVALID_PARAMS);
            }

            InstallImageManager.InitProperties(opt);

            int ret = InstallImageManager.InstallImage();
            if(ret == (int)InstallImageCodes.SUCCESS)
            {
                Console.WriteLine("Image installed successfully");
            }
            else
            {
                Console.WriteLine("Failure in installation" + (InstallImageCodes)ret);
            }
            Environment.Exit(ret);
        }
    }
}
