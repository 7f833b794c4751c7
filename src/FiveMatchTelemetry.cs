/*
 * Reads the current match state from a log that a game process writes beside itself. Root finds
 * the game directory from an embedded relative path, and IsExecutable and IsCurrent test a process
 * against that directory. Read returns an empty Frame unless the PID file names this process and
 * the log is newer than its start. Otherwise it passes the head and tail of the log to Parse.
 * Parse folds the pipe-separated records, in file order, into one Frame whose spawned heroes are
 * keyed by slot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

internal static class FiveMatchTelemetry
{
    internal static string Root(string panelDirectory)
    {
        // A blank embedded path gives null, which makes IsExecutable false for every process;
        // otherwise the relative path is resolved against the panel directory.
        string path = EmbeddedAssets.Text("five-lab-path.txt").Trim();
        if (path.Length == 0) return null;
        return Path.GetFullPath(Path.Combine(panelDirectory, path));
    }

    internal static bool IsExecutable(string executable, string root)
    {
        return root != null && string.Equals(executable, Path.Combine(root, @"core\7fsanguo.exe"), StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsCurrent(string root, Process process)
    {
        string pidPath = Path.Combine(root, "qa-pid.txt");
        int pid;
        // The PID file must exist and hold exactly this process's id, so a log left by an earlier
        // run is not read as current.
        return File.Exists(pidPath) && int.TryParse(File.ReadAllText(pidPath, Encoding.ASCII).Trim(), out pid) && pid == process.Id;
    }

    internal static Frame Read(string root, Process process)
    {
        Frame frame = new Frame();
        string path = Path.Combine(root, "qa-offline-five.log");
        if (!IsCurrent(root, process) || !File.Exists(path)) return frame;
        frame.LastWriteUtc = File.GetLastWriteTimeUtc(path);
        // A log last written more than a second before the process started belongs to an older
        // run, so the frame then carries only its timestamp.
        if (frame.LastWriteUtc < process.StartTime.ToUniversalTime().AddSeconds(-1)) return frame;
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            long length = stream.Length;
            // Small logs are parsed whole, and 73728 is the sum of the two chunks used otherwise:
            // the first 8192 bytes, so early SPAWN records that STATE records depend on are still
            // seen, then the last 65536; records between the two are never parsed.
            if (length <= 73728)
                Parse(frame, Chunk(stream, (int)length), false);
            else
            {
                Parse(frame, Chunk(stream, 8192), false);
                stream.Position = length - 65536;
                // The tail starts at an arbitrary byte, so its first line is partial and is
                // skipped.
                Parse(frame, Chunk(stream, 65536), true);
            }
        }
        return frame;
    }

    private static string Chunk(Stream stream, int count)
    {
        byte[] data = new byte[count];
        int offset = 0, read;
        while (offset < count && (read = stream.Read(data, offset, count - offset)) > 0) offset += read;
        return Encoding.UTF8.GetString(data, 0, offset);
    }

    private static bool Number(string value, out int n)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
    }

    private static void Parse(Frame frame, string text, bool skipFirst)
    {
        string[] lines = text.Split('\n');
        // The piece after the final newline is dropped, since it may be a line still being written
        // or one cut off at the chunk boundary.
        for (int i = skipFirst ? 1 : 0; i < lines.Length - 1; i++)
        {
            string[] f = lines[i].TrimEnd('\r').Split('|');
            long sample;
            if (f.Length < 2 || !long.TryParse(f[0], NumberStyles.None, CultureInfo.InvariantCulture, out sample)) continue;
            int slot, template, id, x, y, hp, participants;
            switch (f[1])
            {
                case "READY": frame.Ready = true; break;
                case "SPAWN":
                    // Only the first SPAWN for each slot from 11 to 15 is kept, and only when
                    // field 7 is 2 and field 8 is 0 or 1.
                    if (f.Length >= 10 && f[7] == "2" && (f[8] == "1" || f[8] == "0") && Number(f[2], out slot) && slot >= 11 && slot <= 15 && Number(f[3], out template) && Number(f[4], out id) && Number(f[5], out x) && Number(f[6], out y) && !frame.Heroes.ContainsKey(slot))
                        frame.Heroes.Add(slot, new Hero { Slot = slot, Template = template, Id = id, X = x, Y = y, HasPosition = true });
                    break;
                case "STATE":
                    Hero observed;
                    // A STATE applies only to an already spawned hero with the same id and a newer
                    // sample, so older lines cannot move a hero back.
                    if (f.Length >= 10 && Number(f[3], out slot) && frame.Heroes.TryGetValue(slot, out observed) && Number(f[2], out id) && id == observed.Id && sample > observed.Sample && Number(f[4], out x) && Number(f[5], out y) && Number(f[7], out hp))
                    {
                        // Moved compares with the previous position only: a hero at (5, 7)
                        // reported again at (5, 7) becomes not moving.
                        observed.Moved = observed.HasPosition && (observed.X != x || observed.Y != y);
                        observed.X = x;
                        observed.Y = y;
                        observed.Hp = hp;
                        observed.Alive = f[6] == "true";
                        observed.Sample = sample;
                        observed.HasPosition = true;
                    }
                    break;
                case "ORDER":
                    if (f.Length >= 7 && Number(f[2], out id) && Number(f[4], out x) && Number(f[5], out y))
                        foreach (Hero candidate in frame.Heroes.Values)
                            if (candidate.Id == id && sample > candidate.OrderTick)
                            {
                                candidate.OrderTick = sample;
                                // Pursue orders get their own label and every other kind the
                                // alternative one, and a field 6 other than 1 appends an
                                // unconfirmed marker.
                                candidate.Order = (f[3] == "pursue" ? "追击" : "集合") + " (" + x + ", " + y + ")" + (f[6] == "1" ? "" : " · 未确认");
                                break;
                            }
                    break;
                // Later STOPPED and ERROR records overwrite earlier ones, so the last in the log
                // wins.
                case "STOPPED": frame.Stopped = true; frame.StopReason = f.Length >= 3 ? f[2] : null; break;
                case "AI_CONTROL":
                    // The participant count must lie between 0 and 20. An Ack of "-" keeps the
                    // previous Ack.
                    if (f.Length >= 6 && (f[2] == "auto" || f[2] == "on" || f[2] == "off") && Number(f[4], out participants) && participants >= 0 && participants <= 20)
                    {
                        frame.HasControl = true;
                        frame.Mode = f[2];
                        frame.ControlEnabled = f[3] == "1";
                        frame.Participants = participants;
                        if (f[5] != "-") frame.Ack = f[5];
                    }
                    break;
                case "ERROR": if (f.Length >= 3) frame.Error = f[2]; break;
            }
        }
    }

    internal sealed class Frame
    {
        internal DateTime LastWriteUtc;
        internal bool Ready, Stopped;
        internal string StopReason, Error;
        internal bool HasControl, ControlEnabled;
        internal int Participants;
        internal string Mode, Ack;
        internal readonly SortedDictionary<int, Hero> Heroes = new SortedDictionary<int, Hero>();
    }

    internal sealed class Hero
    {
        internal int Slot, Template, Id, X, Y, Hp;
        internal long Sample = -1, OrderTick = -1;
        internal bool Alive = true, HasPosition;
        internal bool Moved;
        internal string Order = "—";
        /// <summary>
        /// Checks run in priority order: stopped, then dead, then no STATE sample yet, then whether
        /// the last STATE changed position.
        /// </summary>
        internal string Status(bool stopped)
        {
            if (stopped) return "已结算停止";
            if (!Alive) return "已阵亡";
            if (Sample < 0) return "已生成";
            return Moved ? "移动中" : "未见移动";
        }
    }
}
