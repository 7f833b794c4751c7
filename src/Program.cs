using System;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// `--package-check OUT` runs the self-check and exits with its result. Anything else opens the
    /// panel, restoring a remembered sign-in.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--package-check") return PackageCheck.Run(args[1]);
        Application.EnableVisualStyles();
        Application.Run(new BattlePanel(true));
        return 0;
    }
}
