// Stand-in for Windows Installer's msiexec.exe, so that the service's installs run under Mono.
// For "msiexec /i <package> ..." it does the one part of an install that the service relies on:
// it writes the package's file version as BuildNo under the key that UpiHelper reads, and exits 0.
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Stubs.Msiexec
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string package = args[Array.IndexOf(args, "/i") + 1];
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Hosting Controller\"))
            {
                key.SetValue("BuildNo", FileVersionInfo.GetVersionInfo(package).FileVersion);
            }
            return 0;
        }
    }
}
