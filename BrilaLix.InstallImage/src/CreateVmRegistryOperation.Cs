using System;
using BrilaLix.Common;

namespace BrilaLix.InstallImage
{
    public class CreateVMRegistryOperation : IImageOperation
    {
        public void PerformOperation(Opt opt)
        {
            if (string.IsNullOrEmpty(opt.imageName) && string.IsNullOrEmpty(opt.baseImageName))
            {
                Logger.Info("Please enter correct arguments");
                Environment.Exit((int)InstallImageCodes.INVALID_CMD);
            }

            if (InstallImageManager.CreateVmRegistry(opt.imageName, opt.baseImageName))
            {
                Logger.Info("Error in creating vm registry");
                Environment.Exit((int)InstallImageCodes.SUCCESS);
            }
            else
            {
                Environment.Exit((int)InstallImageCodes.NO_OEM_CONF_FILE);
            }
        }
    }
}
