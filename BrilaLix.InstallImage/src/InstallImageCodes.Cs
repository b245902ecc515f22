namespace BrilaLix.InstallImage
{
    /// <summary>
    /// HD-InstallImage's exit codes.
    /// </summary>
    public enum InstallImageCodes
    {
        SUCCESS = 0,
        INVALID_CMD = 1,
        INVALID_PARAMS = 2,
        ANOTHER_INSTANCE_RUNNING = 3,
        EXTRACT_ISO_FAILED = 4,
        CREATE_BSTK_FAILED = 5,
        REGISTER_VM = 6,
        NO_IMAGE_FOLDER = 7,
        NO_OEM_CONF_FILE = 8,
        UNHANDLED_EXCEPTION = 9
    }
}
