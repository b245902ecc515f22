using BrilaLix.Common;

namespace BrilaLix.InstallImage
{
    public class ImageFactory : IImageFactory
    {
        public IImageOperation GetImageOperation(ImageOperation operation)
        {
            IImageOperation imageOperation = null;

            switch (operation)
            {
                case ImageOperation.RegisterVM:
                    imageOperation = new RegisterVMOperation();
                    break;

                case ImageOperation.CreateVMRegistry:
                    imageOperation = new CreateVMRegistryOperation();
                    break;

                case ImageOperation.ExtractImage:
                    imageOperation = new ExtractImageOperation();
                    break;

                case ImageOperation.InstallImage:
                    imageOperation = new InstallImageOperation();
                    break;

            }

            return imageOperation;
        }
    }
}
