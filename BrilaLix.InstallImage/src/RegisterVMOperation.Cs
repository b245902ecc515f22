using System;
using System.IO;
using BrilaLix.Common;

namespace BrilaLix.InstallImage
{
    /// <summary>
	/// Register operation
	/// </summary>
    public class RegisterVMOperation : IImageOperation
    {
        public void PerformOperation(Opt opt)
        {
            if (string.IsNullOrEmpty(opt.imageFolder) || string.IsNullOrEmpty(opt.imageName))
            {
                Environment.Exit(-8);
            }

            if (Directory.Exists(opt.imageFolder))
            {
                InstallImageManager.sImageName = opt.imageName;

                //Register VM
                if(InstallImageManager.RegisterVm(opt.imageFolder, opt.imageName))
                {
				    Environment.Exit((int)InstallImageCodes.SUCCESS);
				}
                else
                {
				    Environment.Exit((int)InstallImageCodes.REGISTER_VM);
				}
            }
            else
            {
                Environment.Exit((int)InstallImageCodes.NO_IMAGE_FOLDER);
            }
        }
    }
}
