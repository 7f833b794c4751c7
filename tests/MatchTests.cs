using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class MatchTests
{
    [Fact]
    public void TickFindsTheGameAndWaitsForItsLog()
    {
        using (BattlePanel panel = new BattlePanel(false))
        {
            Label status = Lab.Get<Label>(panel, "status");
            Lab.Call(panel, "Tick");
            Assert.Equal("已登录，等待游戏启动…", status.Text);
            using (Lab.Game game = new Lab.Game())
            {
                Lab.Call(panel, "Tick");
                Assert.Contains("进程 " + game.Pid, status.Text);
                Assert.Equal(1, Lab.Get<TabControl>(panel, "pages").TabCount);
            }
        }
    }

    [Fact]
    public void ReadyLogOpensTheMatchTabThatOutlivesTheGame()
    {
        using (BattlePanel panel = new BattlePanel(false))
        using (Lab.Game game = new Lab.Game())
        {
            TabControl pages = Lab.Get<TabControl>(panel, "pages");
            game.Log("1|READY;2|AI_CONTROL|auto|1|2|ok");
            Lab.Call(panel, "Tick");
            Assert.Equal("对局", pages.TabPages[1].Text);
            Assert.StartsWith("对局进行中 · AI auto 已启用 · 2 名参与 · 回执 ok · 日志 ", Lab.Get<Label>(panel, "frameLine").Text);
            game.Log("3|ERROR|lag;4|STOPPED|settled");
            Lab.Call(panel, "Tick");
            Assert.StartsWith("已停止：settled · 错误：lag · AI auto", Lab.Get<Label>(panel, "frameLine").Text);
            Process.GetProcessById(game.Pid).Kill();
            Process.GetProcessById(game.Pid).WaitForExit();
            Lab.Call(panel, "Tick");
            Assert.Equal("游戏已退出，保留最后一局。", Lab.Get<Label>(panel, "status").Text);
            Assert.Equal(3, pages.TabCount);
        }
    }
}

/// <summary>
/// FiveMatchTelemetry.Read over a log of this test process, which the pid file names.
/// </summary>
public class TelemetryTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "syncer-log-" + Guid.NewGuid().ToString("N"));
    private readonly Process self = Process.GetCurrentProcess();

    public TelemetryTests()
    {
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "qa-pid.txt"), self.Id.ToString());
    }

    public void Dispose() { Directory.Delete(root, true); }

    private FiveMatchTelemetry.Frame Read(string lines)
    {
        File.WriteAllText(Path.Combine(root, "qa-offline-five.log"), lines.Replace(";", "\n"));
        return FiveMatchTelemetry.Read(root, self);
    }

    [Fact]
    public void SpawnTakesSlots11To15AndTheFirstLineWins()
    {
        FiveMatchTelemetry.Frame frame = Read("1|SPAWN|10|1|100|0|0|2|1|x;1|SPAWN|16|1|160|0|0|2|1|x;1|SPAWN|11|1|110|5|6|2|1|x;2|SPAWN|11|1|999|0|0|2|1|x;1|SPAWN|15|1|150|0|0|2|0|x;1|SPAWN|12|1|120|0|0|3|1|x;");
        Assert.Equal(new[] { 11, 15 }, frame.Heroes.Keys);
        Assert.Equal(110, frame.Heroes[11].Id);
        Assert.Equal("已生成", frame.Heroes[11].Status(false));
    }

    [Fact]
    public void StateAppliesOnlyNewerLinesOfTheSpawnedId()
    {
        FiveMatchTelemetry.Hero hero = Read("1|SPAWN|11|1|110|5|6|2|1|x;4|STATE|110|11|7|6|true|300|x|x;3|STATE|110|11|100|100|false|0|x|x;4|STATE|110|11|9|9|false|0|x|x;5|STATE|999|11|50|50|false|0|x|x;").Heroes[11];
        Assert.Equal(7, hero.X);
        Assert.Equal(300, hero.Hp);
        Assert.Equal("移动中", hero.Status(false));
        Assert.Equal("已结算停止", hero.Status(true));
        hero = Read("1|SPAWN|11|1|110|5|6|2|1|x;4|STATE|110|11|5|6|true|300|x|x;").Heroes[11];
        Assert.Equal("未见移动", hero.Status(false));
        hero = Read("1|SPAWN|11|1|110|5|6|2|1|x;4|STATE|110|11|5|6|false|0|x|x;").Heroes[11];
        Assert.Equal("已阵亡", hero.Status(false));
    }

    [Fact]
    public void OrderGoesToTheFirstHeroWithAnOlderOrder()
    {
        FiveMatchTelemetry.Frame frame = Read("1|SPAWN|12|1|7|0|0|2|1|x;1|SPAWN|13|1|7|0|0|2|1|x;5|ORDER|7|pursue|10|20|1;4|ORDER|7|gather|1|1|1;");
        Assert.Equal("追击 (10, 20)", frame.Heroes[12].Order);
        Assert.Equal("集合 (1, 1)", frame.Heroes[13].Order);
        frame = Read("1|SPAWN|12|1|7|0|0|2|1|x;6|ORDER|7|gather|3|4|0;");
        Assert.Equal("集合 (3, 4) · 未确认", frame.Heroes[12].Order);
    }

    [Fact]
    public void AiControlKeepsItsLimitsAndTheLastAck()
    {
        FiveMatchTelemetry.Frame frame = Read("1|AI_CONTROL|on|1|5|ok;2|AI_CONTROL|off|0|3|-;3|AI_CONTROL|auto|1|21|bad;4|AI_CONTROL|manual|1|2|bad;5|AI_CONTROL|auto|1|-1|bad;");
        Assert.True(frame.HasControl);
        Assert.Equal("off", frame.Mode);
        Assert.False(frame.ControlEnabled);
        Assert.Equal(3, frame.Participants);
        Assert.Equal("ok", frame.Ack);
    }

    [Fact]
    public void OnlyWholeLinesWithABareSampleCount()
    {
        FiveMatchTelemetry.Frame frame = Read("1|READY;+2|ERROR|signed; 3|ERROR|spaced;4|STOPPED|done;5|ERROR|half");
        Assert.True(frame.Ready && frame.Stopped);
        Assert.Equal("done", frame.StopReason);
        Assert.Null(frame.Error);
    }

    [Fact]
    public void LongLogReadsTheHeadAndTheTailAfterItsFirstLine()
    {
        StringBuilder log = new StringBuilder("1|SPAWN|11|1|110|5|6|2|1|x\n");
        while (log.Length < 20000) log.Append("2|PAD|....................................\n");
        log.Append("3|ERROR|middle\n");
        string tail = "9|STOPPED|cut\n5|STATE|110|11|70|60|true|300|x|x\n";
        tail = tail + new string('.', 65536 - tail.Length - 1) + "\n";
        while (log.Length < 80000) log.Append("2|PAD|....................................\n");
        // The tail window starts inside "19|STOPPED|cut", so that line is never read.
        FiveMatchTelemetry.Frame frame = Read(log.Append("1").Append(tail).ToString());
        Assert.Equal(70, frame.Heroes[11].X);
        Assert.False(frame.Stopped);
        Assert.Null(frame.Error);
    }

    [Fact]
    public void LogOfAnotherRunGivesAnEmptyFrame()
    {
        string path = Path.Combine(root, "qa-offline-five.log");
        File.WriteAllText(path, "1|READY\n");
        File.SetLastWriteTimeUtc(path, self.StartTime.ToUniversalTime().AddSeconds(-2));
        Assert.False(FiveMatchTelemetry.Read(root, self).Ready);
        File.WriteAllText(Path.Combine(root, "qa-pid.txt"), (self.Id + 1).ToString());
        Assert.False(Read("1|READY;").Ready);
    }
}
