using BrilaLix.Common;

namespace BrilaLix.InstallImage
{
    /// <summary>
    /// Image operation factory interface
    /// </summary>
    public interface IImageFactory
    {
        /// <summary>
        /// Get implementation of IImageOperation corresponding to the image operation requested
        /// </summary>
        /// <param name="imageOperation"></param>
        IImageOperation GetImageOperation(ImageOperation imageOperation);
    }
}
