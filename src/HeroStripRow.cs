/*
 * Builds one fixed-height row for a single hero: a portrait on the left, a text column in the
 * middle with name, status line and two resource bars, and a horizontally scrolling strip of skill
 * badges on the right. The constructor lays out the controls once, and Apply is then called
 * repeatedly with fresh unit data to refresh every value in place. Skill badges are recreated only
 * when the unit's slot/id list changes; otherwise the existing badges are just updated.
 */
using System.Drawing;
using System.Windows.Forms;

namespace 同步器 {
    internal sealed class HeroStripRow : UserControl {
        internal readonly PictureBox PortraitBox = new PictureBox() {
            Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.CenterImage,
            Margin = new Padding(0, 3, 4, 3)
        };
        internal readonly HeroResourceBar HealthBar = new HeroResourceBar("生命", Color.FromArgb(183, 49, 71));
        internal readonly HeroResourceBar ManaBar = new HeroResourceBar("蓝量", Color.FromArgb(44, 103, 175));
        internal readonly FlowLayoutPanel Skills = new FlowLayoutPanel() {
            Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true,
            Margin = new Padding(8, 2, 0, 0)
        };
        internal readonly Label Title = new Label() {
            Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ForeColor = Color.White
        };
        private readonly Label meta = new Label() {
            Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(177, 195, 211), AutoEllipsis = true
        };
        /// <summary>
        /// Kept in the same order as Skills.Controls, so index i is the badge for unit.Skills[i] in
        /// Apply.
        /// </summary>
        private readonly System.Collections.Generic.List<HeroSkillBadge> badges =
            new System.Collections.Generic.List<HeroSkillBadge>();
        /// <summary>
        /// Slot/id list that the current badges were built for; Apply compares it with the incoming
        /// unit to decide whether to rebuild.
        /// </summary>
        private string signature = "";

        internal HeroStripRow() {
            Height = 86;
            Margin = new Padding(0, 0, 0, 5);
            BackColor = Color.FromArgb(34, 42, 51);
            TableLayoutPanel root = new TableLayoutPanel() {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(6, 4, 6, 4),
                Margin = Padding.Empty
            };
            // Columns are a 61 px portrait, a 220 px text block, and the skills strip, which takes
            // whatever width remains.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 61));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            TableLayoutPanel text = new TableLayoutPanel() {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty
            };
            // Row heights sum to 77 px, which fits the 86 px control minus the 4 px top and bottom
            // padding (78 px).
            foreach (int height in new[] { 22, 19, 18, 18 }) {
                text.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            }
            foreach (Control row in new Control[] { Title, meta, HealthBar, ManaBar }) {
                row.Dock = DockStyle.Fill;
                row.Margin = new Padding(0, 0, 0, 1);
            }
            text.Controls.Add(Title, 0, 0);
            text.Controls.Add(meta, 0, 1);
            text.Controls.Add(HealthBar, 0, 2);
            text.Controls.Add(ManaBar, 0, 3);
            root.Controls.Add(PortraitBox, 0, 0);
            root.Controls.Add(text, 1, 0);
            root.Controls.Add(Skills, 2, 0);
            Controls.Add(root);
        }

        internal void Apply(HeroPosition.SceneHero unit, string side, string state, HeroPortraitCatalog portraits,
            HeroSkillCatalog catalog, ToolTip tip, bool showCoordinates = true, bool showVitals = true, bool showSkills = true) {
            // The level is appended only when it is positive, so a level 0 unit shows the bare
            // name.
            Title.Text = unit.Name + (unit.Level > 0 ? "  Lv." + unit.Level : "");
            // Invariant culture keeps the output stable across locales; with coordinates on, a
            // unit at 1234.6, 88.2 shows as 1235, 88.
            meta.Text = showCoordinates
                ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} #{1} · {2} · {3:F0}, {4:F0}",
                    side, unit.Id, state, unit.X, unit.Y)
                : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} #{1} · {2}",
                    side, unit.Id, state);
            PortraitBox.Image = portraits == null ? null : portraits.Portrait(unit.Type);
            PortraitBox.AccessibleName = unit.Name + "头像";
            HealthBar.SetVitals(unit.Health, unit.MaxHealth);
            ManaBar.SetVitals(unit.Mana, unit.MaxMana);
            HealthBar.Visible = ManaBar.Visible = showVitals;
            Skills.Visible = showSkills;
            // Example: slots 1 and 2 holding skills 101 and 205 give "1/101,2/205". Any change to
            // a slot or id changes this string and forces a rebuild.
            string next = string.Join(",", System.Linq.Enumerable.Select(unit.Skills, sp => sp.Slot + "/" + sp.Id));
            if (next != signature) {
                // Badges are detached from the panel and the list before being disposed, so no
                // disposed control stays parented or indexed.
                HeroSkillBadge[] stale = badges.ToArray();
                Skills.Controls.Clear();
                badges.Clear();
                foreach (HeroSkillBadge badge in stale) badge.Dispose();
                foreach (HeroPosition.SkillSlot skill in unit.Skills) {
                    HeroSkillBadge badge = new HeroSkillBadge();
                    Skills.Controls.Add(badge);
                    badges.Add(badge);
                }
                signature = next;
            }
            // Equal signatures imply the same number of entries, so badges.Count matches
            // unit.Skills and the index stays in range.
            for (int i = 0; i < badges.Count; i++) {
                HeroPosition.SkillSlot skill = unit.Skills[i];
                // Without a catalog entry, the badge falls back to a numbered label with no icon,
                // and the cooldown is read with a null entry.
                HeroSkillCatalog.Entry entry = catalog == null ? null : catalog.Find(skill.Id);
                string name = entry == null ? "技能 #" + skill.Id : entry.Name;
                HeroSkillCatalog.CooldownDisplay cd = HeroSkillCatalog.ReadCooldown(unit, skill, entry);
                badges[i].Apply(name, entry == null ? null : catalog.Icon(entry), cd, skill.Level);
                // The tooltip adds a note only for an active cooldown, where the seconds are
                // estimated, or for a ready skill; otherwise it ends after the slot.
                tip.SetToolTip(badges[i], name + " · " + (skill.Level > 0 ? skill.Level + "级" : "未学")
                    + " · 槽 " + skill.Slot
                    + (cd.Active ? " · 秒数为估算" : cd.Ready
                        ? " · 已学、当前冷却与已核对的施法条件满足；不判断目标或距离" : ""));
            }
        }
    }
}
