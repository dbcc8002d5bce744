// Stand-in for the .NET desktop runtime and WebView2 installers: prints its arguments, records the
// version in its file name (name-VERSION.exe) where the real installer records it, and exits 0.
using System;
using System.IO;
using Microsoft.Win32;

namespace Stubs.Installer
{
    static class Program
    {
        static int Main(string[] args)
        {
            var arguments = string.Join(" ", args);
            Console.WriteLine($"Installer stand-in: {arguments}");

            var name = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            var version = name.Substring(name.LastIndexOf('-') + 1);
            if (arguments.Contains("/norestart"))
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App"))
                {
                    key.SetValue(version, 1);
                }
            }
            else
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
                {
                    key.SetValue("pv", version);
                }
            }
            return 0;
        }
    }
}
