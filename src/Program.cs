using System.Windows.Forms;
using PrivoTix.Launcher.Services;

namespace PrivoTix.Launcher;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        bool background = args.Contains("--background");
        // An update downloaded earlier (and refused then, or left for later) is put in place before anything is loaded.
        try
        {
            if (SelfManager.StagedVersion() != null) SelfManager.ApplyAndRestart(restart: background);
        }
        catch (Exception ex)
        {
            Log.Error("Staged launcher update not applied", ex);
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(background));
    }
}
