namespace BrilaLix.InstallImage
{
    /// <summary>
    /// The operation word, args[0] of the command line.
    /// </summary>
    public enum ImageOperation
    {
        RegisterVM,
        CreateVMRegistry,
        ExtractImage,
        InstallImage
    }
}
