using BepInEx.Configuration;

namespace TaldaRo;

/// <summary>
/// All the mods' settings, bound once. BepInEx writes each DLL's own cfg the
/// first time it loads, so the descriptions say what to expect there.
/// </summary>
internal static class Settings
{
    // Rocket Launcher -----------------------------------------------------

    internal static ConfigEntry<int> RocketsPerCharge;
    internal static ConfigEntry<float> RocketReloadSeconds;
    internal static ConfigEntry<float> RocketPriceMultiplier;
    internal static ConfigEntry<int> RocketContactDamage;
    internal static ConfigEntry<int> RocketSplashCloseDamage;
    internal static ConfigEntry<int> RocketSplashEdgeDamage;
    internal static ConfigEntry<float> RocketSplashRadius;
    internal static ConfigEntry<float> RocketSplashKnockback;
    internal static ConfigEntry<float> RocketRecoil;
    internal static ConfigEntry<float> RocketSpeed;
    internal static ConfigEntry<float> RocketLifetime;

    // Plasma Rifle --------------------------------------------------------

    internal static ConfigEntry<int> PlasmaShotsPerCharge;
    internal static ConfigEntry<float> PlasmaTimeBetweenShots;
    internal static ConfigEntry<float> PlasmaPriceMultiplier;
    internal static ConfigEntry<int> PlasmaDamage;
    internal static ConfigEntry<float> PlasmaBoltSpeed;
    internal static ConfigEntry<float> PlasmaBoltLifetime;
    internal static ConfigEntry<float> PlasmaBodyGlow;

    // Ember Wand ----------------------------------------------------------

    internal static ConfigEntry<int> EmberFireballsPerCharge;
    internal static ConfigEntry<float> EmberChargeSeconds;
    internal static ConfigEntry<float> EmberReloadSeconds;
    internal static ConfigEntry<float> EmberPriceMultiplier;
    internal static ConfigEntry<int> EmberDirectDamage;
    internal static ConfigEntry<int> EmberSplashDamage;
    internal static ConfigEntry<float> EmberSplashRadius;
    internal static ConfigEntry<float> EmberKnockback;
    internal static ConfigEntry<float> EmberFireballSpeed;
    internal static ConfigEntry<float> EmberFireballLifetime;
    internal static ConfigEntry<string> EmberChargeLines;

    /// <summary>
    /// Shared by the Ember Wand's and the Ember Staff's VoiceLines. Editing this string changes the
    /// default for both. Only the wand's entry is force-updated on old configs.
    /// </summary>
    private const string EmberLinesDefault = "O ember spirit, burn!|Flame, engulf my enemies!|Blast my foes with thy wrath!";
    /// <summary>
    /// Shared by the Frost Wand and Frost Staff defaults. Lines are split on | and one is picked at
    /// random, so a | inside a phrase splits it in two.
    /// </summary>
    private const string FrostLinesDefault = "Frost! Obey me!|Bring forth winter!|Spirit of winter, freeze them!";
    /// <summary>
    /// Shared by the Lightning Wand and the Lightning Staff defaults.
    /// </summary>
    private const string LightningLinesDefault = "Zeus, heed my call|Heavens, unleash your wrath!|Lightning strike";

    /// <summary>
    /// Bumped whenever a wand's default voice lines change, so the new text
    /// reaches existing configs (which otherwise keep the line they were
    /// written with).
    /// </summary>
    private const int VoiceLinesVersion = 2;

    // Frost Wand ------------------------------------------------------

    internal static ConfigEntry<int> FrostCastsPerCharge;
    internal static ConfigEntry<float> FrostIcicleInterval;
    internal static ConfigEntry<float> FrostLaunchDelay;
    internal static ConfigEntry<float> FrostStunSeconds;
    internal static ConfigEntry<float> FrostReloadSeconds;
    internal static ConfigEntry<float> FrostPriceMultiplier;
    internal static ConfigEntry<int> FrostIcicleCount;
    internal static ConfigEntry<int> FrostIcicleDamage;
    internal static ConfigEntry<float> FrostSpawnDistanceMin;
    internal static ConfigEntry<float> FrostSpawnDistanceMax;
    internal static ConfigEntry<float> FrostSpawnForwardOffset;
    internal static ConfigEntry<float> FrostIcicleSpeed;
    internal static ConfigEntry<float> FrostIcicleLifetime;
    internal static ConfigEntry<string> FrostChargeLines;

    // Healing Wand --------------------------------------------------------

    internal static ConfigEntry<int> HealCharges;
    internal static ConfigEntry<float> HealReloadSeconds;
    internal static ConfigEntry<float> HealPriceMultiplier;
    internal static ConfigEntry<int> HealBeamPerSecond;
    internal static ConfigEntry<float> HealBeamSeconds;
    internal static ConfigEntry<float> HealBeamRange;
    internal static ConfigEntry<int> HealAreaPerSecond;
    internal static ConfigEntry<float> HealAreaSeconds;
    internal static ConfigEntry<float> HealAreaRadius;
    internal static ConfigEntry<float> HealLookUpAngle;
    internal static ConfigEntry<string> HealChargeLines;

    // Lightning Wand ------------------------------------------------------

    internal static ConfigEntry<int> LightningCasts;
    internal static ConfigEntry<float> LightningReloadSeconds;
    internal static ConfigEntry<float> LightningPriceMultiplier;
    internal static ConfigEntry<float> LightningChargeSeconds;
    internal static ConfigEntry<int> LightningChargesPerBolt;
    internal static ConfigEntry<int> LightningMaxTargets;
    internal static ConfigEntry<float> LightningChainDelay;
    internal static ConfigEntry<float> LightningChainRange;
    internal static ConfigEntry<float> LightningRange;
    internal static ConfigEntry<float> LightningStunSeconds;
    internal static ConfigEntry<int> LightningDamagePerCharge;
    internal static ConfigEntry<int> LightningMaxDamageCharges;
    internal static ConfigEntry<float> LightningBoltSeconds;
    internal static ConfigEntry<string> LightningChargeLines;

    // Ember Staff ---------------------------------------------------------

    internal static ConfigEntry<int> StaffCasts;
    internal static ConfigEntry<float> StaffReloadSeconds;
    internal static ConfigEntry<float> StaffChargeSeconds;
    internal static ConfigEntry<int> StaffFireballs;
    internal static ConfigEntry<float> StaffVolleyGap;
    internal static ConfigEntry<float> StaffLookUpAngle;
    internal static ConfigEntry<float> StaffRingRadius;
    internal static ConfigEntry<float> StaffCastRange;
    internal static ConfigEntry<float> StaffInfernoSeconds;
    internal static ConfigEntry<int> StaffInfernoEnemyDps;
    internal static ConfigEntry<int> StaffInfernoAllyDps;
    internal static ConfigEntry<int> StaffInfernoBatteryBars;
    internal static ConfigEntry<float> StaffInfernoMaxHeight;
    internal static ConfigEntry<string> StaffVoiceLines;
    internal static ConfigEntry<float> StaffChargeUpSeconds;
    internal static ConfigEntry<string> StaffChargeUpLine;
    internal static ConfigEntry<string> StaffReleaseLine;

    // Frost Staff ---------------------------------------------------------

    internal static ConfigEntry<int> FrostStaffBars;
    internal static ConfigEntry<float> FrostStaffReloadSeconds;
    internal static ConfigEntry<int> FrostStaffIcicles;
    internal static ConfigEntry<int> FrostStaffIciclesAtOnce;
    internal static ConfigEntry<int> FrostStaffIcicleDamage;
    internal static ConfigEntry<int> FrostStaffWallImpactDamage;
    internal static ConfigEntry<float> FrostStaffInterval;
    internal static ConfigEntry<float> FrostStaffLaunchDelay;
    internal static ConfigEntry<float> FrostStaffLookUpAngle;
    internal static ConfigEntry<float> FrostStaffWallRange;
    internal static ConfigEntry<float> FrostStaffWallLength;
    internal static ConfigEntry<float> FrostStaffWallThickness;
    internal static ConfigEntry<float> FrostStaffWallHeight;
    internal static ConfigEntry<float> FrostStaffWallSeconds;
    internal static ConfigEntry<int> FrostStaffWallSegments;
    internal static ConfigEntry<float> FrostStaffWallHeightVariation;
    internal static ConfigEntry<float> FrostStaffWallRiseStagger;
    internal static ConfigEntry<float> FrostStaffSlowSeconds;
    internal static ConfigEntry<float> FrostStaffSlowFactor;
    internal static ConfigEntry<int> FrostStaffWallBatteryBars;
    internal static ConfigEntry<string> FrostStaffVoiceLines;
    internal static ConfigEntry<float> FrostStaffChargeUpSeconds;
    internal static ConfigEntry<string> FrostStaffChargeUpLine;
    internal static ConfigEntry<string> FrostStaffReleaseLine;

    // Lightning Staff -----------------------------------------------------

    internal static ConfigEntry<int> LStaffBars;
    internal static ConfigEntry<float> LStaffReloadSeconds;
    internal static ConfigEntry<float> LStaffChannel;
    internal static ConfigEntry<int> LStaffStrikes;
    internal static ConfigEntry<float> LStaffStrikeGap;
    internal static ConfigEntry<float> LStaffScreenRange;
    internal static ConfigEntry<float> LStaffScreenAngle;
    internal static ConfigEntry<int> LStaffChargeDamage;
    internal static ConfigEntry<int> LStaffMaxDamageCharges;
    internal static ConfigEntry<float> LStaffLookUpAngle;
    internal static ConfigEntry<float> LStaffOrbSpeed;
    internal static ConfigEntry<float> LStaffOrbHomingRange;
    internal static ConfigEntry<float> LStaffOrbHomingTurn;
    internal static ConfigEntry<float> LStaffOrbRadius;
    internal static ConfigEntry<float> LStaffOrbSeconds;
    internal static ConfigEntry<float> LStaffOrbStrikeInterval;
    internal static ConfigEntry<float> LStaffOrbStrikeRange;
    internal static ConfigEntry<int> LStaffOrbBatteryBars;
    internal static ConfigEntry<string> LStaffVoiceLines;
    internal static ConfigEntry<float> LStaffChargeUpSeconds;
    internal static ConfigEntry<string> LStaffChargeUpLine;
    internal static ConfigEntry<string> LStaffReleaseLine;

    // Evolution Crystal ---------------------------------------------------

    internal static ConfigEntry<float> CrystalPriceVsWand;
    internal static ConfigEntry<float> CrystalStaffPriceVsWand;
    internal static ConfigEntry<float> CrystalRange;
    internal static ConfigEntry<int> CrystalMaxInShop;

    /// <summary>
    /// Must be called once, before any entry is read. Every field stays null until this runs. Each
    /// Bind returns the existing entry if the file already holds that section and key. A saved
    /// value takes precedence over the default here, which is why the voice-line migration at the
    /// end is needed. Values outside an AcceptableValueRange are clamped to its bounds by BepInEx.
    /// </summary>
    internal static void Bind(ConfigFile cfg)
    {
        // Section and key names are the identity in the cfg file. Renaming either orphans the
        // user's saved value, and the entry falls back to its default.
        RocketsPerCharge = cfg.Bind("Rocket Launcher", "RocketsPerCharge", 6,
            new ConfigDescription("Rockets per full battery charge (one battery bar each).", new AcceptableValueRange<int>(1, 20)));
        RocketReloadSeconds = cfg.Bind("Rocket Launcher", "ReloadSeconds", 12f,
            new ConfigDescription("Seconds from firing until the next rocket is loaded.", new AcceptableValueRange<float>(0.3f, 120f)));
        RocketPriceMultiplier = cfg.Bind("Rocket Launcher", "PriceMultiplier", 2f,
            new ConfigDescription("Shop price as a multiple of the vanilla shotgun's.", new AcceptableValueRange<float>(0.1f, 20f)));
        // For an enemy hit directly and standing in the close band, the defaults add up to 300 +
        // 300 = 600 damage.
        RocketContactDamage = cfg.Bind("Rocket Launcher", "ContactDamage", 300,
            new ConfigDescription("Damage to the enemy or player a rocket hits directly (added to the splash for enemies).", new AcceptableValueRange<int>(0, 5000)));
        RocketSplashCloseDamage = cfg.Bind("Rocket Launcher", "SplashCloseDamage", 300,
            new ConfigDescription("Splash damage to enemies within half the splash radius. Splash never damages players.", new AcceptableValueRange<int>(0, 5000)));
        RocketSplashEdgeDamage = cfg.Bind("Rocket Launcher", "SplashEdgeDamage", 150,
            new ConfigDescription("Splash damage to enemies out to the full splash radius.", new AcceptableValueRange<int>(0, 5000)));
        // The close band is half this radius. With the default 4 m, enemies within 2 m take
        // SplashCloseDamage (300) and those from 2 to 4 m take SplashEdgeDamage (150).
        RocketSplashRadius = cfg.Bind("Rocket Launcher", "SplashRadius", 4.0f,
            new ConfigDescription("Splash radius in metres (4 = the zero-gravity orb). Close range is half of this.", new AcceptableValueRange<float>(0.5f, 15f)));
        RocketSplashKnockback = cfg.Bind("Rocket Launcher", "SplashKnockback", 60f,
            new ConfigDescription("How hard the blast throws enemies, players and items (60 = the pulse grenade).", new AcceptableValueRange<float>(0f, 300f)));
        RocketRecoil = cfg.Bind("Rocket Launcher", "Recoil", 40f,
            new ConfigDescription("Kick on the shooter when firing, opposite the aim (the game's magic staffs use 10).", new AcceptableValueRange<float>(0f, 200f)));
        RocketSpeed = cfg.Bind("Rocket Launcher", "RocketSpeed", 30f,
            new ConfigDescription("Rocket speed in metres per second.", new AcceptableValueRange<float>(1f, 200f)));
        RocketLifetime = cfg.Bind("Rocket Launcher", "RocketLifetime", 4f,
            new ConfigDescription("Seconds before a rocket that hasn't hit anything explodes in the air.", new AcceptableValueRange<float>(0.2f, 30f)));

        // Each shot spends one bar, so the default of 12 allows 12 bolts per charge. At
        // TimeBetweenShots 0.25 that is about 3 seconds of continuous fire.
        PlasmaShotsPerCharge = cfg.Bind("Plasma Rifle", "ShotsPerCharge", 12,
           new ConfigDescription("Bolts per full battery charge (one battery bar each).", new AcceptableValueRange<int>(1, 30)));
        // 1 / 0.25 gives about 4 shots a second. The lower bound of 0.05 caps the rate at 20 a
        // second.
        PlasmaTimeBetweenShots = cfg.Bind("Plasma Rifle", "TimeBetweenShots", 0.25f,
            new ConfigDescription("Minimum seconds between shots (0.25 = about 4 a second).", new AcceptableValueRange<float>(0.05f, 10f)));
        PlasmaPriceMultiplier = cfg.Bind("Plasma Rifle", "PriceMultiplier", 2f,
            new ConfigDescription("Shop price as a multiple of the vanilla shotgun's.", new AcceptableValueRange<float>(0.1f, 20f)));
        PlasmaDamage = cfg.Bind("Plasma Rifle", "Damage", 250,
            new ConfigDescription("Damage to the enemy or player a bolt hits. No splash.", new AcceptableValueRange<int>(0, 5000)));
        PlasmaBoltSpeed = cfg.Bind("Plasma Rifle", "BoltSpeed", 60f,
            new ConfigDescription("Bolt speed in metres per second.", new AcceptableValueRange<float>(1f, 300f)));
        PlasmaBoltLifetime = cfg.Bind("Plasma Rifle", "BoltLifetime", 2f,
            new ConfigDescription("Seconds before a bolt that hasn't hit anything fades out.", new AcceptableValueRange<float>(0.1f, 20f)));
        PlasmaBodyGlow = cfg.Bind("Plasma Rifle", "BodyGlow", 0.3f,
            new ConfigDescription("How much the white body glows so it stays visible in dark rooms (0 = none).", new AcceptableValueRange<float>(0f, 2f)));

        EmberFireballsPerCharge = cfg.Bind("Ember Wand", "FireballsPerCharge", 12,
            new ConfigDescription("Fireballs per full battery charge (one battery bar each).", new AcceptableValueRange<int>(1, 30)));
        EmberChargeSeconds = cfg.Bind("Ember Wand", "ChargeSeconds", 2f,
            new ConfigDescription("Seconds the fireball grows at the tip before it launches.", new AcceptableValueRange<float>(0.1f, 10f)));
        EmberReloadSeconds = cfg.Bind("Ember Wand", "ReloadSeconds", 2f,
            new ConfigDescription("Seconds after a fireball launches until the wand is ready again.", new AcceptableValueRange<float>(0.2f, 60f)));
        EmberPriceMultiplier = cfg.Bind("Ember Wand", "PriceMultiplier", 1f,
            new ConfigDescription("Shop price as a multiple of the vanilla gun's (the handgun; 1 = same price).", new AcceptableValueRange<float>(0.1f, 20f)));
        // A direct hit also takes the splash, so a struck target loses 120 + 30 = 150 with the
        // defaults.
        EmberDirectDamage = cfg.Bind("Ember Wand", "DirectDamage", 120,
            new ConfigDescription("Damage to the enemy or player a fireball hits directly (they also take the splash).", new AcceptableValueRange<int>(0, 5000)));
        // The caster is not excluded, so a fireball cast point-blank can hurt its user.
        EmberSplashDamage = cfg.Bind("Ember Wand", "SplashDamage", 30,
            new ConfigDescription("Splash damage to every enemy and player in the radius, the caster included.", new AcceptableValueRange<int>(0, 5000)));
        EmberSplashRadius = cfg.Bind("Ember Wand", "SplashRadius", 0.8f,
            new ConfigDescription("Splash radius in metres.", new AcceptableValueRange<float>(0.1f, 10f)));
        EmberKnockback = cfg.Bind("Ember Wand", "Knockback", 10f,
            new ConfigDescription("How hard the blast pushes (60 = the pulse grenade).", new AcceptableValueRange<float>(0f, 300f)));
        EmberFireballSpeed = cfg.Bind("Ember Wand", "FireballSpeed", 15f,
            new ConfigDescription("Fireball speed in metres per second.", new AcceptableValueRange<float>(1f, 100f)));
        EmberFireballLifetime = cfg.Bind("Ember Wand", "FireballLifetime", 5f,
            new ConfigDescription("Seconds before a fireball that hasn't hit anything bursts in the air.", new AcceptableValueRange<float>(0.2f, 30f)));
        // This uses the plain-description Bind overload, so no acceptable range is set. An empty
        // string is allowed and means silence.
        EmberChargeLines = cfg.Bind("Ember Wand", "VoiceLines", EmberLinesDefault,
           "What the caster says (text-to-speech) while charging. Separate several lines with | to pick one at random. Leave empty to stay silent.");

        FrostCastsPerCharge = cfg.Bind("Frost Wand", "CastsPerCharge", 12,
            new ConfigDescription("Casts per full battery charge (one battery bar each; every cast fires all the icicles).", new AcceptableValueRange<int>(1, 30)));
        FrostReloadSeconds = cfg.Bind("Frost Wand", "ReloadSeconds", 2f,
            new ConfigDescription("Seconds after the last icicle flies until the wand is ready again.", new AcceptableValueRange<float>(0.2f, 60f)));
        FrostPriceMultiplier = cfg.Bind("Frost Wand", "PriceMultiplier", 1f,
            new ConfigDescription("Shop price as a multiple of the vanilla gun's (the handgun; 1 = same price).", new AcceptableValueRange<float>(0.1f, 20f)));
        FrostIcicleCount = cfg.Bind("Frost Wand", "IciclesPerVolley", 4,
            new ConfigDescription("Icicles per cast. They form one after another in a ring round the tip.", new AcceptableValueRange<int>(1, 20)));
        // The Frost Wand's IcicleInterval and LaunchDelay are bound before IcicleCount in the file
        // layout but after it in code. Only the key name matters, not the order.
        FrostIcicleInterval = cfg.Bind("Frost Wand", "IcicleInterval", 0.5f,
            new ConfigDescription("Seconds between one icicle forming and the next.", new AcceptableValueRange<float>(0.05f, 3f)));
        // With the defaults (4 icicles, 0.5 s interval, 1 s delay), the last icicle forms 1.5 s
        // after the first and flies at 2.5 s. ReloadSeconds then counts from that moment.
        FrostLaunchDelay = cfg.Bind("Frost Wand", "LaunchDelay", 1f,
            new ConfigDescription("Seconds after an icicle forms until it flies, angled from its spot towards the crosshair.", new AcceptableValueRange<float>(0f, 5f)));
        FrostIcicleDamage = cfg.Bind("Frost Wand", "IcicleDamage", 60,
            new ConfigDescription("Damage per Frost Wand icicle to the enemy or player it hits. No splash.", new AcceptableValueRange<int>(0, 5000)));
        // This entry lives in [Frost Wand] but also sets the freeze time for Frost Staff icicles.
        FrostStunSeconds = cfg.Bind("Frost Wand", "StunSeconds", 2f,
            new ConfigDescription("How long an enemy hit by an icicle is frozen in place, encased in ice (Frost Wand and Frost Staff); another hit keeps it frozen longer.", new AcceptableValueRange<float>(0f, 20f)));
        // Min and max each range from 0 to 3 independently. Nothing here keeps Min at or below
        // Max.
        FrostSpawnDistanceMin = cfg.Bind("Frost Wand", "SpawnDistanceMin", 0.3f,
            new ConfigDescription("Closest an icicle forms to the wand's line, in metres (on the plane SpawnForwardOffset in front of the tip).", new AcceptableValueRange<float>(0f, 3f)));
        FrostSpawnDistanceMax = cfg.Bind("Frost Wand", "SpawnDistanceMax", 0.5f,
            new ConfigDescription("Farthest an icicle forms from the wand's line, in metres.", new AcceptableValueRange<float>(0f, 3f)));
        FrostSpawnForwardOffset = cfg.Bind("Frost Wand", "SpawnForwardOffset", 0.1f,
            new ConfigDescription("How far in front of the tip, in metres, the icicles form.", new AcceptableValueRange<float>(0f, 2f)));
        FrostIcicleSpeed = cfg.Bind("Frost Wand", "IcicleSpeed", 25f,
            new ConfigDescription("Icicle speed in metres per second.", new AcceptableValueRange<float>(1f, 200f)));
        FrostIcicleLifetime = cfg.Bind("Frost Wand", "IcicleLifetime", 3f,
            new ConfigDescription("Seconds before an icicle that hasn't hit anything shatters.", new AcceptableValueRange<float>(0.2f, 30f)));
        FrostChargeLines = cfg.Bind("Frost Wand", "VoiceLines", FrostLinesDefault,
            "What the caster says (text-to-speech) while charging. Separate several lines with | to pick one at random. Leave empty to stay silent.");

        // The key is CastsPerCharge while the field is HealCharges. Code reads the field, but the
        // cfg shows the key.
        HealCharges = cfg.Bind("Healing Wand", "CastsPerCharge", 2,
            new ConfigDescription("Heals per full battery charge (one battery bar each).", new AcceptableValueRange<int>(1, 30)));
        HealReloadSeconds = cfg.Bind("Healing Wand", "ReloadSeconds", 5f,
            new ConfigDescription("Seconds after a cast until the wand can cast again.", new AcceptableValueRange<float>(0.2f, 60f)));
        HealPriceMultiplier = cfg.Bind("Healing Wand", "PriceMultiplier", 1f,
            new ConfigDescription("Shop price as a multiple of the vanilla gun's (the handgun; 1 = same price).", new AcceptableValueRange<float>(0.1f, 20f)));
        HealBeamPerSecond = cfg.Bind("Healing Wand", "BeamHealPerSecond", 20,
            new ConfigDescription("Beam (aimed at a player): health restored to them each second.", new AcceptableValueRange<int>(0, 500)));
        // One heal lands per full second, so 5 s at 20 per second restores 100. A non-whole value
        // such as 5.5 still gives 5 heals.
        HealBeamSeconds = cfg.Bind("Healing Wand", "BeamSeconds", 5f,
            new ConfigDescription("How long the beam lasts (one heal per full second).", new AcceptableValueRange<float>(1f, 30f)));
        HealBeamRange = cfg.Bind("Healing Wand", "BeamRange", 15f,
            new ConfigDescription("How far away, in metres, a player can be to lock the beam on.", new AcceptableValueRange<float>(1f, 60f)));
        HealAreaPerSecond = cfg.Bind("Healing Wand", "AreaHealPerSecond", 10,
            new ConfigDescription("Area (wand pointed at the sky): health restored each second to every player in the orb, the caster included.", new AcceptableValueRange<int>(0, 500)));
        // The defaults give 5 heals of 10 each, so every player in the orb regains up to 50.
        HealAreaSeconds = cfg.Bind("Healing Wand", "AreaSeconds", 5f,
            new ConfigDescription("How long the healing orb stays (one heal per full second).", new AcceptableValueRange<float>(1f, 30f)));
        HealAreaRadius = cfg.Bind("Healing Wand", "AreaRadius", 2f,
            new ConfigDescription("Radius of the healing orb in metres.", new AcceptableValueRange<float>(0.5f, 10f)));
        // The minimum of 10 degrees keeps a near-level look from triggering the area heal. The
        // maximum of 89 keeps the angle reachable below straight up.
        HealLookUpAngle = cfg.Bind("Healing Wand", "LookUpAngle", 50f,
            new ConfigDescription("How far up (degrees above level) the caster must look for the area heal (the void staff uses 50).", new AcceptableValueRange<float>(10f, 89f)));
        // The key is ChargeLines, unlike the other wands' VoiceLines. There is no default line,
        // and the migration does not touch it.
        HealChargeLines = cfg.Bind("Healing Wand", "ChargeLines", "",
            "What the caster says (text-to-speech) when casting. Separate several lines with | to pick one at random. Leave empty to stay silent.");

        // A bolt that finds no enemy does not spend a bar.
        LightningCasts = cfg.Bind("Lightning Wand", "BoltsPerCharge", 12,
            new ConfigDescription("Bolts per full battery charge (one battery bar each). A bolt that hits no enemy is free.", new AcceptableValueRange<int>(1, 30)));
        LightningReloadSeconds = cfg.Bind("Lightning Wand", "ReloadSeconds", 3f,
            new ConfigDescription("Seconds after a bolt until the wand can cast again.", new AcceptableValueRange<float>(0.2f, 60f)));
        // The key is PriceVsGun, unlike the other wands' PriceMultiplier.
        LightningPriceMultiplier = cfg.Bind("Lightning Wand", "PriceVsGun", 1f,
            new ConfigDescription("Shop price as a multiple of the vanilla gun's (the handgun; 1 = same price).", new AcceptableValueRange<float>(0.1f, 20f)));
        // The key is ChannelTime while the field is LightningChargeSeconds.
        LightningChargeSeconds = cfg.Bind("Lightning Wand", "ChannelTime", 2f,
            new ConfigDescription("Channel before the bolt: a yellow glow swells at the tip (up to 10 cm radius) while sparks crackle round it. The targets are picked where you aim when it fires.", new AcceptableValueRange<float>(0.05f, 10f)));
        // Charges are split across the targets, and the remainder goes to the first. For example,
        // 4 charges over 3 enemies gives 2, 1 and 1.
        LightningChargesPerBolt = cfg.Bind("Lightning Wand", "ChargesPerBolt", 4,
            new ConfigDescription("Charges in one bolt, shared out between the enemies it chains to (the first enemy gets any left over). Each charge deals ChargeDamage.", new AcceptableValueRange<int>(1, 20)));
        // The effective cap is the smaller of this and ChargesPerBolt. Each target needs at least
        // one charge, so MaxTargets 6 with 4 charges still stops at 4.
        LightningMaxTargets = cfg.Bind("Lightning Wand", "MaxTargets", 4,
            new ConfigDescription("Most enemies one bolt can chain to, the first included (never more than ChargesPerBolt).", new AcceptableValueRange<int>(1, 20)));
        LightningChainDelay = cfg.Bind("Lightning Wand", "ChainDelay", 0.2f,
            new ConfigDescription("Seconds after an enemy is struck before the bolt jumps to the next one.", new AcceptableValueRange<float>(0f, 2f)));
        LightningChainRange = cfg.Bind("Lightning Wand", "ChainRange", 6f,
            new ConfigDescription("How far, in metres, the bolt can jump from one enemy to the next. It only jumps along a clear line of sight between the two (walls, doors, props, players and other enemies block it), checked again at the moment of the jump.", new AcceptableValueRange<float>(1f, 30f)));
        LightningRange = cfg.Bind("Lightning Wand", "Range", 20f,
            new ConfigDescription("How far away, in metres, the first enemy can be.", new AcceptableValueRange<float>(2f, 60f)));
        LightningStunSeconds = cfg.Bind("Lightning Wand", "StunSeconds", 4f,
            new ConfigDescription("How long each struck enemy is stunned (and electrocuted), whatever its charges.", new AcceptableValueRange<float>(0.5f, 20f)));
        // Damage lands when the stun ends, not on impact, so with the defaults it comes 4 s after
        // the strike.
        LightningDamagePerCharge = cfg.Bind("Lightning Wand", "ChargeDamage", 50,
            new ConfigDescription("Damage per charge, dealt when the stun ends.", new AcceptableValueRange<int>(0, 1000)));
        // Per enemy, damage is min(charges held, this) × ChargeDamage. A lone enemy holding all 4
        // charges takes 2 × 50 = 100 with the defaults.
        LightningMaxDamageCharges = cfg.Bind("Lightning Wand", "MaxDamageCharges", 2,
            new ConfigDescription("Most charges that count towards one enemy's damage (2 = at most 2 x ChargeDamage, even for a lone enemy holding all the charges).", new AcceptableValueRange<int>(1, 20)));
        LightningBoltSeconds = cfg.Bind("Lightning Wand", "BoltSeconds", 0.5f,
            new ConfigDescription("How long each lightning bolt stays visible.", new AcceptableValueRange<float>(0.1f, 3f)));
        LightningChargeLines = cfg.Bind("Lightning Wand", "VoiceLines", LightningLinesDefault,
            "What the caster says (text-to-speech) while charging. Separate several lines with | to pick one at random. Leave empty to stay silent.");

        // Both volleys and infernos draw from one pool. With the defaults, 24 bars allow 8
        // infernos at 3 bars each, or 24 volleys.
        StaffCasts = cfg.Bind("Ember Staff", "BarsPerCharge", 24,
            new ConfigDescription("Battery bars per full charge. A volley uses one; an inferno uses InfernoBatteryBars.", new AcceptableValueRange<int>(1, 50)));
        StaffReloadSeconds = cfg.Bind("Ember Staff", "ReloadSeconds", 2f,
            new ConfigDescription("Seconds after a cast until the staff is ready again.", new AcceptableValueRange<float>(0.2f, 60f)));
        StaffChargeSeconds = cfg.Bind("Ember Staff", "ChargeSeconds", 2f,
            new ConfigDescription("Seconds the volley's fireballs grow at the head before they fly (like the Ember Wand).", new AcceptableValueRange<float>(0.1f, 10f)));
        // Per-fireball damage and splash come from the [Ember Wand] entries, not from this
        // section.
        StaffFireballs = cfg.Bind("Ember Staff", "FireballsPerVolley", 3,
            new ConfigDescription("Fireballs per volley. Each is an Ember Wand fireball (same damage and splash, set in [Ember Wand]).", new AcceptableValueRange<int>(1, 10)));
        // A volley of 3 with a 0.2 s gap releases over 0.4 s.
        StaffVolleyGap = cfg.Bind("Ember Staff", "VolleyGap", 0.2f,
            new ConfigDescription("Seconds between one fireball of the volley and the next.", new AcceptableValueRange<float>(0f, 2f)));
        // The same upward pose both starts the charge and, once the inferno is ready, puts it
        // away.
        StaffLookUpAngle = cfg.Bind("Ember Staff", "LookUpAngle", 50f,
            new ConfigDescription("How far up (degrees above level) to point the staff to charge the inferno (or, once ready, put it away again).", new AcceptableValueRange<float>(10f, 89f)));
        StaffRingRadius = cfg.Bind("Ember Staff", "InfernoRadiusMetres", 2f,
            new ConfigDescription("Radius in metres of the inferno (and of the ring that shows where it will be).", new AcceptableValueRange<float>(0.2f, 5f)));
        StaffCastRange = cfg.Bind("Ember Staff", "InfernoRange", 20f,
            new ConfigDescription("How far away, in metres, the inferno can be cast.", new AcceptableValueRange<float>(2f, 60f)));
        StaffInfernoSeconds = cfg.Bind("Ember Staff", "InfernoSeconds", 8f,
            new ConfigDescription("How long the inferno burns.", new AcceptableValueRange<float>(1f, 60f)));
        // Over the default 8 s, an enemy that stays inside takes 800.
        StaffInfernoEnemyDps = cfg.Bind("Ember Staff", "InfernoEnemyDamagePerSecond", 100,
            new ConfigDescription("Damage a second to enemies in the inferno.", new AcceptableValueRange<int>(0, 5000)));
        // The caster is included, so standing in one's own inferno for its full 8 s costs 400 with
        // the defaults.
        StaffInfernoAllyDps = cfg.Bind("Ember Staff", "InfernoPlayerDamagePerSecond", 50,
            new ConfigDescription("Damage a second to players in the inferno, the caster included.", new AcceptableValueRange<int>(0, 1000)));
        StaffInfernoBatteryBars = cfg.Bind("Ember Staff", "InfernoBatteryBars", 3,
            new ConfigDescription("Battery bars an inferno uses.", new AcceptableValueRange<int>(1, 30)));
        StaffInfernoMaxHeight = cfg.Bind("Ember Staff", "InfernoMaxHeight", 30f,
            new ConfigDescription("Tallest the inferno gets, in metres, when there's no ceiling above it.", new AcceptableValueRange<float>(2f, 100f)));
        // This defaults to the same lines as the Ember Wand but is a separate entry. The migration
        // does not update it.
        StaffVoiceLines = cfg.Bind("Ember Staff", "VoiceLines", EmberLinesDefault,
            "What the caster says (text-to-speech) when casting. Separate several lines with | to pick one at random. Leave empty to stay silent.");
        StaffChargeUpSeconds = cfg.Bind("Ember Staff", "ChargeUpSeconds", 4f,
            new ConfigDescription("How long to keep the staff pointed at the sky to charge the inferno (lowering it sooner cancels the charge).", new AcceptableValueRange<float>(0.1f, 20f)));
        StaffChargeUpLine = cfg.Bind("Ember Staff", "ChargeUpLine", "Ignis, arise from ash. Take form, take flame, and burn.",
            "What the caster says (text-to-speech) as they start charging the inferno. Separate several lines with | to pick one at random. Leave empty to stay silent.");
        // When the inferno is cast, this replaces VoiceLines rather than adding to it.
        StaffReleaseLine = cfg.Bind("Ember Staff", "ReleaseLine", "Inferno!",
            "What the caster says when casting the inferno (instead of VoiceLines). Separate several lines with | to pick one at random. Leave empty to stay silent.");

        // With the defaults, 24 bars allow 8 walls at 3 bars each.
        FrostStaffBars = cfg.Bind("Frost Staff", "BarsPerCharge", 24,
            new ConfigDescription("Battery bars per full charge. A volley uses one; an ice wall uses WallBatteryBars.", new AcceptableValueRange<int>(1, 50)));
        FrostStaffReloadSeconds = cfg.Bind("Frost Staff", "ReloadSeconds", 2f,
            new ConfigDescription("Seconds after the last icicle flies (or the wall goes up) until the staff is ready again.", new AcceptableValueRange<float>(0.2f, 60f)));
        // Freeze duration comes from StunSeconds in [Frost Wand].
        FrostStaffIcicles = cfg.Bind("Frost Staff", "IciclesPerVolley", 12,
            new ConfigDescription("Icicles per volley. Each freezes what it hits like a Frost Wand icicle (StunSeconds in [Frost Wand]).", new AcceptableValueRange<int>(1, 60)));
        // Sets of this many form per interval. With 12 icicles and 1 together, that is 12 sets
        // 0.25 s apart, and the last set forms after 2.75 s.
        FrostStaffIciclesAtOnce = cfg.Bind("Frost Staff", "IciclesTogether", 1,
            new ConfigDescription("Icicles that form, and fly, together.", new AcceptableValueRange<int>(1, 12)));
        FrostStaffIcicleDamage = cfg.Bind("Frost Staff", "IcicleDamage", 80,
            new ConfigDescription("Damage per Frost Staff icicle to the enemy or player it hits. No splash.", new AcceptableValueRange<int>(0, 5000)));
        FrostStaffWallImpactDamage = cfg.Bind("Frost Staff", "WallImpactDamage", 150,
            new ConfigDescription("Damage to each enemy the ice wall rises under (then it's frozen inside the wall).", new AcceptableValueRange<int>(0, 5000)));
        FrostStaffInterval = cfg.Bind("Frost Staff", "IcicleInterval", 0.25f,
            new ConfigDescription("Seconds between one set of icicles forming and the next.", new AcceptableValueRange<float>(0.05f, 3f)));
        FrostStaffLaunchDelay = cfg.Bind("Frost Staff", "LaunchDelay", 1f,
            new ConfigDescription("Seconds after a set forms until it flies, angled towards the crosshair.", new AcceptableValueRange<float>(0f, 5f)));
        FrostStaffLookUpAngle = cfg.Bind("Frost Staff", "LookUpAngle", 50f,
            new ConfigDescription("How far up (degrees above level) to point the staff to charge the ice wall (or, once ready, put it away again).", new AcceptableValueRange<float>(10f, 89f)));
        FrostStaffWallRange = cfg.Bind("Frost Staff", "WallRange", 20f,
            new ConfigDescription("How far away, in metres, the wall can be raised.", new AcceptableValueRange<float>(2f, 60f)));
        FrostStaffWallLength = cfg.Bind("Frost Staff", "WallLength", 5f,
            new ConfigDescription("Length of the ice wall in metres (it stands across your view).", new AcceptableValueRange<float>(0.5f, 20f)));
        FrostStaffWallThickness = cfg.Bind("Frost Staff", "WallThickness", 1f,
            new ConfigDescription("Thickness of the ice wall in metres.", new AcceptableValueRange<float>(0.2f, 5f)));
        // Actual block heights span WallHeight ± WallHeightVariation, giving 2.7 to 3.3 m with the
        // defaults.
        FrostStaffWallHeight = cfg.Bind("Frost Staff", "WallHeight", 3f,
            new ConfigDescription("Height of the ice wall's blocks in metres (each varies by WallHeightVariation).", new AcceptableValueRange<float>(0.5f, 10f)));
        FrostStaffWallSeconds = cfg.Bind("Frost Staff", "WallSeconds", 10f,
            new ConfigDescription("How long the wall stands before it shatters.", new AcceptableValueRange<float>(1f, 120f)));
        // With a 5 m wall of 8 blocks, each block is about 0.625 m wide.
        FrostStaffWallSegments = cfg.Bind("Frost Staff", "WallBlocks", 8,
            new ConfigDescription("Upright blocks of ice the wall is made of, side by side.", new AcceptableValueRange<int>(1, 30)));
        FrostStaffWallHeightVariation = cfg.Bind("Frost Staff", "WallHeightVariation", 0.3f,
            new ConfigDescription("Each block is WallHeight tall, give or take up to this many metres.", new AcceptableValueRange<float>(0f, 2f)));
        // The last of 8 blocks rises 7 × 0.08 = 0.56 s after the first.
        FrostStaffWallRiseStagger = cfg.Bind("Frost Staff", "WallRiseStagger", 0.08f,
            new ConfigDescription("Seconds between one block bursting up and the next, from your left to your right.", new AcceptableValueRange<float>(0f, 1f)));
        // Trapped enemies stay frozen until the wall breaks (10 s by default) and are then slowed
        // for these seconds.
        FrostStaffSlowSeconds = cfg.Bind("Frost Staff", "TrappedSlowSeconds", 5f,
            new ConfigDescription("Enemies the wall rose on are frozen in ice until it breaks, then slowed for this many seconds.", new AcceptableValueRange<float>(0f, 60f)));
        // The minimum of 0.05 prevents a full stop. A value of 1 means no slowdown.
        FrostStaffSlowFactor = cfg.Bind("Frost Staff", "TrappedSlowSpeed", 0.5f,
            new ConfigDescription("While slowed, enemies walk at this fraction of their speed (0.5 = half speed).", new AcceptableValueRange<float>(0.05f, 1f)));
        FrostStaffWallBatteryBars = cfg.Bind("Frost Staff", "WallBatteryBars", 3,
            new ConfigDescription("Battery bars an ice wall uses.", new AcceptableValueRange<int>(1, 50)));
        FrostStaffVoiceLines = cfg.Bind("Frost Staff", "VoiceLines", FrostLinesDefault,
            "What the caster says (text-to-speech) when casting. Separate several lines with | to pick one at random. Leave empty to stay silent.");
        FrostStaffChargeUpSeconds = cfg.Bind("Frost Staff", "ChargeUpSeconds", 4f,
            new ConfigDescription("How long to keep the staff pointed at the sky to charge the ice wall (lowering it sooner cancels the charge).", new AcceptableValueRange<float>(0.1f, 20f)));
        FrostStaffChargeUpLine = cfg.Bind("Frost Staff", "ChargeUpLine", "Glacies, still the air. Draw forth the cold, and let it freeze.",
            "What the caster says (text-to-speech) as they start charging the ice wall. Separate several lines with | to pick one at random. Leave empty to stay silent.");
        FrostStaffReleaseLine = cfg.Bind("Frost Staff", "ReleaseLine", "Glacier wall!",
            "What the caster says when casting the ice wall (instead of VoiceLines). Separate several lines with | to pick one at random. Leave empty to stay silent.");

        LStaffBars = cfg.Bind("Lightning Staff", "BarsPerCharge", 24,
            new ConfigDescription("Battery bars per full charge. The strikes use one; an orb uses OrbBatteryBars.", new AcceptableValueRange<int>(1, 50)));
        LStaffReloadSeconds = cfg.Bind("Lightning Staff", "ReloadSeconds", 3f,
            new ConfigDescription("Seconds after a cast until the staff is ready again.", new AcceptableValueRange<float>(0.2f, 60f)));
        LStaffChannel = cfg.Bind("Lightning Staff", "ChannelTime", 2f,
            new ConfigDescription("Channel before the strikes (the glow swells at the crystal).", new AcceptableValueRange<float>(0.05f, 10f)));
        // Each strike reads its chain settings from [Lightning Wand], so changing those affects
        // this staff too.
        LStaffStrikes = cfg.Bind("Lightning Staff", "Strikes", 3,
            new ConfigDescription("Lightning strikes per cast, one after another. Each chains like the Lightning Wand's bolt (its ChargesPerBolt, MaxTargets, ChainRange, ChainDelay and StunSeconds).", new AcceptableValueRange<int>(1, 10)));
        // With 3 strikes and a 1.5 s gap, the last strike lands 3 s after the first.
        LStaffStrikeGap = cfg.Bind("Lightning Staff", "SecondsBetweenStrikes", 1.5f,
            new ConfigDescription("Seconds between one strike and the next.", new AcceptableValueRange<float>(0f, 5f)));
        LStaffScreenRange = cfg.Bind("Lightning Staff", "ScreenRange", 30f,
            new ConfigDescription("How far away, in metres, an enemy on your screen can be struck.", new AcceptableValueRange<float>(2f, 100f)));
        LStaffScreenAngle = cfg.Bind("Lightning Staff", "ScreenAngle", 45f,
            new ConfigDescription("How far from your crosshair, in degrees, an enemy counts as on your screen.", new AcceptableValueRange<float>(5f, 90f)));
        // Unlike the wand's delayed damage, this lands immediately on the strike.
        LStaffChargeDamage = cfg.Bind("Lightning Staff", "ChargeDamage", 50,
            new ConfigDescription("Damage per charge, dealt the moment a strike lands (the stun still applies).", new AcceptableValueRange<int>(0, 1000)));
        // A value of 4 matches the wand's default ChargesPerBolt, so a lone target can take up to
        // 4 × 50 = 200 per strike.
        LStaffMaxDamageCharges = cfg.Bind("Lightning Staff", "MaxDamageCharges", 4,
            new ConfigDescription("Most charges that count towards one enemy's damage per strike.", new AcceptableValueRange<int>(1, 20)));
        LStaffLookUpAngle = cfg.Bind("Lightning Staff", "LookUpAngle", 50f,
            new ConfigDescription("How far up (degrees above level) to point the staff to charge the orb (or, once ready, put it away again).", new AcceptableValueRange<float>(10f, 89f)));
        LStaffOrbSpeed = cfg.Bind("Lightning Staff", "OrbSpeed", 0.5f,
            new ConfigDescription("Speed of the lightning orb in metres per second.", new AcceptableValueRange<float>(0.2f, 30f)));
        // A value of 0 turns homing off. The range bound allows it, unlike most distance entries.
        LStaffOrbHomingRange = cfg.Bind("Lightning Staff", "OrbHomingRange", 5f,
            new ConfigDescription("The orb curves gently towards the nearest enemy it can see within this many metres (0 = no homing).", new AcceptableValueRange<float>(0f, 30f)));
        LStaffOrbHomingTurn = cfg.Bind("Lightning Staff", "OrbHomingTurn", 10f,
            new ConfigDescription("How fast the orb turns towards that enemy, in degrees per second (small = a very slight curve).", new AcceptableValueRange<float>(0f, 360f)));
        LStaffOrbSeconds = cfg.Bind("Lightning Staff", "OrbSeconds", 30f,
            new ConfigDescription("How long the orb lasts.", new AcceptableValueRange<float>(1f, 120f)));
        // The collision core is min(radius / 3, 0.5). The default 1 m gives about 0.33 m, and a 3
        // m glow reaches the 0.5 m cap.
        LStaffOrbRadius = cfg.Bind("Lightning Staff", "OrbRadius", 1f,
            new ConfigDescription("Radius of the lightning orb's glow in metres. It bounces off walls on a smaller core (a third of this, at most 0.5 m), so it still fits through doors.", new AcceptableValueRange<float>(0.1f, 5f)));
        LStaffOrbStrikeInterval = cfg.Bind("Lightning Staff", "OrbSecondsBetweenStrikes", 2f,
            new ConfigDescription("Seconds between the orb's lightning strikes.", new AcceptableValueRange<float>(0.2f, 30f)));
        LStaffOrbStrikeRange = cfg.Bind("Lightning Staff", "OrbStrikeRange", 10f,
            new ConfigDescription("How far, in metres, the orb can strike an enemy it can see.", new AcceptableValueRange<float>(1f, 50f)));
        LStaffOrbBatteryBars = cfg.Bind("Lightning Staff", "OrbBatteryBars", 3,
            new ConfigDescription("Battery bars an orb uses.", new AcceptableValueRange<int>(1, 50)));
        LStaffVoiceLines = cfg.Bind("Lightning Staff", "VoiceLines", LightningLinesDefault,
            "What the caster says (text-to-speech) when casting. Separate several lines with | to pick one at random. Leave empty to stay silent.");
        LStaffChargeUpSeconds = cfg.Bind("Lightning Staff", "ChargeUpSeconds", 4f,
            new ConfigDescription("How long to keep the staff pointed at the sky to charge the lightning orb (lowering it sooner cancels the charge).", new AcceptableValueRange<float>(0.1f, 20f)));
        LStaffChargeUpLine = cfg.Bind("Lightning Staff", "ChargeUpLine", "Fulmen, gather the sparks. Pierce the veil, and strike them afar.",
            "What the caster says (text-to-speech) as they start charging the lightning orb. Separate several lines with | to pick one at random. Leave empty to stay silent.");
        LStaffReleaseLine = cfg.Bind("Lightning Staff", "ReleaseLine", "Lightning orb!",
            "What the caster says when casting the lightning orb (instead of VoiceLines). Separate several lines with | to pick one at random. Leave empty to stay silent.");

        // This is relative to a wand's price, which is itself relative to the handgun, so the
        // defaults put the crystal at 5 × 1 = 5 handgun prices.
        CrystalPriceVsWand = cfg.Bind("Evolution Crystal", "PriceVsWand", 5f,
            new ConfigDescription("Shop price of the crystal as a multiple of a wand's.", new AcceptableValueRange<float>(0.1f, 50f)));
        // This only applies when the source wand is in the shop. The staff is priced at 7 times
        // that wand's price.
        CrystalStaffPriceVsWand = cfg.Bind("Evolution Crystal", "StaffPriceVsWand", 7f,
            new ConfigDescription("Shop price of a staff made from a wand that's for sale in the shop, as a multiple of that wand's price.", new AcceptableValueRange<float>(0.1f, 50f)));
        CrystalRange = cfg.Bind("Evolution Crystal", "Range", 5f,
            new ConfigDescription("How close (metres from you) a wand must be for the crystal to reach it. Of those, the one nearest your crosshair evolves.", new AcceptableValueRange<float>(1f, 30f)));
        // The 0 allowed here lets the shop offer no crystals. It is read at startup only, so
        // changes need a restart.
        CrystalMaxInShop = cfg.Bind("Evolution Crystal", "MaxInShop", 1,
            new ConfigDescription("Most crystals the shop offers at once. Restart to apply.", new AcceptableValueRange<int>(0, 10)));

        // The wands' default voice lines changed; move configs written before
        // that onto the new defaults, once.
        var linesVersion = cfg.Bind("_Internal", "VoiceLinesVersion", 0,
            "Used by the mod to update the wands' default voice lines. Don't edit.");
        // Runs only when the stored marker is below VoiceLinesVersion. A file with no marker reads
        // the default of 0, so with VoiceLinesVersion at 2 every file written before the marker
        // existed is migrated. The migration then never runs again for that file.
        if (linesVersion.Value < VoiceLinesVersion)
        {
            // This overwrites whatever the user had typed for these three wands, even custom
            // lines. The staffs' VoiceLines and the Healing Wand's lines are left alone.
            EmberChargeLines.Value = EmberLinesDefault;
            FrostChargeLines.Value = FrostLinesDefault;
            LightningChargeLines.Value = LightningLinesDefault;
            // The marker is set last, after all three overwrites. Setting it to the current
            // version is what stops the next load from resetting the user's edits again.
            linesVersion.Value = VoiceLinesVersion;
        }
    }
}
