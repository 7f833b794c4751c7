/*
 * Supplies skill and portrait metadata and icon bitmaps for hero panels, plus two small controls
 * that draw them. HeroSkillCatalog indexes an embedded JSON catalog by byte offsets when built and
 * deserializes an entry only when Find first asks for it. Icons and portraits are cut from a
 * sprite sheet in batches by Prefetch and cached, and each catalog owns and disposes its bitmaps.
 * ReadCooldown turns a hero's live state, a skill slot and a catalog entry into a status.
 * HeroSkillBadge paints that status, and HeroResourceBar paints scaled vitals; both repaint only
 * when a value changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class HeroSkillCatalog : IDisposable
{
    internal sealed class Manifest { public int CellSize { get; set; } public int Columns { get; set; } public Entry[] Skills { get; set; } }
    internal sealed class Entry
    {
        public int Id { get; set; } public string Name { get; set; } public int Cell { get; set; }
        public int[] CooldownMs { get; set; }
        public int Kind { get; set; }
        public int[] ManaCost { get; set; }
        public bool ConditionalCost { get; set; }
        public bool Dynamic { get; set; }
        public string Source { get; set; }
    }
    internal sealed class CooldownDisplay
    {
        internal string Text;
        internal string Timer;
        internal bool Active;
        internal bool Ready;
        internal double Seconds;
    }
    private struct Span { internal int Start, Length; }
    /// <summary>
    /// Raw catalog bytes; offsets maps each skill id to the byte span of its JSON object inside
    /// them.
    /// </summary>
    private readonly byte[] source;
    private readonly Dictionary<int, Span> offsets = new Dictionary<int, Span>();
    private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 8388608 };
    private readonly Dictionary<int, Entry> bySkill = new Dictionary<int, Entry>();
    /// <summary>
    /// Cropped icons keyed by sheet cell, so skills that share a cell share one bitmap; they are
    /// owned here and disposed in Dispose.
    /// </summary>
    private readonly Dictionary<int, Bitmap> icons = new Dictionary<int, Bitmap>();
    private readonly string sheetPath;
    private readonly int cellSize, columns;

    internal HeroSkillCatalog(string directory)
    {
        source = EmbeddedAssets.Bytes("skill-catalog.json");
        // CellSize and Columns are found by regex in only the first 160 bytes, so both keys must
        // appear near the start of the catalog.
        string head = System.Text.Encoding.UTF8.GetString(source, 0, Math.Min(160, source.Length));
        Match size = Regex.Match(head, "\\\"CellSize\\\":(\\d+)"), cols = Regex.Match(head, "\\\"Columns\\\":(\\d+)");
        int parsedSize, parsedCols;
        if (!size.Success || !cols.Success || !int.TryParse(size.Groups[1].Value, out parsedSize)
            || !int.TryParse(cols.Groups[1].Value, out parsedCols) || parsedSize < 16 || parsedSize > 128
            || parsedCols < 1 || parsedCols > 128) throw new InvalidDataException("技能图册格式无效。");
        cellSize = parsedSize;
        columns = parsedCols;
        for (int i = 0; i < source.Length - 6; i++)
        {
            // Locate each object without decoding the whole JSON text.
            if (source[i] != '{' || source[i + 1] != '"' || source[i + 2] != 'I' || source[i + 3] != 'd' || source[i + 4] != '"' || source[i + 5] != ':') continue;
            int start = i, p = i + 6, id = 0;
            while (p < source.Length && source[p] >= '0' && source[p] <= '9') id = checked(id * 10 + source[p++] - '0');
            bool quoted = false, escaped = false;
            int depth = 0, end = -1;
            // Counts braces outside strings, honouring backslash escapes, to find the brace that
            // closes this object; braces inside quoted names or sources do not count.
            for (int q = start; q < source.Length; q++)
            {
                byte b = source[q];
                if (quoted) { if (escaped) escaped = false; else if (b == '\\') escaped = true; else if (b == '"') quoted = false; continue; }
                if (b == '"') { quoted = true; continue; }
                if (b == '{') depth++;
                else if (b == '}' && --depth == 0) { end = q; break; }
            }
            if (end < 0) throw new InvalidDataException("技能索引不完整。");
            offsets[id] = new Span { Start = start, Length = end - start + 1 };
            // Jumping to the object's end skips its nested objects, and a repeated id overwrites
            // its earlier span.
            i = end;
        }
        // Fewer than 100 indexed skills is treated as a damaged catalog.
        if (offsets.Count < 100) throw new InvalidDataException("技能索引为空或不完整。");
        sheetPath = Path.Combine(directory, "skill-icons.png");
    }

    /// <summary>
    /// Deserializes one object from its recorded span on first request and caches it; an id missing
    /// from the index gives null.
    /// </summary>
    internal Entry Find(int id)
    {
        Entry entry;
        if (bySkill.TryGetValue(id, out entry)) return entry;
        Span span;
        if (!offsets.TryGetValue(id, out span)) return null;
        entry = serializer.Deserialize<Entry>(System.Text.Encoding.UTF8.GetString(source, span.Start, span.Length));
        // An object whose own Id differs from its key is rejected and not cached, so it is
        // deserialized again on each call.
        if (entry == null || entry.Id != id) return null;
        bySkill[id] = entry;
        return entry;
    }

    internal void Prefetch(IEnumerable<int> requested)
    {
        List<Entry> pending = null;
        foreach (int id in requested)
        {
            Entry entry = Find(id);
            // Gathers distinct cells not yet cached, so the sheet is opened once for the whole
            // batch.
            if (entry == null || entry.Cell < 0 || icons.ContainsKey(entry.Cell)) continue;
            if (pending == null) pending = new List<Entry>();
            if (!pending.Any(item => item.Cell == entry.Cell)) pending.Add(entry);
        }
        if (pending == null) return;
        using (Bitmap sheet = EmbeddedAssets.Bitmap(sheetPath))
        {
            Rectangle bounds = new Rectangle(Point.Empty, sheet.Size);
            foreach (Entry entry in pending)
            {
                if (icons.ContainsKey(entry.Cell)) continue;
                // Cells run row by row: with 10 columns and 32-pixel cells, cell 37 crops from
                // (224, 96).
                Rectangle crop = new Rectangle(entry.Cell % columns * cellSize, entry.Cell / columns * cellSize, cellSize, cellSize);
                // A cell that falls outside the sheet gets no icon, and Icon then returns null for
                // it.
                if (!bounds.Contains(crop)) continue;
                // Clone gives the cache its own bitmap, which outlives the sheet disposed at the
                // end of the using block.
                icons.Add(entry.Cell, sheet.Clone(crop, PixelFormat.Format32bppArgb));
            }
        }
    }

    internal Bitmap Icon(Entry entry)
    {
        if (entry == null || entry.Cell < 0) return null;
        Bitmap bitmap;
        if (icons.TryGetValue(entry.Cell, out bitmap)) return bitmap;
        // On a miss, Prefetch opens the sheet for this one skill; a cell outside the sheet is
        // never cached, so each later call opens the sheet again.
        Prefetch(new int[] { entry.Id });
        return icons.TryGetValue(entry.Cell, out bitmap) ? bitmap : null;
    }

    internal static string Cooldown(HeroPosition.SceneHero hero, HeroPosition.SkillSlot skill, Entry meta)
    {
        return ReadCooldown(hero, skill, meta).Text;
    }

    internal static CooldownDisplay ReadCooldown(HeroPosition.SceneHero hero, HeroPosition.SkillSlot skill, Entry meta)
    {
        // The first match wins, in this order: unlearned, passive, missing cooldown data,
        // untimeable start, cooling down, dynamic timing, dead, cast restricted, unknown cost,
        // short on mana, then ready.
        if (skill.Level <= 0) return new CooldownDisplay { Text = "不可释放" };
        if (meta != null && meta.Kind == 2) return new CooldownDisplay { Text = "被动技能" };
        if (meta == null || meta.CooldownMs == null || skill.Level >= meta.CooldownMs.Length || meta.CooldownMs[skill.Level] < 0) return new CooldownDisplay { Text = "状态待核" };
        int total = meta.CooldownMs[skill.Level];
        // A negative start, or one later than the hero's current tick, cannot be timed.
        if (skill.Began < 0 || (uint)skill.Began > hero.GameTick) return new CooldownDisplay { Text = "特殊计时" };
        // A start of 0 skips the timer and goes straight to the castability checks.
        if (total > 0 && skill.Began > 0)
        {
            double elapsed = (uint)((int)hero.GameTick - skill.Began);
            double remaining = (total * (1.0 - hero.CooldownReduction / 100.0)) - elapsed;
            if (remaining > 0)
            {
                // Remaining time is rounded up to a tenth of a second: 8000 ms with 25 percent
                // reduction is 6000, minus 4550 elapsed leaves 1450, and ceil(14.5) / 10 gives
                // 1.5.
                double seconds = Math.Ceiling(remaining / 100.0) / 10.0;
                return new CooldownDisplay
                {
                    Text = "冷却中",
                    Timer = "≈" + seconds.ToString("0.0", CultureInfo.InvariantCulture) + "秒",
                    Active = true,
                    Seconds = seconds
                };
            }
            // Once a dynamic skill's table cooldown has run out, its real timing cannot be read
            // from the table.
            if (meta.Dynamic) return new CooldownDisplay { Text = "特殊计时" };
        }
        // Death is judged only when max health is known; meta is non-null from here on.
        if (hero.MaxHealth > 0 && hero.Health <= 0) return new CooldownDisplay { Text = "已阵亡" };
        if (hero.CastRestricted) return new CooldownDisplay { Text = "释放受限" };
        // The mana check needs known max health, Kind 1 and a non-negative cost for this level.
        if (hero.MaxHealth <= 0 || meta.Kind != 1 || meta.ManaCost == null || skill.Level >= meta.ManaCost.Length || meta.ManaCost[skill.Level] < 0) return new CooldownDisplay { Text = "条件待核" };
        int mana = meta.ManaCost[skill.Level];
        // Mana is held at 100 times the table cost, so a cost of 40 needs Mana of at least 4000. A
        // shortfall is shown as such only when the cost is unconditional and max mana is known.
        if (mana > 0 && hero.Mana < (long)mana * 100) return new CooldownDisplay { Text = meta.ConditionalCost || hero.MaxMana <= 0 ? "条件待核" : "蓝量不足" };
        return new CooldownDisplay { Text = "可释放", Ready = true };
    }

    public void Dispose()
    {
        // Bitmaps handed out by Icon are disposed too and must not be used afterwards.
        foreach (Bitmap bitmap in icons.Values) bitmap.Dispose();
        icons.Clear();
        bySkill.Clear();
    }
}

internal sealed class HeroPortraitCatalog : IDisposable
{
    internal sealed class Manifest { public int CellSize { get; set; } public int Columns { get; set; } public Entry[] Heroes { get; set; } }
    internal sealed class Entry { public uint Type { get; set; } public int Cell { get; set; } }
    private readonly Manifest manifest;
    private readonly string sheetPath;
    private readonly Dictionary<uint, Entry> types = new Dictionary<uint, Entry>();
    private readonly Dictionary<uint, Bitmap> cache = new Dictionary<uint, Bitmap>();

    internal HeroPortraitCatalog(string directory)
    {
        // Unlike the skill catalog, the portrait manifest is deserialized whole, and a repeated
        // Type keeps its last entry.
        manifest = new JavaScriptSerializer().Deserialize<Manifest>(EmbeddedAssets.Text("hero-portraits.json"));
        if (manifest == null || manifest.Heroes == null || manifest.Columns < 1 || manifest.CellSize < 16 || manifest.CellSize > 128) throw new InvalidDataException("头像图册格式无效。");
        foreach (Entry entry in manifest.Heroes) types[entry.Type] = entry;
        sheetPath = Path.Combine(directory, "hero-portraits.png");
    }

    internal void Prefetch(IEnumerable<uint> requested)
    {
        List<KeyValuePair<uint, Entry>> pending = null;
        foreach (uint type in requested)
        {
            Entry entry;
            if (cache.ContainsKey(type) || !types.TryGetValue(type, out entry) || entry.Cell < 0) continue;
            if (pending == null) pending = new List<KeyValuePair<uint, Entry>>();
            // Caching is by type, not cell, so two types drawn from one cell each get their own
            // clone.
            if (!pending.Any(pair => pair.Key == type)) pending.Add(new KeyValuePair<uint, Entry>(type, entry));
        }
        if (pending == null) return;
        using (Bitmap sheet = EmbeddedAssets.Bitmap(sheetPath))
        {
            int size = manifest.CellSize, columns = manifest.Columns;
            Rectangle bounds = new Rectangle(Point.Empty, sheet.Size);
            foreach (KeyValuePair<uint, Entry> pair in pending)
            {
                Rectangle crop = new Rectangle(pair.Value.Cell % columns * size, pair.Value.Cell / columns * size, size, size);
                if (bounds.Contains(crop)) cache.Add(pair.Key, sheet.Clone(crop, PixelFormat.Format32bppArgb));
            }
        }
    }

    internal Bitmap Portrait(uint type)
    {
        Bitmap cached;
        if (cache.TryGetValue(type, out cached)) return cached;
        Entry entry;
        if (!types.TryGetValue(type, out entry) || entry.Cell < 0) return null;
        Prefetch(new[] { type });
        return cache.TryGetValue(type, out cached) ? cached : null;
    }

    public void Dispose()
    {
        // Bitmaps handed out by Portrait become unusable after this.
        foreach (Bitmap bitmap in cache.Values) bitmap.Dispose();
        cache.Clear();
    }
}

internal sealed class HeroResourceBar : Control
{
    internal int Raw, Max;
    private readonly string label;
    private readonly Color fill;
    internal HeroResourceBar(string label, Color fill) { this.label = label; this.fill = fill; SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true); }
    /// <summary>
    /// Raw is in hundredths of Max's unit: Raw 45050 with Max 900 gives 0.5006. The result is
    /// clamped to 0..1 and is 0 when Max is not positive.
    /// </summary>
    internal double Fraction { get { return Max > 0 ? Math.Max(0, Math.Min(1, Raw / (Max * 100.0))) : 0; } }
    internal void SetVitals(int raw, int max)
    {
        // The AccessibleName test makes the first call always build a label, even when the values
        // match the zero defaults.
        if (Raw == raw && Max == max && AccessibleName != null) return;
        // The label shows Raw scaled down, as in 450.5 / 900, or a dash when Max is unknown.
        Raw = raw; Max = max; AccessibleName = label + " " + (max > 0 ? Math.Max(0, raw / 100.0).ToString("0.##", CultureInfo.InvariantCulture) + " / " + max : "—");
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Color.FromArgb(45, 56, 67));
        using (SolidBrush brush = new SolidBrush(fill)) e.Graphics.FillRectangle(brush, 0, 0, (int)Math.Round(Width * Fraction), Height);
        // Falls back to the bare label before SetVitals has run.
        TextRenderer.DrawText(e.Graphics, AccessibleName ?? label, Font, ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}

internal sealed class HeroSkillBadge : Control
{
    internal bool IsDimmed { get; private set; }
    internal double Seconds { get; private set; }
    internal string SkillName { get { return skillName; } }
    internal bool HasIcon { get { return art != null; } }
    private Image art;
    private string skillName = "", caption = "", timerText = "", rankText = "";
    private bool ready;
    internal HeroSkillBadge()
    {
        Size = new Size(73, 75);
        Margin = new Padding(2, 0, 1, 0);
        BackColor = Color.FromArgb(44, 53, 63);
        ForeColor = Color.AliceBlue;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
    }
    internal void Apply(string name, Image icon, HeroSkillCatalog.CooldownDisplay state, int level)
    {
        string rank = level <= 0 ? "未学" : level + "级";
        // Returns without repainting when every shown value is unchanged; Seconds is not part of
        // this comparison.
        if (skillName == name && art == icon && caption == state.Text && timerText == state.Timer && rankText == rank && IsDimmed == state.Active && ready == state.Ready) return;
        skillName = name; art = icon; caption = state.Text; timerText = state.Timer; rankText = rank; ready = state.Ready; IsDimmed = state.Active; Seconds = state.Seconds;
        AccessibleName = name + " · " + rank + " · " + caption + (string.IsNullOrEmpty(timerText) ? "" : " · " + timerText);
        AccessibleDescription = "技能等级 " + rank;
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // A 32-pixel icon is centred at the top, and the rank tag drawn next overlaps its lower
        // right corner.
        Rectangle icon = new Rectangle((Width - 32) / 2, 1, 32, 32);
        if (art != null) e.Graphics.DrawImage(art, icon);
        else using (SolidBrush fill = new SolidBrush(Color.FromArgb(69, 83, 96))) e.Graphics.FillRectangle(fill, icon);
        // Skills that are cooling down get translucent black over the icon.
        if (IsDimmed) using (SolidBrush shade = new SolidBrush(Color.FromArgb(177, 0, 0, 0))) e.Graphics.FillRectangle(shade, icon);
        TextFormatFlags styleFlags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        Rectangle rank = new Rectangle(Width - 32, 18, 31, 15);
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(224, 19, 26, 34))) e.Graphics.FillRectangle(fill, rank);
        TextRenderer.DrawText(e.Graphics, rankText, Font, rank, Color.White, styleFlags);
        TextRenderer.DrawText(e.Graphics, skillName, Font, new Rectangle(0, 33, Width, 15), ForeColor, styleFlags);
        // Amber while cooling, green when ready and grey otherwise; the timer line uses the same
        // colour.
        Color captionColor = IsDimmed ? Color.FromArgb(255, 211, 109) : ready ? Color.FromArgb(122, 232, 165) : Color.FromArgb(187, 201, 212);
        TextRenderer.DrawText(e.Graphics, caption, Font, new Rectangle(0, 47, Width, 15), captionColor, styleFlags);
        if (!string.IsNullOrEmpty(timerText)) TextRenderer.DrawText(e.Graphics, timerText, Font, new Rectangle(0, 61, Width, 14), captionColor, styleFlags);
    }
}
