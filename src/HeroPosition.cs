using System.Collections.Generic;
using System.Drawing;

/// <summary>
/// The live scene's records. Public fields let the JSON shim fill them.
/// </summary>
internal static partial class HeroPosition
{
    internal sealed class SceneHero
    {
        public uint Id, Type;
        public string Name;
        public int Level, Owner;
        public double X, Y;
        /// <summary>
        /// Health and Mana are in hundredths: Health 45000 with MaxHealth 600 is three quarters.
        /// </summary>
        public int Health, MaxHealth, Mana, MaxMana;
        public uint GameTick;
        /// <summary>
        /// A percentage taken off every cooldown.
        /// </summary>
        public int CooldownReduction;
        public bool CastRestricted;
        public List<SkillSlot> Skills = new List<SkillSlot>();
        /// <summary>
        /// Never null: OfflineMapTracks.Update simplifies it for every hero.
        /// </summary>
        public List<PointF> PlannedRoute = new List<PointF>();
        public int? GoalX, GoalY;
    }

    internal sealed class SkillSlot { public int Slot, Id, Level, Began; }

    internal sealed class SceneWard { public double X, Y; }
}
