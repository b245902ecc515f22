using BrilaLix.Common;

namespace BrilaLix.InstallImage
{
    /// <summary>
    /// Image operation interface
    /// </summary>
    public interface IImageOperation
    {
        /// <summary>
        /// Perform operation on image
        /// </summary>
        void PerformOperation(Opt opt);
    }
}
