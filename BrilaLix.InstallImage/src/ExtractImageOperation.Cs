using System;
using BrilaLix.Common;

namespace BrilaLix.InstallImage
{
    public class ExtractImageOperation : IImageOperation
    {
        public void PerformOperation(Opt opt)
        {
            if (string.IsNullOrEmpty(opt.path) && string.IsNullOrEmpty(opt.imageName))
            {
                Logger.Error("No/invalid arguments given. Exiting");
                Environment.Exit((int)InstallImageCodes.INVALID_PARAMS);
            }

            InstallImageManager.InitProperties(opt);
            InstallImageManager.ExtractImage();
        }
    }
}
