// Stand-in for PrivoTix's apps and setups, built with Mono's mcs by serve.sh (its version comes from a
// generated one-line file, so one source gives every version the site serves).
//   Sample.exe [args]    the app: appends one line recording the start to "<exe path>.starts", exits.
//   Sample.exe /install  the setup: copies itself to %LOCALAPPDATA%\Programs\PrivoTix Sample and writes
//                        its HKCU Uninstall key PrivoTixSample.
//   Sample.exe /uninstall  removes that folder and key. It writes nothing to the console.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

static class Sample
{
    const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PrivoTixSample";

    static int Main(string[] args)
    {
        string self = Assembly.GetEntryAssembly().Location;
        string version = FileVersionInfo.GetVersionInfo(self).FileVersion;
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     "Programs", "PrivoTix Sample");
        string installed = Path.Combine(folder, "Sample.exe");
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";

        if (mode == "/install")
        {
            Directory.CreateDirectory(folder);
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(installed)))
                File.Copy(self, installed, true);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("DisplayName", "PrivoTix Sample");
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", "PrivoTix");
                key.SetValue("InstallLocation", folder);
                key.SetValue("UninstallString", "\"" + installed + "\" /uninstall");
            }
            return 0;
        }
        if (mode == "/uninstall")
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            return 0;
        }

        string line = DateTime.Now.ToString("s") + " start " + version;
        foreach (string a in args) line += " \"" + a + "\"";
        File.AppendAllText(self + ".starts", line + Environment.NewLine);
        return 0;
    }
}
