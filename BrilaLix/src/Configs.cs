/*
 * Resolves install-relative folder paths, an engine name, a window title and a UI font name from
 * the application's base directory, the registry and the installed fonts. Most getters compute
 * their value on the first call and cache it in a static field, so later calls return that first
 * result without checking again.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

public class Configs
{
    private static string mProgramDir = "";
    private static string mProgramDataDir = "";

    public static string getProgamDataDir()
    {
        if (String.IsNullOrEmpty(mProgramDataDir))
        {
            // Because "Deploy" and any trailing backslash are removed before "\Data" is appended,
            // a base of C:\X\Deploy\ resolves to C:\X\Data. Replace removes every "Deploy" in the
            // path, not only the last folder.
            mProgramDataDir = AppDomain.CurrentDomain.BaseDirectory.Replace("Deploy", "").TrimEnd('\\') + "\\Data";
        }
        return mProgramDataDir;
    }

    public static string getProgramDir()
    {
        if (String.IsNullOrEmpty(mProgramDir))
        {
            mProgramDir = AppDomain.CurrentDomain.BaseDirectory.Replace("Deploy", "").TrimEnd('\\') + "\\Engine";
        }
        return mProgramDir;
    }

    public static string CORE_SERVICE = "com.fiftyone/com.fiftyone.module.service.CoreService";

    private static string mEngineName = "";

    public static string getEngineName()
    {
        if (String.IsNullOrEmpty(mEngineName))
        {
            try
            {
                String[] folders = AppDomain.CurrentDomain.BaseDirectory.Split('\\');
                // A base such as C:\A\Eng\bin\ splits into five parts, the last one empty because
                // of the trailing backslash, so Length - 3 picks "Eng".
                mEngineName = folders[folders.Length - 3];
            }
            catch (Exception)
            {
                // A path too shallow for that index throws, and this fallback is returned without
                // being cached, so the next call tries again.
                return "51mnq_0001";
            }
        }
        return mEngineName;
    }
    private static string mVmNameId = "";
    private static string DEFAULT_TITLE = "烈风版";
    public static string getEngineTitle(RegistryKey registryKey)
    {
        if (registryKey != null)
        {
            // A missing value yields the default, and the check below also maps an empty stored
            // title to it.
            string result = (string)registryKey.GetValue("Title", DEFAULT_TITLE);
            if (!String.IsNullOrEmpty(result))
            {
                return result;
            }
            return DEFAULT_TITLE;
        }
        return DEFAULT_TITLE;
    }

    internal static string getVmNameId()
    {
        if (String.IsNullOrEmpty(mVmNameId))
        {
            mVmNameId = getVmName();
        }
        return mVmNameId;
    }

    internal static string getVmName()
    {
        return "Android";
    }

    private static String gFontName = null;
    public static String FontName
    {
        get
        {
            if (gFontName == null)
            {
                gFontName = GetSystemFontName();
            }
            return gFontName;
        }
    }

    public static String GetSystemFontName()
    {
        try
        {
            // Creating the family only probes that the font is installed (a missing one throws,
            // where a Font would be given a substitute); the object itself is disposed at once.
            new System.Drawing.FontFamily("微软雅黑").Dispose();
            return "微软雅黑";
        }
        catch (Exception)
        {
            return new System.Windows.Forms.Label().Font.Name;
        }
    }
}
