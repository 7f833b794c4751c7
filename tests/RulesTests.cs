using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Xunit;
using 同步器;

public class RulesTests
{
    [Fact]
    public void CooldownChecksRunInOrderAndRoundUp()
    {
        HeroSkillCatalog.Entry active = new HeroSkillCatalog.Entry { Id = 1, Kind = 1, CooldownMs = new[] { -1, 8000, -1 }, ManaCost = new[] { -1, 50, -1 } };
        HeroPosition.SceneHero hero = new HeroPosition.SceneHero { GameTick = 10000, CooldownReduction = 25, Health = 100, MaxHealth = 10, Mana = 5000, MaxMana = 100 };
        System.Func<HeroPosition.SkillSlot, HeroSkillCatalog.Entry, string> text = (slot, meta) => HeroSkillCatalog.ReadCooldown(hero, slot, meta).Text;
        HeroPosition.SkillSlot learned = new HeroPosition.SkillSlot { Level = 1 };
        Assert.Equal("不可释放", text(new HeroPosition.SkillSlot { Level = 0 }, new HeroSkillCatalog.Entry { Kind = 2 }));
        Assert.Equal("被动技能", text(learned, new HeroSkillCatalog.Entry { Kind = 2 }));
        Assert.Equal("状态待核", text(new HeroPosition.SkillSlot { Level = 2 }, active));
        Assert.Equal("状态待核", text(new HeroPosition.SkillSlot { Level = 3 }, active));
        Assert.Equal("特殊计时", text(new HeroPosition.SkillSlot { Level = 1, Began = 10001 }, active));
        // 8000 at 25% is 6000; 4766 elapsed leaves 1234, shown as 1.3 s.
        HeroSkillCatalog.CooldownDisplay cooling = HeroSkillCatalog.ReadCooldown(hero, new HeroPosition.SkillSlot { Level = 1, Began = 10000 - 4766 }, active);
        Assert.Equal("≈1.3秒", cooling.Timer);
        Assert.True(cooling.Active && cooling.Seconds == 1.3);
        HeroPosition.SkillSlot spent = new HeroPosition.SkillSlot { Level = 1, Began = 1000 };
        Assert.Equal("特殊计时", text(spent, new HeroSkillCatalog.Entry { Kind = 1, Dynamic = true, CooldownMs = active.CooldownMs }));
        Assert.True(HeroSkillCatalog.ReadCooldown(hero, spent, active).Ready);
        Assert.Equal("蓝量不足", text(learned, new HeroSkillCatalog.Entry { Kind = 1, CooldownMs = active.CooldownMs, ManaCost = new[] { 0, 51 } }));
        Assert.Equal("条件待核", text(learned, new HeroSkillCatalog.Entry { Kind = 1, CooldownMs = active.CooldownMs, ManaCost = new[] { 0, 51 }, ConditionalCost = true }));
        Assert.Equal("条件待核", text(learned, new HeroSkillCatalog.Entry { Kind = 0, CooldownMs = active.CooldownMs, ManaCost = active.ManaCost }));
        hero.CastRestricted = true;
        Assert.Equal("释放受限", text(learned, active));
        hero.Health = 0;
        Assert.Equal("已阵亡", text(learned, active));
    }

    [Fact]
    public void TeamsColoursAndRouteSimplification()
    {
        Assert.Equal(new[] { 0, 1, 1, 2, 2, 1, 2, 0 }, new[] { 0, 1, 10, 11, 20, 21, 22, 23 }.Select(OfflineMapTracks.Team));
        Assert.Equal(Color.White, OfflineMapTracks.AllegianceColor(2, 21));
        Assert.Equal(Color.Red, OfflineMapTracks.AllegianceColor(12, 1));
        Assert.Equal(Color.Silver, OfflineMapTracks.AllegianceColor(12, 30));
        HeroPosition.SceneHero hero = new HeroPosition.SceneHero { Owner = 1 };
        // A 10-unit bend is dropped and a 30-unit one kept; the ends always stay.
        hero.PlannedRoute.AddRange(new[] { new PointF(0, 0), new PointF(100, 10), new PointF(200, 0), new PointF(300, 30), new PointF(400, 0) });
        List<OfflineMapTracks.Marker> markers = new OfflineMapTracks().Update(new List<HeroPosition.SceneHero> { hero }, 1);
        Assert.Equal(new[] { new PointF(0, 0), new PointF(300, 30), new PointF(400, 0) }, markers[0].Trail);
    }

    [Fact]
    public void ViewportKeepsTheHudAspectAndProjectScales()
    {
        RectangleF view = OfflineHeroMap.Viewport(400, 300);
        Assert.Equal(288f, view.Height);
        Assert.Equal(6f, view.Y);
        Assert.Equal(50.6f, view.X, 3);
        Assert.Equal(RectangleF.Empty, OfflineHeroMap.Viewport(12, 300));
        Assert.Equal(new PointF(176, 30), OfflineHeroMap.Project(new RectangleF(10, 20, 332, 40), new PointF(6400, 3200), 12800, 12800));
    }

    [Fact]
    public void ResourceBarFractionIsClamped()
    {
        HeroResourceBar bar = new HeroResourceBar("生命", Color.Red);
        bar.SetVitals(45000, 600);
        Assert.Equal(0.75, bar.Fraction);
        bar.SetVitals(90000, 600);
        Assert.Equal(1, bar.Fraction);
        bar.SetVitals(-5, 600);
        Assert.Equal(0, bar.Fraction);
        bar.SetVitals(500, 0);
        Assert.Equal(0, bar.Fraction);
    }
}
