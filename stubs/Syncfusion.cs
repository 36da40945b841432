// Stand-in for the package Syncfusion.Licensing, which no registry here serves: it records the
// key that the app registers and makes no statement about whether that key is valid.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static string RegisteredKey { get; private set; }

        public static void RegisterLicense(string key)
        {
            RegisteredKey = key;
        }
    }
}
