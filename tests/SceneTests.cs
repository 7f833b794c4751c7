using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using 同步器;

/// <summary>
/// The match view as the panel's tick builds it, over a lab with a ready log and a scene of a
/// friend, an enemy and a hero of no team.
/// </summary>
public class SceneTests : IDisposable
{
    private readonly Lab.Game game = new Lab.Game();
    private readonly BattlePanel panel = new BattlePanel(false);

    public SceneTests()
    {
        game.Log("1|READY;2|SPAWN|11|10|101|2400|9800|2|1|x");
        File.WriteAllText(Path.Combine(game.Root, "scene.json"), @"{""LocalOwner"":1,""Heroes"":[
{""Id"":101,""Type"":10,""Name"":""赵云"",""Level"":6,""Owner"":1,""X"":2400,""Y"":9800,""Health"":42000,""MaxHealth"":600,""GameTick"":100000,""CooldownReduction"":25,
 ""Skills"":[{""Slot"":0,""Id"":1,""Level"":2,""Began"":97000},{""Slot"":1,""Id"":10,""Level"":1}],""PlannedRoute"":[{""X"":2400,""Y"":9800},{""X"":6400,""Y"":6400}],""GoalX"":6400,""GoalY"":6400},
{""Id"":111,""Type"":12,""Name"":""吕布"",""Owner"":11,""X"":10000,""Y"":2600,""PlannedRoute"":[{""X"":10000,""Y"":2600},{""X"":8000,""Y"":5000}]},
{""Id"":200,""Type"":99,""Name"":""野怪"",""Owner"":30,""X"":6000,""Y"":6000}],
""Wards"":[{""X"":6000,""Y"":6000},{""X"":7600,""Y"":4200}]}");
        Lab.Call(panel, "Tick");
    }

    public void Dispose() { panel.Dispose(); game.Dispose(); }

    private List<HeroStripRow> Rows { get { return Lab.Get<List<HeroStripRow>>(panel, "rows"); } }
    private OfflineHeroMap Map(string name) { return Lab.Get<OfflineHeroMap>(panel, name); }

    [Fact]
    public void RowsShowEachHeroWithItsSkills()
    {
        HeroStripRow first = Rows[0];
        Assert.Equal(3, Rows.Count);
        Assert.Equal("赵云  Lv.6", first.Title.Text);
        Assert.Equal("我方 #101 · 已生成 · — · 2400, 9800", Lab.Get<Label>(first, "meta").Text);
        Assert.Equal("敌方 #111 · — · 10000, 2600", Lab.Get<Label>(Rows[1], "meta").Text);
        Assert.StartsWith("中立 #200", Lab.Get<Label>(Rows[2], "meta").Text);
        Assert.Equal("技能 1 · 2级 · 冷却中 · ≈2.3秒", first.Skills.Controls[0].AccessibleName);
        Assert.Equal("技能 10 · 1级 · 被动技能", first.Skills.Controls[1].AccessibleName);
        Lab.Call(panel, "Tick");
        Assert.Same(first, Rows[0]);
    }

    [Fact]
    public void BothMapsShowHeroesRoutesAndWards()
    {
        Assert.NotNull(Lab.Get<OfflineMapArt>(panel, "art"));
        Assert.Equal("当前对局小地图 · 3名英雄 · 2条规划路线 · 2个敌对孔明灯", Map("mini").AccessibleName);
        Assert.Equal("当前对局大地图 · 3名英雄 · 2条规划路线 · 2个敌对孔明灯", Map("large").AccessibleName);
        Assert.Equal("地图", Lab.Get<TabControl>(panel, "pages").TabPages[2].Text);
    }

    [Fact]
    public void ClickOnARowSelectsItsHeroOnBothMaps()
    {
        MethodInfo click = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
        click.Invoke(Rows[1].PortraitBox, new object[] { EventArgs.Empty });
        Assert.Equal(111u, Map("mini").SelectedHeroId);
        Assert.Equal(111u, Map("large").SelectedHeroId);
        click.Invoke(Rows[0].Title, new object[] { EventArgs.Empty });
        Assert.Equal(101u, Map("large").SelectedHeroId);
    }

    [Fact]
    public void OptionsReachTheMapsAndRows()
    {
        Assert.False(Lab.Get<CheckBox>(panel, "showGoalCoordinates").Checked);
        Lab.Get<CheckBox>(panel, "showCoordinates").Checked = false;
        Lab.Get<ComboBox>(panel, "avatarScale").SelectedIndex = 2;
        Assert.False(Map("mini").ShowCoordinates || Map("large").ShowCoordinates);
        Assert.Equal(MapAvatarScale.ExtraLarge, Map("large").AvatarScale);
        Assert.Equal("我方 #101 · 已生成 · —", Lab.Get<Label>(Rows[0], "meta").Text);
    }
}
