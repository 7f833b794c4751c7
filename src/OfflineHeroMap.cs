/*
 * Draws the current match on a map picture. The background bitmap is fitted into a centred
 * viewport, then dashed route arrows, ward dots and round hero portraits are drawn on it, with
 * allegiance rings, a dark overlay for dead heroes and a gold ring for the selected one. SetFrame
 * stores the latest markers and wards and requests a repaint, and OnPaint recomputes the viewport
 * from the control size and projects every world position into it. OnMouseMove reuses that
 * viewport to find the nearest hero within a radius tied to the portrait size and shows its name
 * as a tooltip. Changing the display flags takes effect only on the next paint or mouse move.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace 同步器 {
    internal sealed class OfflineHeroMap : Control {
        private readonly bool compact;
        private readonly ToolTip tip;
        private readonly string accessibleLabel;
        /// <summary>
        /// Holds the last tooltip text, with null for none, so the tooltip is touched only when the
        /// text actually changes.
        /// </summary>
        private string hover;
        private OfflineMapArt art;
        private HeroPortraitCatalog portraits;
        /// <summary>
        /// Holds the viewport computed by the last paint; mouse hit testing uses it, so no hero can
        /// be hit before a successful paint.
        /// </summary>
        private RectangleF mapRect;
        internal uint SelectedHeroId;
        private MapAvatarScale avatarScale;

        internal MapAvatarScale AvatarScale {
            get { return avatarScale; }
            // A new scale changes the hit radius, so the current tooltip is cleared and the map
            // redrawn; setting the same value does nothing.
            set {
                if (avatarScale == value) return;
                avatarScale = value;
                hover = null;
                tip.SetToolTip(this, "");
                Invalidate();
            }
        }

        internal float PortraitDiameter {
            get {
                // Any value other than Standard or ExtraLarge falls back to the middle size: 28 px
                // on a compact map, 44 px on a full one.
                switch (avatarScale) {
                    case MapAvatarScale.Standard: return compact ? 14f : 22f;
                    case MapAvatarScale.ExtraLarge: return compact ? 36f : 56f;
                    default: return compact ? 28f : 44f;
                }
            }
        }
        internal int MarkerCount { get { return markers.Count; } }
        /// <summary>
        /// Counts only markers whose simplified route has at least two points, regardless of
        /// ShowGoals.
        /// </summary>
        internal int GoalCount { get { return markers.Count(m => m.Trail != null && m.Trail.Length > 1); } }
        internal int WardCount { get { return wards.Count; } }
        private List<OfflineMapTracks.Marker> markers = new List<OfflineMapTracks.Marker>();
        private List<HeroPosition.SceneWard> wards = new List<HeroPosition.SceneWard>();
        private readonly Dictionary<uint, RectangleF> portraitBoxes = new Dictionary<uint, RectangleF>();
        // 悬浮提示显示目标坐标
        internal bool ShowGoalCoordinates;
        internal bool PanelDisplayEnabled = true;
        internal bool ShowPortraits = true;
        internal bool ShowGoals = true;
        internal bool ShowCoordinates = true;

        internal OfflineHeroMap(bool compact, ToolTip tip) {
            this.compact = compact; this.tip = tip;
            accessibleLabel = compact ? "当前对局小地图" : "当前对局大地图";
            AccessibleName = accessibleLabel;
            Dock = DockStyle.Fill; BackColor = Color.FromArgb(28, 34, 40);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        internal void SetFrame(OfflineMapArt map, List<OfflineMapTracks.Marker> frame,
            HeroPortraitCatalog faces = null, List<HeroPosition.SceneWard> lamps = null) {
            // Null lists are replaced with empty ones, so painting and hit testing can iterate
            // without null checks.
            art = map; portraits = faces; markers = frame ?? new List<OfflineMapTracks.Marker>();
            wards = lamps ?? new List<HeroPosition.SceneWard>();
            portraitBoxes.Clear();
            AccessibleName = accessibleLabel + " · " + MarkerCount + "名英雄 · " + GoalCount + "条规划路线 · " + WardCount + "个敌对孔明灯";
            Invalidate();
        }

        /// <summary>
        /// Scales linearly from world to screen: in a rect that starts at x=100.6 and is 298.8
        /// wide, world X 6400 of 12800 lands at 100.6 + 149.4 = 250.
        /// </summary>
        internal static PointF Project(RectangleF rect, PointF world, int width, int height) {
            return new PointF(rect.Left + world.X * rect.Width / width, rect.Top + world.Y * rect.Height / height);
        }

        /// <summary>
        /// Fits the largest rectangle with the HudWidth:HudHeight ratio inside the control, leaving
        /// a 6 px margin on each side, and centres it. Example: 500x300 gives w = min(488, 288 x
        /// 1.0375 = 298.8), height 288 and origin (100.6, 6). The result is empty when the control
        /// is too small.
        /// </summary>
        internal static RectangleF Viewport(int width, int height) {
            const float AR = (float)OfflineMapArt.HudWidth / OfflineMapArt.HudHeight;
            float w = Math.Min(width - 12, (height - 12) * AR);
            if (w < 1) return RectangleF.Empty;
            float figureHeight = w / AR;
            return new RectangleF((width - w) / 2f, (height - figureHeight) / 2f, w, figureHeight);
        }
        private PointF Map(PointF p) { return Project(mapRect, p, art.WorldWidth, art.WorldHeight); }
        private static RectangleF PortraitAt(PointF p, float size) {
            return new RectangleF(p.X - size / 2f, p.Y - size / 2f, size, size);
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(BackColor);
            if (!PanelDisplayEnabled) {
                TextRenderer.DrawText(e.Graphics, "面板数据已关闭", Font, ClientRectangle, Color.Gainsboro, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            if (art == null) {
                TextRenderer.DrawText(e.Graphics, "等待离线地图", Font, ClientRectangle, Color.Gainsboro, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            mapRect = Viewport(Width, Height);
            if (mapRect.IsEmpty) return;
            Graphics g = e.Graphics;
            g.InterpolationMode = InterpolationMode.Bilinear;
            g.PixelOffsetMode = PixelOffsetMode.Half; g.DrawImage(art.Image, mapRect);
            // Clipping to the viewport keeps edge trails and portraits off the margin; Restore at
            // the end undoes both the clip and the smoothing.
            GraphicsState state = g.Save(); g.SetClip(mapRect); g.SmoothingMode = SmoothingMode.AntiAlias;
            // 轨迹线（先画，被头像压在下面）
            portraitBoxes.Clear();
            // Trails are drawn in a first pass, so the portraits drawn later cover them.
            foreach (OfflineMapTracks.Marker marker in markers) {
                if (ShowGoals && marker.Trail != null && marker.Trail.Length > 1) {
                    PointF[] points = marker.Trail.Select(p => Map(p)).ToArray();
                    using (Pen pen = new Pen(marker.TrackColor, compact ? 1.2f : 2f) { DashStyle = DashStyle.Dash, EndCap = LineCap.ArrowAnchor }) g.DrawLines(pen, points);
                }
            }
            foreach (HeroPosition.SceneWard ward in wards)
                WardGlyph.DrawMapDot(g, Map(new PointF((float)ward.X, (float)ward.Y)), compact ? 2f : 3f);
            // 英雄头像 + 阵营环 + 死亡变灰
            if (ShowPortraits) {
                foreach (OfflineMapTracks.Marker marker in markers) {
                    HeroPosition.SceneHero hero = marker.Hero;
                    PointF drawn = Map(new PointF((float)hero.X, (float)hero.Y));
                    Color color = marker.TrackColor;
                    // Heroes with MaxHealth 0 are never greyed out, whatever their Health.
                    bool dead = hero.MaxHealth > 0 && hero.Health <= 0;
                    float size = PortraitDiameter;
                    RectangleF rect = PortraitAt(drawn, size);
                    // Records each hero's on-screen circle by id; the dictionary is rebuilt on
                    // every paint.
                    portraitBoxes[hero.Id] = rect;
                    Bitmap face = portraits == null ? null : portraits.Portrait(hero.Type);
                    if (face != null) {
                        using (TextureBrush brush = new TextureBrush(face, WrapMode.Clamp)) {
                            // Scales the bitmap to the portrait diameter and moves it to the
                            // circle's corner, so the texture exactly fills the ellipse.
                            using (Matrix matrix = new Matrix(size / face.Width, 0, 0, size / face.Height, rect.X, rect.Y)) {
                                brush.Transform = matrix; g.FillEllipse(brush, rect);
                            }
                        }
                    } else {
                        using (SolidBrush fill = new SolidBrush(color)) g.FillEllipse(fill, rect);
                    }
                    if (dead) using (SolidBrush overlay = new SolidBrush(Color.FromArgb(115, 0, 0, 0))) g.FillEllipse(overlay, rect);
                    // Relies on AllegianceColor returning Color.Red for the opposing team; enemies
                    // get a thinner halo and a dark red ring instead of their track color.
                    bool enemy = color == Color.Red;
                    using (Pen halo = new Pen(Color.FromArgb(235, 12, 16, 20), enemy ? (compact ? 2.2f : 3f) : (compact ? 3.3f : 4.1f))) g.DrawEllipse(halo, rect);
                    using (Pen ring = new Pen(enemy ? Color.FromArgb(155, 32, 32) : color, enemy ? (compact ? 1f : 1.25f) : (compact ? 1.5f : 2f))) g.DrawEllipse(ring, rect);
                    if (hero.Id == SelectedHeroId) {
                        RectangleF hot = RectangleF.Inflate(rect, compact ? 3f : 5f, compact ? 3f : 5f);
                        using (Pen gold = new Pen(Color.Gold, compact ? 2.5f : 4f)) g.DrawEllipse(gold, hot);
                    }
                }
            }
            g.Restore(state);
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            string name = null;
            // A full-size default portrait (44) gives a 24 px radius; a compact standard one (14)
            // would give 9, so the 12 px floor applies.
            float hitRadius = Math.Max(12f, PortraitDiameter / 2f + 2f);
            float best = hitRadius * hitRadius;
            // Hit testing uses hero positions even when portraits are hidden, but not while the
            // panel display is off and no map is drawn.
            if (PanelDisplayEnabled && art != null && mapRect.Contains(e.Location)) {
                foreach (OfflineMapTracks.Marker marker in markers) {
                    HeroPosition.SceneHero hero = marker.Hero;
                    PointF p = Map(new PointF((float)hero.X, (float)hero.Y));
                    // Comparing squared distances avoids a square root; with <=, the later marker
                    // in the list wins a tie.
                    float d = (p.X - e.X) * (p.X - e.X) + (p.Y - e.Y) * (p.Y - e.Y);
                    if (d <= best) { best = d; name = hero.Name;
                        if (ShowCoordinates) name += string.Format(System.Globalization.CultureInfo.InvariantCulture, "  当前位置 ({0:F2}, {1:F2})", hero.X, hero.Y);
                        if (ShowGoalCoordinates && hero.GoalX.HasValue && hero.GoalY.HasValue) name += " → (" + hero.GoalX.Value + ", " + hero.GoalY.Value + ")";
                    }
                }
            }
            // SetToolTip is called only on a change of text, so small moves over the same hero do
            // not reset the tooltip.
            if (hover != name) { hover = name; tip.SetToolTip(this, name ?? ""); }
        }
    }
}
