using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Reaches the panel's private members, as PackageCheck does, and runs the stand-ins from stubs/.
/// </summary>
internal static class Lab
{
    internal static T Get<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    internal static void Call(object owner, string name, params object[] args)
    {
        owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
    }

    internal static string Stubs
    {
        get
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs");
        }
    }

    internal static Process Run(string stub, string args)
    {
        return Process.Start(new ProcessStartInfo(Path.Combine(Stubs, stub), args) { UseShellExecute = false, RedirectStandardOutput = true });
    }

    /// <summary>
    /// The lab folder that the panel's tick looks in, made afresh with a running game; Dispose
    /// ends the game and removes the folder.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        internal readonly string Root = FiveMatchTelemetry.Root(Application.StartupPath);
        internal readonly int Pid;
        internal Game()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            using (Process make = Run("five-lab", "\"" + Root + "\"")) { Pid = int.Parse(make.StandardOutput.ReadLine()); make.WaitForExit(); }
            // The log must be newer than the game's start, which /proc gives in whole ticks.
            Thread.Sleep(50);
        }
        internal void Log(string lines) { File.AppendAllText(Path.Combine(Root, "qa-offline-five.log"), lines.Replace(";", "\n") + "\n"); }
        public void Dispose()
        {
            try { Process.GetProcessById(Pid).Kill(); } catch (ArgumentException) { }
            Directory.Delete(Root, true);
        }
    }
}
