namespace BrilaLix.InstallImage
{
    public class Constants
    {
    }
}
