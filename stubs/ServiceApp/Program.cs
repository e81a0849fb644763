// Stand-in for the vendor's ServiceApp installer (ServiceApp-win-Setup.exe), which is the vendor's own program and is
// not rebuilt here. It does only what the plug-in looks for afterwards (ServiceAppInstallHelper): it creates the
// HKCU Uninstall\ServiceApp key and exits 0. Under mono HKCU is kept under $HOME/.mono/registry.
using Microsoft.Win32;

namespace ServiceApp
{
    internal static class Program
    {
        private static int Main()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ServiceApp"))
                key.SetValue("DisplayName", "ServiceApp");
            return 0;
        }
    }
}
