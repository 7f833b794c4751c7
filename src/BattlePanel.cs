using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using 同步器;

/// <summary>
/// The main window. It starts locked on the sign-in tab. Signing in, or a remembered sign-in,
/// unlocks it and starts the watch timer, which follows the five-hero lab's game, its QA log and
/// its scene.
/// </summary>
internal sealed class BattlePanel : Form
{
    private readonly TabControl pages = new TabControl { Dock = DockStyle.Fill };
    private readonly Timer watch = new Timer { Interval = 1000 };
    private readonly TextBox site = new TextBox { Dock = DockStyle.Fill }, account = new TextBox { Dock = DockStyle.Fill }, password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private readonly Button login = new Button { Text = "登录", AutoSize = true };
    private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolTip tip = new ToolTip();
    private readonly HeroPortraitCatalog portraits = new HeroPortraitCatalog(Application.StartupPath);
    private readonly HeroSkillCatalog skills = new HeroSkillCatalog(Application.StartupPath);
    private readonly OfflineMapTracks tracks = new OfflineMapTracks();
    private readonly List<HeroStripRow> rows = new List<HeroStripRow>();
    private TabPage match;
    private Label frameLine;
    private FlowLayoutPanel rowPanel;
    private OfflineHeroMap mini, large;
    private ComboBox avatarScale;
    private CheckBox panelData, showPortraits, showGoals, showCoordinates, showGoalCoordinates, showVitals, showSkills;
    private OfflineMapArt art;
    private string artProblem;
    private FiveMatchTelemetry.Frame frame;
    private HeroPosition.Scene scene;

    internal BattlePanel(bool restore)
    {
        Text = "同步器";
        Size = new Size(1180, 760);
        site.Text = CloudflareAuth.LoadSiteUrl();
        TableLayoutPanel form = new TableLayoutPanel { Dock = DockStyle.Top, Height = 130, ColumnCount = 2, Padding = new Padding(12) };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420));
        string[] names = { "站点", "账号", "密码" };
        Control[] inputs = { site, account, password };
        for (int i = 0; i < inputs.Length; i++)
        {
            form.Controls.Add(new Label { Text = names[i], TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill }, 0, i);
            form.Controls.Add(inputs[i], 1, i);
        }
        form.Controls.Add(login, 1, 3);
        TabPage signIn = new TabPage("登录");
        signIn.Controls.Add(form);
        pages.TabPages.Add(signIn);
        Controls.Add(pages);
        Controls.Add(status);
        AcceptButton = login;
        login.Click += delegate { SignIn(); };
        watch.Tick += delegate { Tick(); };
        Disposed += delegate { watch.Dispose(); portraits.Dispose(); skills.Dispose(); if (art != null) art.Dispose(); };
        if (restore) RestoreLoginSession();
    }

    private void SignIn()
    {
        string problem;
        if (!CloudflareAuth.Verify(site.Text, account.Text, password.Text, out problem)) { status.Text = problem; return; }
        CloudflareAuth.SaveSiteUrl(site.Text);
        LoginSession.Save(site.Text);
        Unlock();
    }

    private void RestoreLoginSession()
    {
        if (LoginSession.Valid(CloudflareAuth.LoadSiteUrl())) Unlock();
    }

    private void Unlock()
    {
        site.Enabled = account.Enabled = password.Enabled = login.Enabled = false;
        status.Text = "已登录：" + CloudflareAuth.LoadSiteUrl();
        watch.Start();
    }

    /// <summary>
    /// Once a second: find the lab's game, read its QA log and, once the match is ready, show it
    /// with the scene.
    /// </summary>
    private void Tick()
    {
        string root = FiveMatchTelemetry.Root(Application.StartupPath);
        if (root == null) { status.Text = "未设置离线实验室目录。"; return; }
        Process game = null;
        foreach (Process process in Process.GetProcesses())
        {
            bool found = false;
            // Processes whose main module can't be read are passed over.
            try { found = game == null && FiveMatchTelemetry.IsExecutable(process.MainModule.FileName, root); }
            catch { }
            if (found) game = process; else process.Dispose();
        }
        if (game == null) { status.Text = match == null ? "已登录，等待游戏启动…" : "游戏已退出，保留最后一局。"; return; }
        using (game)
        {
            frame = FiveMatchTelemetry.Read(root, game);
            if (frame.Ready && match == null) BuildMatch();
            if (match == null) { status.Text = "游戏运行中（进程 " + game.Id + "），等待对局就绪…"; return; }
            if (art == null && artProblem == null)
            {
                try { art = new OfflineMapArt(root); }
                catch (Exception e) { artProblem = e.Message; }
            }
            status.Text = artProblem ?? "已连接游戏（进程 " + game.Id + "）。";
            scene = HeroPosition.Read(root);
        }
        skills.Prefetch(scene.Heroes.SelectMany(hero => hero.Skills.Select(skill => skill.Id)));
        portraits.Prefetch(scene.Heroes.Select(hero => hero.Type));
        ShowScene();
    }

    private void BuildMatch()
    {
        match = new TabPage("对局");
        frameLine = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
        FlowLayoutPanel options = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30 };
        mini = new OfflineHeroMap(true, tip) { Dock = DockStyle.Right, Width = 300 };
        large = new OfflineHeroMap(false, tip);
        avatarScale = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
        // The items follow MapAvatarScale's declared order, so the index is the value.
        avatarScale.Items.AddRange(new object[] { "标准", "大", "特大" });
        avatarScale.SelectedIndex = (int)mini.AvatarScale;
        avatarScale.SelectedIndexChanged += delegate { ShowScene(); };
        options.Controls.Add(new Label { Text = "头像大小", AutoSize = true, Margin = new Padding(3, 7, 0, 0) });
        options.Controls.Add(avatarScale);
        // The rows' options start from HeroStripRow.Apply's defaults, the maps' from their fields.
        panelData = Option(options, "面板数据", mini.PanelDisplayEnabled);
        showPortraits = Option(options, "头像", mini.ShowPortraits);
        showGoals = Option(options, "路线", mini.ShowGoals);
        showCoordinates = Option(options, "坐标", mini.ShowCoordinates);
        showGoalCoordinates = Option(options, "目标坐标", mini.ShowGoalCoordinates);
        showVitals = Option(options, "血蓝", true);
        showSkills = Option(options, "技能", true);
        rowPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        match.Controls.Add(rowPanel);
        match.Controls.Add(mini);
        match.Controls.Add(options);
        match.Controls.Add(frameLine);
        TabPage map = new TabPage("地图");
        map.Controls.Add(large);
        pages.TabPages.Add(match);
        pages.TabPages.Add(map);
    }

    private CheckBox Option(FlowLayoutPanel options, string text, bool on)
    {
        CheckBox box = new CheckBox { Text = text, Checked = on, AutoSize = true };
        box.CheckedChanged += delegate { ShowScene(); };
        options.Controls.Add(box);
        return box;
    }

    /// <summary>
    /// Shows the last frame and scene with the current options. The options and a selection call
    /// it as well as the timer.
    /// </summary>
    private void ShowScene()
    {
        frameLine.Text = (frame.Stopped ? "已停止：" + frame.StopReason : frame.Ready ? "对局进行中" : "等待对局就绪")
            + (frame.Error == null ? "" : " · 错误：" + frame.Error)
            + (frame.HasControl ? " · AI " + frame.Mode + (frame.ControlEnabled ? " 已启用" : " 未启用") + " · " + frame.Participants + " 名参与 · 回执 " + (frame.Ack ?? "—") : "")
            + " · 日志 " + frame.LastWriteUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        while (rows.Count < scene.Heroes.Count)
        {
            HeroStripRow row = new HeroStripRow { Width = 800 };
            EventHandler select = delegate { mini.SelectedHeroId = large.SelectedHeroId = (uint)row.Tag; ShowScene(); };
            row.PortraitBox.Click += select;
            row.Title.Click += select;
            rows.Add(row);
            rowPanel.Controls.Add(row);
        }
        while (rows.Count > scene.Heroes.Count)
        {
            HeroStripRow row = rows[rows.Count - 1];
            rows.RemoveAt(rows.Count - 1);
            row.Dispose();
        }
        int localTeam = OfflineMapTracks.Team(scene.LocalOwner);
        for (int i = 0; i < rows.Count; i++)
        {
            HeroPosition.SceneHero hero = scene.Heroes[i];
            int team = OfflineMapTracks.Team(hero.Owner);
            FiveMatchTelemetry.Hero state = frame.Heroes.Values.FirstOrDefault(h => h.Id == hero.Id);
            rows[i].Tag = hero.Id;
            rows[i].Apply(hero, team == 0 || localTeam == 0 ? "中立" : team == localTeam ? "我方" : "敌方",
                state == null ? "—" : state.Status(frame.Stopped) + " · " + state.Order, portraits, skills, tip,
                showCoordinates.Checked, showVitals.Checked, showSkills.Checked);
        }
        List<OfflineMapTracks.Marker> markers = tracks.Update(scene.Heroes, scene.LocalOwner);
        foreach (OfflineHeroMap map in new[] { mini, large })
        {
            map.AvatarScale = (MapAvatarScale)avatarScale.SelectedIndex;
            map.PanelDisplayEnabled = panelData.Checked;
            map.ShowPortraits = showPortraits.Checked;
            map.ShowGoals = showGoals.Checked;
            map.ShowCoordinates = showCoordinates.Checked;
            map.ShowGoalCoordinates = showGoalCoordinates.Checked;
            map.SetFrame(art, markers, portraits, scene.Wards);
        }
    }
}
