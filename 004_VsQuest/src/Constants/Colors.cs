/*
 * Exposes named packed-color integers for spell effects, particles, altars, shop cards and summon
 * tiers. Each property is expression-bodied, so every read calls a Vintage Story ColorUtil method
 * again and nothing is cached. Two builders are used with different argument orders. The ToRgba
 * group passes alpha first, as Black shows with 255 then 10, 10, 10. The altar and shop groups
 * call ColorFromRgba with alpha last, as ShopGold shows with 255, 215, 0 then 255. A new entry
 * must follow the argument order of the builder it calls, or its alpha and color channels shift.
 */
using Vintagestory.API.MathTools;

namespace VsQuest.Constants
{
    /// <summary>
    /// Named color values for spell effects, particles, and UI.
    /// </summary>
    public static class Colors
    {
        /// <summary>
        /// DefaultCast and DefaultTracker use partial alpha (200 and 230). The particle, dash,
        /// impact and jump defaults pass identical arguments but are separate properties, so
        /// changing one leaves the others as they are.
        /// </summary>
        public static int DefaultCast => ColorUtil.ToRgba(200, 120, 120, 120);
        public static int DefaultParticle => ColorUtil.ToRgba(255, 200, 200, 200);
        public static int DefaultDash => ColorUtil.ToRgba(255, 200, 200, 200);
        public static int DefaultImpact => ColorUtil.ToRgba(255, 200, 200, 200);
        public static int DefaultJump => ColorUtil.ToRgba(255, 200, 200, 200);
        public static int DefaultTracker => ColorUtil.ToRgba(230, 200, 160, 80);

        /// <summary>
        /// DefaultSpark passes the same arguments as Spark further down; the two are independent
        /// and must be edited separately to stay equal.
        /// </summary>
        public static int DefaultSandAnchor => ColorUtil.ToRgba(255, 240, 200, 100);
        public static int DefaultVoidBarrage => ColorUtil.ToRgba(255, 128, 140, 178);
        public static int DefaultSpark => ColorUtil.ToRgba(255, 255, 200, 100);

        /// <summary>
        /// Each elemental pair pairs a base color with a brighter or darker variant, for example
        /// Poison at 200, 50, 200, 50 against PoisonBright at 255, 80, 255, 60.
        /// </summary>
        public static int Fire => ColorUtil.ToRgba(255, 255, 120, 40);
        public static int FireDark => ColorUtil.ToRgba(255, 180, 60, 20);
        public static int Poison => ColorUtil.ToRgba(200, 50, 200, 50);
        public static int PoisonBright => ColorUtil.ToRgba(255, 80, 255, 60);
        public static int Ice => ColorUtil.ToRgba(220, 180, 220, 255);
        public static int IceBright => ColorUtil.ToRgba(255, 200, 240, 255);
        public static int Shadow => ColorUtil.ToRgba(200, 40, 0, 60);
        public static int ShadowDeep => ColorUtil.ToRgba(180, 20, 0, 40);
        public static int Lightning => ColorUtil.ToRgba(255, 255, 255, 180);
        public static int LightningBlue => ColorUtil.ToRgba(255, 180, 200, 255);
        public static int Holy => ColorUtil.ToRgba(255, 255, 240, 200);
        public static int HolyGold => ColorUtil.ToRgba(255, 255, 200, 80);
        public static int Blood => ColorUtil.ToRgba(220, 180, 20, 20);
        public static int BloodDark => ColorUtil.ToRgba(200, 120, 10, 10);
        public static int Arcane => ColorUtil.ToRgba(200, 120, 50, 200);
        public static int ArcaneBright => ColorUtil.ToRgba(255, 160, 80, 255);
        /// <summary>
        /// The three smoke shades differ in both level and opacity: SmokeLight has the brightest
        /// channels at 100 but the lowest alpha at 80.
        /// </summary>
        public static int Smoke => ColorUtil.ToRgba(140, 60, 60, 60);
        public static int SmokeDark => ColorUtil.ToRgba(140, 30, 30, 30);
        public static int SmokeLight => ColorUtil.ToRgba(80, 100, 100, 100);
        public static int Void => ColorUtil.ToRgba(180, 10, 0, 20);
        public static int Nature => ColorUtil.ToRgba(200, 60, 180, 40);
        public static int NatureBright => ColorUtil.ToRgba(255, 100, 220, 80);
        public static int Chain => ColorUtil.ToRgba(200, 150, 100, 200);
        public static int Shield => ColorUtil.ToRgba(200, 100, 150, 220);
        public static int ShieldGold => ColorUtil.ToRgba(220, 220, 180, 80);
        public static int White => ColorUtil.ToRgba(255, 255, 255, 255);
        public static int Black => ColorUtil.ToRgba(255, 10, 10, 10);

        public static int MechaSpark => ColorUtil.ToRgba(255, 255, 200, 60);
        public static int MechaOrange => ColorUtil.ToRgba(240, 255, 140, 20);
        public static int MechaSmoke => ColorUtil.ToRgba(160, 80, 70, 60);
        public static int MechaCore => ColorUtil.ToRgba(255, 255, 80, 0);

        public static int BoneWhite => ColorUtil.ToRgba(220, 230, 220, 200);
        public static int BoneMarrow => ColorUtil.ToRgba(200, 160, 200, 80);
        public static int BoneRage => ColorUtil.ToRgba(240, 200, 40, 30);
        public static int BoneDust => ColorUtil.ToRgba(150, 180, 170, 140);
        public static int StoneGrey => ColorUtil.ToRgba(180, 120, 110, 100);

        public static int CryptPurple => ColorUtil.ToRgba(200, 100, 40, 140);
        public static int CryptDeep => ColorUtil.ToRgba(180, 60, 20, 100);
        public static int AncientDust => ColorUtil.ToRgba(140, 140, 130, 110);

        public static int ToxicGreen => ColorUtil.ToRgba(220, 40, 220, 30);
        public static int Miasma => ColorUtil.ToRgba(180, 80, 60, 120);
        public static int MiasmaBright => ColorUtil.ToRgba(220, 120, 100, 180);
        public static int Corruption => ColorUtil.ToRgba(200, 60, 30, 80);

        /// <summary>
        /// AmbientAlive, AmbientDormant and AmbientBase share the color 167, 139, 250 and differ
        /// only in alpha (255, 80 and 200), so only the opacity changes between them.
        /// </summary>
        public static int AmbientAlive => ColorUtil.ToRgba(255, 167, 139, 250);
        public static int AmbientDormant => ColorUtil.ToRgba(80, 167, 139, 250);
        public static int AmbientReady => ColorUtil.ToRgba(220, 180, 100, 255);
        public static int AmbientReadySpark => ColorUtil.ToRgba(255, 200, 150, 255);
        public static int AmbientBase => ColorUtil.ToRgba(200, 167, 139, 250);

        public static int Ember => ColorUtil.ToRgba(200, 230, 180, 80);
        public static int Spark => ColorUtil.ToRgba(255, 255, 200, 100);
        public static int Burst => ColorUtil.ToRgba(255, 240, 200, 120);
        /// <summary>
        /// AshBoltSmoke repeats SmokeDark's arguments exactly.
        /// </summary>
        public static int AshBoltSmoke => ColorUtil.ToRgba(140, 30, 30, 30);
        public static int Environment => ColorUtil.ToRgba(255, 200, 180, 120);

        public static int AltarDefault => ColorUtil.ColorFromRgba(100, 180, 255, 200);
        public static int AltarSpark => ColorUtil.ColorFromRgba(150, 210, 255, 180);

        public static int ShopTier1 => ColorUtil.ColorFromRgba(220, 180, 255, 255);
        public static int ShopTier2 => ColorUtil.ColorFromRgba(255, 150, 200, 255);
        public static int ShopTier3 => ColorUtil.ColorFromRgba(255, 100, 240, 255);
        public static int ShopSpark => ColorUtil.ColorFromRgba(255, 240, 255, 255);
        /// <summary>
        /// ShopCardBg at alpha 100 and ShopCardBorder at alpha 180 are the only partly transparent
        /// shop entries.
        /// </summary>
        public static int ShopCardBg => ColorUtil.ColorFromRgba(50, 30, 80, 100);
        public static int ShopCardBorder => ColorUtil.ColorFromRgba(150, 110, 200, 180);
        public static int ShopGold => ColorUtil.ColorFromRgba(255, 215, 0, 255);

        /// <summary>
        /// SummonTierDefault's channels lie between tier 1 and tier 2, while SummonTier3 is a
        /// near-black 30, 20, 40 at alpha 220.
        /// </summary>
        public static int SummonTier1 => ColorUtil.ToRgba(160, 100, 50, 180);
        public static int SummonTier2 => ColorUtil.ToRgba(200, 160, 60, 230);
        public static int SummonTier3 => ColorUtil.ToRgba(220, 30, 20, 40);
        public static int SummonTierDefault => ColorUtil.ToRgba(180, 120, 50, 180);
    }
}
