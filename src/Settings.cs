/*
 * Declares one static config entry per tunable weapon value and ties them all to a BepInEx
 * ConfigFile in Bind. Every field is null until Bind has run once, so Bind must come before any
 * code reads a setting. Bind gives each entry a section, a key, a default and, for most numbers,
 * an AcceptableValueRange that clamps what the file holds. At the end, a version entry is checked
 * once and is used to push new default voice lines into existing configs.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace TaldaRo;

/// <summary>
/// Holds only static entries and has no instance state. Reading an entry's Value gives the current
/// config value, so code that reads it later picks up what Bind loaded.
/// </summary>
internal static class Settings
{
    // Rocket Launcher
    internal static ConfigEntry<float> RocketPriceMultiplier;
    /// <summary>
    /// Each int here is bound with a range, so an edited file can't bring in values such as zero
    /// rockets per charge. The lower bound is 1, and the damage values go from 0 to 5000.
    /// </summary>
    internal static ConfigEntry<int> RocketsPerCharge, RocketContactDamage, RocketSplashCloseDamage, RocketSplashEdgeDamage;
    /// <summary>
    /// With the defaults, a rocket flies 30 m/s for up to 4 s, so about 120 m before it bursts in
    /// the air. Six rockets at a 12 s reload take about 72 s to empty one charge.
    /// </summary>
    internal static ConfigEntry<float> RocketReloadSeconds, RocketSplashRadius, RocketSplashKnockback, RocketRecoil, RocketSpeed, RocketLifetime;

    // Plasma Rifle
    internal static ConfigEntry<int> PlasmaShotsPerCharge, PlasmaDamage;
    /// <summary>
    /// PlasmaBoltSpeed is also the base speed for the Orb Cannon's fired orbs, through
    /// OrbBurstSpeedVsPlasma and OrbBigSpeedVsPlasma. Changing it changes those orbs as well.
    /// </summary>
    internal static ConfigEntry<float> PlasmaTimeBetweenShots, PlasmaPriceMultiplier, PlasmaBoltSpeed, PlasmaBoltLifetime, PlasmaBodyGlow;

    // Ember Wand and Ember Staff
    internal static ConfigEntry<int> EmberFireballsPerCharge, EmberDirectDamage, EmberSplashDamage, EmberBurnDamage, EmberPlayerBurnDamage, EmberValuableBreak;
    /// <summary>
    /// Several of these entries, as their descriptions say, also drive the Ember Staff's fireballs,
    /// so they are shared between the wand and the staff rather than belonging only to the wand.
    /// </summary>
    internal static ConfigEntry<float> EmberChargeSeconds, EmberReloadSeconds, EmberPriceMultiplier, EmberSplashRadius, EmberKnockback;
    /// <summary>
    /// The burn values combine as described in their bindings: BurnSeconds sets how long a burn
    /// lasts, and BurnTickSeconds sets how often it deals damage. FireSeconds and FireRadius set
    /// the floor patch.
    /// </summary>
    internal static ConfigEntry<float> EmberFireballSpeed, EmberFireballLifetime, EmberBurnSeconds, EmberBurnTickSeconds, EmberFireSeconds, EmberFireRadius;
    /// <summary>
    /// Stores several lines in one string, split on the pipe character. Unlike the numeric entries,
    /// it is bound without a range.
    /// </summary>
    internal static ConfigEntry<string> EmberChargeLines;
    /// <summary>
    /// Declared among the Ember fields but bound under its own "Fire and Ice" section, because it
    /// governs how fire and frost effects cancel each other out.
    /// </summary>
    internal static ConfigEntry<float> ElementGraceSeconds;
    /// <summary>
    /// These three defaults are written both as initial bind values and by the version check at the
    /// end of Bind. Changing one reaches existing configs only if VoiceLinesVersion is also raised.
    /// </summary>
    private const string EmberLinesDefault = "O ember spirit, burn!|Flame, engulf my enemies!|Blast my foes with thy wrath!";
    private const string FrostLinesDefault = "Frost! Obey me!|Bring forth winter!|Spirit of winter, freeze them!";
    private const string LightningLinesDefault = "Zeus, heed my call|Heavens, unleash your wrath!|Lightning strike";
    /// <summary>
    /// Compared against the stored "_Internal" VoiceLinesVersion entry. Any stored value below this
    /// one triggers a single overwrite of the three wand voice lines.
    /// </summary>
    private const int VoiceLinesVersion = 2; // bump when the defaults above change; forces the new ones into existing configs

    // Evolution Crystal
    internal static ConfigEntry<float> CrystalPriceVsWand, CrystalStaffPriceVsWand, CrystalRange;
    /// <summary>
    /// Its description says a restart is needed to apply it, so it is read when the shop is set up
    /// rather than live. A value of 0 is allowed, which means no crystal is offered.
    /// </summary>
    internal static ConfigEntry<int> CrystalMaxInShop;

    // Orb Cannon
    internal static ConfigEntry<float> OrbPriceMultiplier, OrbLoadRange, OrbCooldown, OrbHoldAbove;
    /// <summary>
    /// SpawnAhead puts fired orbs in front of the muzzle. The cone entries only apply to the small
    /// orb's shockwave.
    /// </summary>
    internal static ConfigEntry<float> OrbSpawnAhead, OrbConeSpeed, OrbConeRange, OrbConeAngle, OrbConePush;
    /// <summary>
    /// The three ints split damage by orb size: ConeDamage is for the small orb's shockwave,
    /// BurstShots and BurstDamage are for the medium orb's small orbs, and BigDamage is for the
    /// large orb's direct hit.
    /// </summary>
    internal static ConfigEntry<int> OrbConeDamage, OrbBurstShots, OrbBurstDamage, OrbBigDamage;
    /// <summary>
    /// Both speed values are multiples of PlasmaBoltSpeed, not metres per second. With the default
    /// bolt speed of 60, the medium orb's small orbs fly at 0.7 × 60 = 42 m/s and the large orb at
    /// 0.3333 × 60 ≈ 20 m/s.
    /// </summary>
    internal static ConfigEntry<float> OrbBurstGap, OrbBurstSpeedVsPlasma, OrbBurstSplashRadius, OrbBigSpeedVsPlasma, OrbLifetime;
    /// <summary>
    /// Marked restart-to-apply in its binding, so changing it while running has no effect until the
    /// next start.
    /// </summary>
    internal static ConfigEntry<float> OrbLengthScale;
    /// <summary>
    /// Defaults to true, so Orb Cannon logging is on out of the box.
    /// </summary>
    internal static ConfigEntry<bool> OrbDebugLog;

    // Friendship Cannon
    internal static ConfigEntry<float> FriendPriceMultiplier, FriendLoadRange, FriendLaunchSpeed;
    /// <summary>
    /// The bubble protects the rider until it pops, either on its first contact or after
    /// FriendBubbleSeconds.
    /// </summary>
    internal static ConfigEntry<float> FriendBubbleRadius, FriendBubbleSeconds;
    internal static ConfigEntry<float> FriendJamRadius, FriendJamKnockback;
    /// <summary>
    /// The two damages cover separate events: the bubble's single hit when fired, and the small
    /// blast when the loaded player jumps.
    /// </summary>
    internal static ConfigEntry<int> FriendBubbleDamage, FriendJamDamage;

    // Friendship Cannon testing helper (NOT shipped enabled)
    internal static ConfigEntry<bool> FriendDebugDummy;
    /// <summary>
    /// Uses BepInEx's KeyboardShortcut type with a UnityEngine KeyCode. This is why the file
    /// imports UnityEngine.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> FriendDebugRespawnKey;
    internal static ConfigEntry<KeyboardShortcut> FriendDebugJumpKey;

    // Frost Wand
    internal static ConfigEntry<int> FrostCastsPerCharge, FrostIcicleCount, FrostIcicleDamage;
    /// <summary>
    /// The per-cast timing is per the descriptions. With the defaults, four icicles form 0.5 s
    /// apart, the last forms at 1.5 s and flies at 2.5 s, and the wand is ready again 2 s later,
    /// about 4.5 s after casting.
    /// </summary>
    internal static ConfigEntry<float> FrostIcicleInterval, FrostLaunchDelay, FrostStunSeconds, FrostReloadSeconds, FrostPriceMultiplier;
    /// <summary>
    /// SpawnDistanceMin and SpawnDistanceMax are clamped on their own, each to 0–3 m. The two
    /// bounds are not checked against each other.
    /// </summary>
    internal static ConfigEntry<float> FrostSpawnDistanceMin, FrostSpawnDistanceMax, FrostSpawnForwardOffset, FrostIcicleSpeed, FrostIcicleLifetime;
    /// <summary>
    /// Bound with the string-description overload, so it has no range and accepts any text,
    /// including an empty string.
    /// </summary>
    internal static ConfigEntry<string> FrostChargeLines;

    // Healing Wand
    internal static ConfigEntry<int> HealCharges, HealBeamPerSecond, HealAreaPerSecond;
    /// <summary>
    /// HealLookUpAngle decides between the two casts. Looking higher than it gives the area orb,
    /// and otherwise the beam is used. The range stops at 89, just short of straight up.
    /// </summary>
    internal static ConfigEntry<float> HealReloadSeconds, HealPriceMultiplier, HealBeamSeconds, HealBeamRange, HealAreaSeconds, HealAreaRadius, HealLookUpAngle;
    /// <summary>
    /// Defaults to an empty string, so the Healing Wand is silent unless configured. It is also
    /// left out of the voice-line version update at the end of Bind.
    /// </summary>
    internal static ConfigEntry<string> HealChargeLines;

    // Lightning Wand
    internal static ConfigEntry<int> LightningCasts, LightningChargesPerBolt, LightningMaxTargets;
    internal static ConfigEntry<float> LightningReloadSeconds, LightningPriceMultiplier;
    /// <summary>
    /// LightningChargeSeconds is bound under the key "ChannelTime", not a key matching the field
    /// name. The file key must stay as it is, or existing users' values are lost.
    /// </summary>
    internal static ConfigEntry<float> LightningChargeSeconds, LightningChainDelay, LightningChainRange, LightningRange, LightningStunSeconds, LightningBoltSeconds;
    /// <summary>
    /// Damage is capped per enemy. With 4 charges per bolt, 50 damage per charge and a cap of 2, a
    /// lone enemy holding all 4 charges takes 2 × 50 = 100, not 200.
    /// </summary>
    internal static ConfigEntry<int> LightningDamagePerCharge, LightningMaxDamageCharges;
    internal static ConfigEntry<string> LightningChargeLines;
    /// <summary>
    /// It is a plain bool with no range. Its description says it covers both the Lightning Wand and
    /// the Lightning Staff's normal cast.
    /// </summary>
    internal static ConfigEntry<bool> LightningBoltHitsAllies;

    // Ember Staff
    internal static ConfigEntry<int> StaffBars, StaffFireballs, StaffInfernoEnemyDps, StaffInfernoPlayerDps, StaffInfernoValuableBreak, StaffInfernoBatteryBars;
    internal static ConfigEntry<float> StaffReloadSeconds, StaffChargeSeconds, StaffVolleyGap, StaffLookUpAngle;
    /// <summary>
    /// InfernoRadius sizes both the inferno and its preview ring. InfernoMaxHeight only applies
    /// when nothing above limits the pillar.
    /// </summary>
    internal static ConfigEntry<float> StaffInfernoRadius, StaffCastRange, StaffInfernoSeconds, StaffInfernoValuableBreakSeconds, StaffInfernoAfterburnSeconds, StaffInfernoMaxHeight;
    internal static ConfigEntry<string> StaffVoiceLines;
    /// <summary>
    /// This is how long the staff must stay raised. It is separate from StaffChargeSeconds, which
    /// is how long the volley's fireballs grow.
    /// </summary>
    internal static ConfigEntry<float> StaffChargeUpSeconds;
    /// <summary>
    /// These lines are spoken only for the inferno: the charge-up line when raising starts, and the
    /// release line in place of StaffVoiceLines when it fires.
    /// </summary>
    internal static ConfigEntry<string> StaffChargeUpLine, StaffReleaseLine;

    // Frost Staff
    internal static ConfigEntry<int> FrostStaffBars, FrostStaffIcicles, FrostStaffIciclesAtOnce;
    /// <summary>
    /// WallBatteryBars and FrostStaffBars set the cost split, as with the Ember Staff: 24 bars at 3
    /// per wall is 8 walls per charge.
    /// </summary>
    internal static ConfigEntry<int> FrostStaffIcicleDamage, FrostStaffWallImpactDamage, FrostStaffWallSegments, FrostStaffWallBatteryBars;
    internal static ConfigEntry<float> FrostStaffReloadSeconds, FrostStaffInterval, FrostStaffLaunchDelay, FrostStaffLookUpAngle;
    /// <summary>
    /// WallLength runs across the caster's view, and WallThickness runs along it. WallHeight is the
    /// base height of each block before variation.
    /// </summary>
    internal static ConfigEntry<float> FrostStaffWallRange, FrostStaffWallLength, FrostStaffWallThickness, FrostStaffWallHeight, FrostStaffWallSeconds;
    internal static ConfigEntry<float> FrostStaffWallHeightVariation, FrostStaffWallRiseStagger;
    /// <summary>
    /// The slow starts only after the wall breaks, and until then trapped enemies stay frozen.
    /// SlowFactor is a fraction of normal walking speed, clamped to 0.05–1.
    /// </summary>
    internal static ConfigEntry<float> FrostStaffSlowSeconds, FrostStaffSlowFactor;
    internal static ConfigEntry<string> FrostStaffVoiceLines;
    internal static ConfigEntry<float> FrostStaffChargeUpSeconds;
    internal static ConfigEntry<string> FrostStaffChargeUpLine, FrostStaffReleaseLine;

    // Lightning Staff
    internal static ConfigEntry<int> LStaffBars, LStaffStrikes, LStaffChargeDamage, LStaffMaxDamageCharges, LStaffOrbBatteryBars;
    /// <summary>
    /// LStaffScreenAngle is measured from the crosshair. With 45°, an enemy up to 45° off-centre
    /// and within 30 m counts as on screen.
    /// </summary>
    internal static ConfigEntry<float> LStaffReloadSeconds, LStaffChannel, LStaffStrikeGap, LStaffScreenRange, LStaffScreenAngle, LStaffLookUpAngle;
    /// <summary>
    /// Most of these entries shape the orb cast: how it moves and homes, how long it lasts, and how
    /// often and how far it strikes.
    /// </summary>
    internal static ConfigEntry<float> LStaffOrbSpeed, LStaffOrbHomingRange, LStaffOrbHomingTurn, LStaffOrbRadius, LStaffOrbSeconds, LStaffOrbStrikeInterval, LStaffOrbStrikeRange;
    internal static ConfigEntry<string> LStaffVoiceLines;
    internal static ConfigEntry<float> LStaffChargeUpSeconds;
    internal static ConfigEntry<string> LStaffChargeUpLine, LStaffReleaseLine;

    /// <summary>
    /// Binds every entry in a fixed order and then runs the voice-line version check. The check
    /// must come after the three wand voice-line entries are bound, because it writes to them.
    /// BepInEx looks entries up by section and key, so a key already in the file keeps its stored
    /// value, and a new key starts at its default.
    /// </summary>
    internal static void Bind(ConfigFile cfg)
    {
        // Uses a ConfigDescription with an AcceptableValueRange, so BepInEx clamps an out-of-range
        // value in the file back into 1–20.
        RocketsPerCharge = cfg.Bind("Rocket Launcher", "RocketsPerCharge", 6, new ConfigDescription("Rockets per full battery charge (one battery bar each).", new AcceptableValueRange<int>(1, 20)));
        // The key is "ReloadSeconds", and the same key appears in other sections. Keys only need
        // to be unique within a section, so each weapon keeps its own value.
        RocketReloadSeconds = cfg.Bind("Rocket Launcher", "ReloadSeconds", 12f, new ConfigDescription("Seconds from firing until the next rocket is loaded.", new AcceptableValueRange<float>(0.3f, 120f)));
        // Every "PriceMultiplier" or "PriceVs…" entry is a factor on a vanilla item's price, not a
        // price. Rocket and Plasma are measured against the shotgun, and the wands against the
        // handgun.
        RocketPriceMultiplier = cfg.Bind("Rocket Launcher", "PriceMultiplier", 2f, new ConfigDescription("Shop price as a multiple of the vanilla shotgun's.", new AcceptableValueRange<float>(0.1f, 20f)));
        // The description says enemies take the splash on top of this. A direct hit within close
        // range would be 300 + 300 = 600 with the defaults.
        RocketContactDamage = cfg.Bind("Rocket Launcher", "ContactDamage", 300, new ConfigDescription("Damage to the enemy or player a rocket hits directly (added to the splash for enemies).", new AcceptableValueRange<int>(0, 5000)));
        // Close range is half the splash radius. With the default 4 m radius, this 300 applies
        // within 2 m, and SplashEdgeDamage applies from there out to 4 m.
        RocketSplashCloseDamage = cfg.Bind("Rocket Launcher", "SplashCloseDamage", 300, new ConfigDescription("Splash damage within half the splash radius, to enemies and players alike (you included).", new AcceptableValueRange<int>(0, 5000)));
        RocketSplashEdgeDamage = cfg.Bind("Rocket Launcher", "SplashEdgeDamage", 150, new ConfigDescription("Splash damage out to the full splash radius, to enemies and players alike (you included).", new AcceptableValueRange<int>(0, 5000)));
        // The close/edge split depends on this radius. Raising it to 6 moves the close band out to
        // 3 m.
        RocketSplashRadius = cfg.Bind("Rocket Launcher", "SplashRadius", 4f, new ConfigDescription("Splash radius in metres (4 = the zero-gravity orb). Close range is half of this.", new AcceptableValueRange<float>(0.5f, 15f)));
        RocketSplashKnockback = cfg.Bind("Rocket Launcher", "SplashKnockback", 60f, new ConfigDescription("How hard the blast throws enemies, players and items (60 = the pulse grenade).", new AcceptableValueRange<float>(0f, 300f)));
        RocketRecoil = cfg.Bind("Rocket Launcher", "Recoil", 40f, new ConfigDescription("Kick on the shooter when firing, opposite the aim (the game's magic staffs use 10).", new AcceptableValueRange<float>(0f, 200f)));
        RocketSpeed = cfg.Bind("Rocket Launcher", "RocketSpeed", 30f, new ConfigDescription("Rocket speed in metres per second.", new AcceptableValueRange<float>(1f, 200f)));
        RocketLifetime = cfg.Bind("Rocket Launcher", "RocketLifetime", 4f, new ConfigDescription("Seconds before a rocket that hasn't hit anything explodes in the air.", new AcceptableValueRange<float>(0.2f, 30f)));

        // With 12 shots per charge and at most about 4 shots a second, a full charge lasts roughly
        // 3 seconds of continuous fire.
        PlasmaShotsPerCharge = cfg.Bind("Plasma Rifle", "ShotsPerCharge", 12, new ConfigDescription("Bolts per full battery charge (one battery bar each).", new AcceptableValueRange<int>(1, 30)));
        // The lower bound of 0.05 s caps the fire rate at about 20 shots a second.
        PlasmaTimeBetweenShots = cfg.Bind("Plasma Rifle", "TimeBetweenShots", 0.25f, new ConfigDescription("Minimum seconds between shots (0.25 = about 4 a second).", new AcceptableValueRange<float>(0.05f, 10f)));
        PlasmaPriceMultiplier = cfg.Bind("Plasma Rifle", "PriceMultiplier", 2f, new ConfigDescription("Shop price as a multiple of the vanilla shotgun's.", new AcceptableValueRange<float>(0.1f, 20f)));
        PlasmaDamage = cfg.Bind("Plasma Rifle", "Damage", 250, new ConfigDescription("Damage to the enemy or player a bolt hits. No splash.", new AcceptableValueRange<int>(0, 5000)));
        PlasmaBoltSpeed = cfg.Bind("Plasma Rifle", "BoltSpeed", 60f, new ConfigDescription("Bolt speed in metres per second.", new AcceptableValueRange<float>(1f, 300f)));
        PlasmaBoltLifetime = cfg.Bind("Plasma Rifle", "BoltLifetime", 2f, new ConfigDescription("Seconds before a bolt that hasn't hit anything fades out.", new AcceptableValueRange<float>(0.1f, 20f)));
        PlasmaBodyGlow = cfg.Bind("Plasma Rifle", "BodyGlow", 0.3f, new ConfigDescription("How much the white body glows so it stays visible in dark rooms (0 = none).", new AcceptableValueRange<float>(0f, 2f)));

        // Ember Wand entries start here, and the Ember Staff reuses several of them, as their
        // descriptions say: FireAreaSeconds, ValuableDamage, and damage and splash through the
        // staff's fireballs.
        EmberFireballsPerCharge = cfg.Bind("Ember Wand", "FireballsPerCharge", 12, new ConfigDescription("Fireballs per full battery charge (one battery bar each).", new AcceptableValueRange<int>(1, 30)));
        EmberChargeSeconds = cfg.Bind("Ember Wand", "ChargeSeconds", 2f, new ConfigDescription("Seconds the fireball grows at the tip before it launches.", new AcceptableValueRange<float>(0.1f, 10f)));
        EmberReloadSeconds = cfg.Bind("Ember Wand", "ReloadSeconds", 2f, new ConfigDescription("Seconds after a fireball launches until the wand is ready again.", new AcceptableValueRange<float>(0.2f, 60f)));
        EmberPriceMultiplier = cfg.Bind("Ember Wand", "PriceMultiplier", 1f, new ConfigDescription("Shop price as a multiple of the vanilla gun's (the handgun; 1 = same price).", new AcceptableValueRange<float>(0.1f, 20f)));
        EmberDirectDamage = cfg.Bind("Ember Wand", "DirectDamage", 120, new ConfigDescription("Damage to the enemy or player a fireball hits directly (they also take the splash).", new AcceptableValueRange<int>(0, 5000)));
        EmberSplashDamage = cfg.Bind("Ember Wand", "SplashDamage", 30, new ConfigDescription("Splash damage to every enemy and player in the radius, the caster included.", new AcceptableValueRange<int>(0, 5000)));
        EmberSplashRadius = cfg.Bind("Ember Wand", "SplashRadius", 0.8f, new ConfigDescription("Splash radius in metres.", new AcceptableValueRange<float>(0.1f, 10f)));
        EmberKnockback = cfg.Bind("Ember Wand", "Knockback", 10f, new ConfigDescription("How hard the blast pushes (60 = the pulse grenade).", new AcceptableValueRange<float>(0f, 300f)));
        EmberFireballSpeed = cfg.Bind("Ember Wand", "FireballSpeed", 15f, new ConfigDescription("Fireball speed in metres per second.", new AcceptableValueRange<float>(1f, 100f)));
        EmberFireballLifetime = cfg.Bind("Ember Wand", "FireballLifetime", 5f, new ConfigDescription("Seconds before a fireball that hasn't hit anything bursts in the air.", new AcceptableValueRange<float>(0.2f, 30f)));
        // Uses the overload that takes a plain description string, so there is no
        // AcceptableValueRange. The stored text may be empty or hold any number of pipe-separated
        // lines.
        EmberChargeLines = cfg.Bind("Ember Wand", "VoiceLines", EmberLinesDefault,
            "What the caster says (text-to-speech) while charging. Separate several lines with | to pick one at random. Leave empty to stay silent.");
        EmberBurnSeconds = cfg.Bind("Ember Wand", "BurnSeconds", 5f, new ConfigDescription("How long anything caught in a fireball's blast or standing in its fire keeps burning. Standing in the fire keeps restarting it.", new AcceptableValueRange<float>(0f, 60f)));
        EmberBurnTickSeconds = cfg.Bind("Ember Wand", "BurnTickSeconds", 1f, new ConfigDescription("Seconds between burn damage ticks (the first comes one tick after catching fire).", new AcceptableValueRange<float>(0.1f, 10f)));
        // The key is "BurnDamagePerTick" although the field is EmberBurnDamage. Only the key
        // string links this entry to users' files.
        EmberBurnDamage = cfg.Bind("Ember Wand", "BurnDamagePerTick", 30, new ConfigDescription("Burn damage to an enemy each tick (30 every 1 s = 30 per second, 150 over 5 s).", new AcceptableValueRange<int>(0, 1000)));
        EmberPlayerBurnDamage = cfg.Bind("Ember Wand", "PlayerBurnDamagePerTick", 10, new ConfigDescription("Burn damage to a player each tick, the caster included (0 = players never burn).", new AcceptableValueRange<int>(0, 1000)));
        EmberFireSeconds = cfg.Bind("Ember Wand", "FireAreaSeconds", 10f, new ConfigDescription("How long the patch of fire a fireball leaves on the floor burns (0 = no fire). Also applies to the Ember Staff's fireballs.", new AcceptableValueRange<float>(0f, 60f)));
        // Bound as an int from 0 to 3, one value per break strength in the description.
        // Out-of-range values in the file are clamped to the nearest level.
        EmberValuableBreak = cfg.Bind("Ember Wand", "ValuableDamage", 2, new ConfigDescription("How hard a fireball's blast damages valuables in it, as the game's own breaks: 0 = not at all, 1 = light (1–10% of the original value, by toughness), 2 = medium (5–50%), 3 = heavy (10–100%). Also the Ember Staff's fireballs.", new AcceptableValueRange<int>(0, 3)));
        EmberFireRadius = cfg.Bind("Ember Wand", "FireAreaRadius", 1.2f, new ConfigDescription("Radius of the patch of fire, in metres.", new AcceptableValueRange<float>(0.3f, 5f)));
        // This is the one entry bound to the "Fire and Ice" section. Its grace period is shared by
        // the fire and frost weapons, with the ice wall as the stated exception.
        ElementGraceSeconds = cfg.Bind("Fire and Ice", "GraceSeconds", 1f,
            new ConfigDescription("Fire and ice cancel each other out (ice puts out a burn, fire thaws frozen or slowed enemies and sets them alight; with steam). Right after one takes hold, the other can't undo it for this many seconds. The ice wall ignores this.", new AcceptableValueRange<float>(0f, 10f)));

        // Each cast uses one bar and fires the whole volley. At the defaults, 12 casts give 12 × 4
        // = 48 icicles per charge.
        FrostCastsPerCharge = cfg.Bind("Frost Wand", "CastsPerCharge", 12, new ConfigDescription("Casts per full battery charge (one battery bar each; every cast fires all the icicles).", new AcceptableValueRange<int>(1, 30)));
        FrostReloadSeconds = cfg.Bind("Frost Wand", "ReloadSeconds", 2f, new ConfigDescription("Seconds after the last icicle flies until the wand is ready again.", new AcceptableValueRange<float>(0.2f, 60f)));
        FrostPriceMultiplier = cfg.Bind("Frost Wand", "PriceMultiplier", 1f, new ConfigDescription("Shop price as a multiple of the vanilla gun's (the handgun; 1 = same price).", new AcceptableValueRange<float>(0.1f, 20f)));
        // This is the icicle count for one wand cast. The Frost Staff has its own count in
        // FrostStaffIcicles.
        FrostIcicleCount = cfg.Bind("Frost Wand", "IciclesPerVolley", 4, new ConfigDescription("Icicles per cast. They form one after another in a ring round the tip.", new AcceptableValueRange<int>(1, 20)));
        FrostIcicleInterval = cfg.Bind("Frost Wand", "IcicleInterval", 0.5f, new ConfigDescription("Seconds between one icicle forming and the next.", new AcceptableValueRange<float>(0.05f, 3f)));
        FrostLaunchDelay = cfg.Bind("Frost Wand", "LaunchDelay", 1f, new ConfigDescription("Seconds after an icicle forms until it flies, angled from its spot towards the crosshair.", new AcceptableValueRange<float>(0f, 5f)));
        FrostIcicleDamage = cfg.Bind("Frost Wand", "IcicleDamage", 60, new ConfigDescription("Damage per Frost Wand icicle to the enemy or player it hits. No splash.", new AcceptableValueRange<int>(0, 5000)));
        FrostStunSeconds = cfg.Bind("Frost Wand", "StunSeconds", 2f, new ConfigDescription("How long an enemy hit by an icicle is frozen in place, encased in ice (Frost Wand and Frost Staff); another hit keeps it frozen longer.", new AcceptableValueRange<float>(0f, 20f)));
        // This is measured on a plane SpawnForwardOffset in front of the tip. The ring radius is
        // picked between this and SpawnDistanceMax, 0.3–0.5 m by default.
        FrostSpawnDistanceMin = cfg.Bind("Frost Wand", "SpawnDistanceMin", 0.3f, new ConfigDescription("Closest an icicle forms to the wand's line, in metres (on the plane SpawnForwardOffset in front of the tip).", new AcceptableValueRange<float>(0f, 3f)));
        // Its range is clamped on its own. A value below SpawnDistanceMin is not rejected here.
        FrostSpawnDistanceMax = cfg.Bind("Frost Wand", "SpawnDistanceMax", 0.5f, new ConfigDescription("Farthest an icicle forms from the wand's line, in metres.", new AcceptableValueRange<float>(0f, 3f)));
        FrostSpawnForwardOffset = cfg.Bind("Frost Wand", "SpawnForwardOffset", 0.1f, new ConfigDescription("How far in front of the tip, in metres, the icicles form.", new AcceptableValueRange<float>(0f, 2f)));
        FrostIcicleSpeed = cfg.Bind("Frost Wand", "IcicleSpeed", 25f, new ConfigDescription("Icicle speed in metres per second.", new AcceptableValueRange<float>(1f, 200f)));
        FrostIcicleLifetime = cfg.Bind("Frost Wand", "IcicleLifetime", 3f, new ConfigDescription("Seconds before an icicle that hasn't hit anything shatters.", new AcceptableValueRange<float>(0.2f, 30f)));
        // This is the same default as FrostStaffVoiceLines, but a separate entry. Only this one,
        // the wand's, is refreshed by the version check.
        FrostChargeLines = cfg.Bind("Frost Wand", "VoiceLines", FrostLinesDefault, "What the caster says (text-to-speech) while charging. Separate several lines with | to pick one at random. Leave empty to stay silent.");

        // The default of 2 casts means half a charge per heal.
        HealCharges = cfg.Bind("Healing Wand", "CastsPerCharge", 2, new ConfigDescription("Heals per full battery charge (one battery bar each).", new AcceptableValueRange<int>(1, 30)));
        HealReloadSeconds = cfg.Bind("Healing Wand", "ReloadSeconds", 5f, new ConfigDescription("Seconds after a cast until the wand can cast again.", new AcceptableValueRange<float>(0.2f, 60f)));
        HealPriceMultiplier = cfg.Bind("Healing Wand", "PriceMultiplier", 1f, new ConfigDescription("Shop price as a multiple of the vanilla gun's (the handgun; 1 = same price).", new AcceptableValueRange<float>(0.1f, 20f)));
        HealBeamPerSecond = cfg.Bind("Healing Wand", "BeamHealPerSecond", 20, new ConfigDescription("Beam (aimed at a player): health restored to them each second.", new AcceptableValueRange<int>(0, 500)));
        // Heals come once per full second. Beam defaults give 5 × 20 = 100 health, and the area
        // orb gives 5 × 10 = 50 to each player inside.
        HealBeamSeconds = cfg.Bind("Healing Wand", "BeamSeconds", 5f, new ConfigDescription("How long the beam lasts (one heal per full second).", new AcceptableValueRange<float>(1f, 30f)));
        HealBeamRange = cfg.Bind("Healing Wand", "BeamRange", 15f, new ConfigDescription("How far away, in metres, a player can be to lock the beam on.", new AcceptableValueRange<float>(1f, 60f)));
        HealAreaPerSecond = cfg.Bind("Healing Wand", "AreaHealPerSecond", 10, new ConfigDescription("Area (wand pointed at the sky): health restored each second to every player in the orb, the caster included.", new AcceptableValueRange<int>(0, 500)));
        HealAreaSeconds = cfg.Bind("Healing Wand", "AreaSeconds", 5f, new ConfigDescription("How long the healing orb stays (one heal per full second).", new AcceptableValueRange<float>(1f, 30f)));
        HealAreaRadius = cfg.Bind("Healing Wand", "AreaRadius", 2f, new ConfigDescription("Radius of the healing orb in metres.", new AcceptableValueRange<float>(0.5f, 10f)));
        HealLookUpAngle = cfg.Bind("Healing Wand", "LookUpAngle", 50f, new ConfigDescription("How far up (degrees above level) the caster must look for the area heal (the void staff uses 50).", new AcceptableValueRange<float>(10f, 89f)));
        // The empty default means silence. Note that it is used "when casting", not "while
        // charging" as for the other wands.
        HealChargeLines = cfg.Bind("Healing Wand", "ChargeLines", "", "What the caster says (text-to-speech) when casting. Separate several lines with | to pick one at random. Leave empty to stay silent.");

        // The key is "BoltsPerCharge" for field LightningCasts. A bolt that hits no enemy costs
        // nothing, per the description.
        LightningCasts = cfg.Bind("Lightning Wand", "BoltsPerCharge", 12, new ConfigDescription("Bolts per full battery charge (one battery bar each). A bolt that hits no enemy is free.", new AcceptableValueRange<int>(1, 30)));
        LightningReloadSeconds = cfg.Bind("Lightning Wand", "ReloadSeconds", 3f, new ConfigDescription("Seconds after a bolt until the wand can cast again.", new AcceptableValueRange<float>(0.2f, 60f)));
        LightningPriceMultiplier = cfg.Bind("Lightning Wand", "PriceVsGun", 1f, new ConfigDescription("Shop price as a multiple of the vanilla gun's (the handgun; 1 = same price).", new AcceptableValueRange<float>(0.1f, 20f)));
        LightningChargeSeconds = cfg.Bind("Lightning Wand", "ChannelTime", 2f, new ConfigDescription("Channel before the bolt: a yellow glow swells at the tip (up to 10 cm radius) while sparks crackle round it. The targets are picked where you aim when it fires.", new AcceptableValueRange<float>(0.05f, 10f)));
        // Charges are shared among the chained enemies, with leftovers going to the first. By that
        // rule, 4 charges over 3 enemies is 2, 1, 1, and over 4 enemies it is one each.
        LightningChargesPerBolt = cfg.Bind("Lightning Wand", "ChargesPerBolt", 4, new ConfigDescription("Charges in one bolt, shared out between the enemies it chains to (the first enemy gets any left over). Each charge deals ChargeDamage.", new AcceptableValueRange<int>(1, 20)));
        // The range allows up to 20, but the description limits the real cap to ChargesPerBolt.
        // With the defaults both are 4.
        LightningMaxTargets = cfg.Bind("Lightning Wand", "MaxTargets", 4, new ConfigDescription("Most enemies one bolt can chain to, the first included (never more than ChargesPerBolt).", new AcceptableValueRange<int>(1, 20)));
        LightningChainDelay = cfg.Bind("Lightning Wand", "ChainDelay", 0.2f, new ConfigDescription("Seconds after an enemy is struck before the bolt jumps to the next one.", new AcceptableValueRange<float>(0f, 2f)));
        LightningChainRange = cfg.Bind("Lightning Wand", "ChainRange", 6f, new ConfigDescription("How far, in metres, the bolt can jump from one enemy to the next. It only jumps along a clear line of sight between the two (walls, doors, props, players and other enemies block it), checked again at the moment of the jump.", new AcceptableValueRange<float>(1f, 30f)));
        LightningRange = cfg.Bind("Lightning Wand", "Range", 20f, new ConfigDescription("How far away, in metres, the first enemy can be.", new AcceptableValueRange<float>(2f, 60f)));
        LightningStunSeconds = cfg.Bind("Lightning Wand", "StunSeconds", 4f, new ConfigDescription("How long each struck enemy is stunned (and electrocuted), whatever its charges.", new AcceptableValueRange<float>(0.5f, 20f)));
        LightningDamagePerCharge = cfg.Bind("Lightning Wand", "ChargeDamage", 50, new ConfigDescription("Damage per charge, dealt when the stun ends.", new AcceptableValueRange<int>(0, 1000)));
        // Clamped to 1–20 here, separately from ChargesPerBolt. A cap above the charges a single
        // enemy can hold has no further effect.
        LightningMaxDamageCharges = cfg.Bind("Lightning Wand", "MaxDamageCharges", 2, new ConfigDescription("Most charges that count towards one enemy's damage (2 = at most 2 x ChargeDamage, even for a lone enemy holding all the charges).", new AcceptableValueRange<int>(1, 20)));
        LightningBoltSeconds = cfg.Bind("Lightning Wand", "BoltSeconds", 0.5f, new ConfigDescription("How long each lightning bolt stays visible.", new AcceptableValueRange<float>(0.1f, 3f)));
        LightningChargeLines = cfg.Bind("Lightning Wand", "VoiceLines", LightningLinesDefault, "What the caster says (text-to-speech) while charging. Separate several lines with | to pick one at random. Leave empty to stay silent.");
        // Bound with a plain string description and no ConfigDescription, so there is no range to
        // apply. The true default means teammates on the straight line can be hit.
        LightningBoltHitsAllies = cfg.Bind("Lightning Wand", "StraightBoltHitsAllies", true, "With no enemy to strike, the bolt goes straight to the crosshair (Lightning Wand, and the Lightning Staff's normal cast). If a teammate is on that line, the bolt hits them for an enemy's damage and uses the cast's battery. Never the caster.");

        // Ember Staff section starts. The volley reuses the Ember Wand's fireball damage and
        // splash, so tune those under [Ember Wand].
        StaffBars = cfg.Bind("Ember Staff", "BarsPerCharge", 24, new ConfigDescription("Battery bars per full charge. A volley uses one; an inferno uses InfernoBatteryBars.", new AcceptableValueRange<int>(1, 50)));
        StaffReloadSeconds = cfg.Bind("Ember Staff", "ReloadSeconds", 2f, new ConfigDescription("Seconds after a cast until the staff is ready again.", new AcceptableValueRange<float>(0.2f, 60f)));
        StaffChargeSeconds = cfg.Bind("Ember Staff", "ChargeSeconds", 2f, new ConfigDescription("Seconds the volley's fireballs grow at the head before they fly (like the Ember Wand).", new AcceptableValueRange<float>(0.1f, 10f)));
        StaffFireballs = cfg.Bind("Ember Staff", "FireballsPerVolley", 3, new ConfigDescription("Fireballs per volley. Each is an Ember Wand fireball (same damage and splash, set in [Ember Wand]).", new AcceptableValueRange<int>(1, 10)));
        StaffVolleyGap = cfg.Bind("Ember Staff", "VolleyGap", 0.2f, new ConfigDescription("Seconds between one fireball of the volley and the next.", new AcceptableValueRange<float>(0f, 2f)));
        // Pointing higher than this both starts the inferno charge and, once it is ready, cancels
        // it. The range stops at 89 degrees.
        StaffLookUpAngle = cfg.Bind("Ember Staff", "LookUpAngle", 50f, new ConfigDescription("How far up (degrees above level) to point the staff to charge the inferno (or, once ready, put it away again).", new AcceptableValueRange<float>(10f, 89f)));
        StaffInfernoRadius = cfg.Bind("Ember Staff", "InfernoRadiusMetres", 2f, new ConfigDescription("Radius in metres of the inferno (and of the ring that shows where it will be).", new AcceptableValueRange<float>(0.2f, 5f)));
        StaffCastRange = cfg.Bind("Ember Staff", "InfernoRange", 20f, new ConfigDescription("How far away, in metres, the inferno can be cast.", new AcceptableValueRange<float>(2f, 60f)));
        StaffInfernoSeconds = cfg.Bind("Ember Staff", "InfernoSeconds", 8f, new ConfigDescription("How long the inferno burns.", new AcceptableValueRange<float>(1f, 60f)));
        StaffInfernoEnemyDps = cfg.Bind("Ember Staff", "InfernoEnemyDamagePerSecond", 100, new ConfigDescription("Damage a second to enemies in the inferno.", new AcceptableValueRange<int>(0, 5000)));
        StaffInfernoPlayerDps = cfg.Bind("Ember Staff", "InfernoPlayerDamagePerSecond", 50, new ConfigDescription("Damage a second to players in the inferno, the caster included.", new AcceptableValueRange<int>(0, 1000)));
        StaffInfernoValuableBreak = cfg.Bind("Ember Staff", "InfernoValuableDamage", 1, new ConfigDescription("How hard the inferno damages valuables in it, as the game's own breaks: 0 = not at all, 1 = a light break (1% of the original value for the toughest valuables, up to 10% for the most fragile), 2 = medium (5–50%), 3 = heavy (10–100%).", new AcceptableValueRange<int>(0, 3)));
        StaffInfernoValuableBreakSeconds = cfg.Bind("Ember Staff", "InfernoValuableDamageSeconds", 1f, new ConfigDescription("Seconds between the inferno's breaks on each valuable in it.", new AcceptableValueRange<float>(0.25f, 10f)));
        // Zero disables the afterburn. Any patches use the Ember Wand's burn settings, not
        // staff-specific ones.
        StaffInfernoAfterburnSeconds = cfg.Bind("Ember Staff", "InfernoAfterburnSeconds", 10f, new ConfigDescription("When the inferno dies down it leaves fire on the floor for this long (the Ember Wand's fire: it sets things alight with the [Ember Wand] burn settings). 0 = none. On the floor: one patch the inferno's size; cast on a wall: a trail of patches on the floor under the pillar.", new AcceptableValueRange<float>(0f, 60f)));
        // This is taken from StaffBars. The ranges allow an inferno to cost more bars than a full
        // charge holds (up to 30 against a minimum of 1).
        StaffInfernoBatteryBars = cfg.Bind("Ember Staff", "InfernoBatteryBars", 3, new ConfigDescription("Battery bars an inferno uses.", new AcceptableValueRange<int>(1, 30)));
        StaffInfernoMaxHeight = cfg.Bind("Ember Staff", "InfernoMaxHeight", 30f, new ConfigDescription("Tallest the inferno gets, in metres, when there's no ceiling above it.", new AcceptableValueRange<float>(2f, 100f)));
        // Defaults to the same text as the Ember Wand's lines, but it is not reset by the version
        // check.
        StaffVoiceLines = cfg.Bind("Ember Staff", "VoiceLines", EmberLinesDefault, "What the caster says (text-to-speech) when casting. Separate several lines with | to pick one at random. Leave empty to stay silent.");
        // Four seconds of holding by default. Lowering early cancels the charge, per the
        // description.
        StaffChargeUpSeconds = cfg.Bind("Ember Staff", "ChargeUpSeconds", 4f, new ConfigDescription("How long to keep the staff pointed at the sky to charge the inferno (lowering it sooner cancels the charge).", new AcceptableValueRange<float>(0.1f, 20f)));
        StaffChargeUpLine = cfg.Bind("Ember Staff", "ChargeUpLine", "Ignis, arise from ash. Take form, take flame, and burn.", "What the caster says (text-to-speech) as they start charging the inferno. Separate several lines with | to pick one at random. Leave empty to stay silent.");
        StaffReleaseLine = cfg.Bind("Ember Staff", "ReleaseLine", "Inferno!", "What the caster says when casting the inferno (instead of VoiceLines). Separate several lines with | to pick one at random. Leave empty to stay silent.");

        // Frost Staff section starts. Icicle freezing uses StunSeconds from [Frost Wand].
        FrostStaffBars = cfg.Bind("Frost Staff", "BarsPerCharge", 24, new ConfigDescription("Battery bars per full charge. A volley uses one; an ice wall uses WallBatteryBars.", new AcceptableValueRange<int>(1, 50)));
        FrostStaffReloadSeconds = cfg.Bind("Frost Staff", "ReloadSeconds", 2f, new ConfigDescription("Seconds after the last icicle flies (or the wall goes up) until the staff is ready again.", new AcceptableValueRange<float>(0.2f, 60f)));
        FrostStaffIcicles = cfg.Bind("Frost Staff", "IciclesPerVolley", 12, new ConfigDescription("Icicles per volley. Each freezes what it hits like a Frost Wand icicle (StunSeconds in [Frost Wand]).", new AcceptableValueRange<int>(1, 60)));
        // Icicles come in sets of this size. With 12 icicles at 1 per set and a 0.25 s gap, the
        // last set forms at 2.75 s and flies at 3.75 s.
        FrostStaffIciclesAtOnce = cfg.Bind("Frost Staff", "IciclesTogether", 1, new ConfigDescription("Icicles that form, and fly, together.", new AcceptableValueRange<int>(1, 12)));
        FrostStaffIcicleDamage = cfg.Bind("Frost Staff", "IcicleDamage", 80, new ConfigDescription("Damage per Frost Staff icicle to the enemy or player it hits. No splash.", new AcceptableValueRange<int>(0, 5000)));
        FrostStaffWallImpactDamage = cfg.Bind("Frost Staff", "WallImpactDamage", 150, new ConfigDescription("Damage to each enemy the ice wall rises under (then it's frozen inside the wall).", new AcceptableValueRange<int>(0, 5000)));
        FrostStaffInterval = cfg.Bind("Frost Staff", "IcicleInterval", 0.25f, new ConfigDescription("Seconds between one set of icicles forming and the next.", new AcceptableValueRange<float>(0.05f, 3f)));
        FrostStaffLaunchDelay = cfg.Bind("Frost Staff", "LaunchDelay", 1f, new ConfigDescription("Seconds after a set forms until it flies, angled towards the crosshair.", new AcceptableValueRange<float>(0f, 5f)));
        FrostStaffLookUpAngle = cfg.Bind("Frost Staff", "LookUpAngle", 50f, new ConfigDescription("How far up (degrees above level) to point the staff to charge the ice wall (or, once ready, put it away again).", new AcceptableValueRange<float>(10f, 89f)));
        FrostStaffWallRange = cfg.Bind("Frost Staff", "WallRange", 20f, new ConfigDescription("How far away, in metres, the wall can be raised.", new AcceptableValueRange<float>(2f, 60f)));
        FrostStaffWallLength = cfg.Bind("Frost Staff", "WallLength", 5f, new ConfigDescription("Length of the ice wall in metres (it stands across your view).", new AcceptableValueRange<float>(0.5f, 20f)));
        FrostStaffWallThickness = cfg.Bind("Frost Staff", "WallThickness", 1f, new ConfigDescription("Thickness of the ice wall in metres.", new AcceptableValueRange<float>(0.2f, 5f)));
        FrostStaffWallHeight = cfg.Bind("Frost Staff", "WallHeight", 3f, new ConfigDescription("Height of the ice wall's blocks in metres (each varies by WallHeightVariation).", new AcceptableValueRange<float>(0.5f, 10f)));
        FrostStaffWallSeconds = cfg.Bind("Frost Staff", "WallSeconds", 10f, new ConfigDescription("How long the wall stands before it shatters.", new AcceptableValueRange<float>(1f, 120f)));
        // The wall is built from this many upright blocks. With the 0.08 s stagger, 8 blocks
        // finish rising 7 × 0.08 = 0.56 s after the first.
        FrostStaffWallSegments = cfg.Bind("Frost Staff", "WallBlocks", 8, new ConfigDescription("Upright blocks of ice the wall is made of, side by side.", new AcceptableValueRange<int>(1, 30)));
        // Each block's height is WallHeight plus or minus up to this. At the defaults that is
        // 2.7–3.3 m.
        FrostStaffWallHeightVariation = cfg.Bind("Frost Staff", "WallHeightVariation", 0.3f, new ConfigDescription("Each block is WallHeight tall, give or take up to this many metres.", new AcceptableValueRange<float>(0f, 2f)));
        FrostStaffWallRiseStagger = cfg.Bind("Frost Staff", "WallRiseStagger", 0.08f, new ConfigDescription("Seconds between one block bursting up and the next, from your left to your right.", new AcceptableValueRange<float>(0f, 1f)));
        FrostStaffSlowSeconds = cfg.Bind("Frost Staff", "TrappedSlowSeconds", 5f, new ConfigDescription("Enemies the wall rose on are frozen in ice until it breaks, then slowed for this many seconds.", new AcceptableValueRange<float>(0f, 60f)));
        // The range stops above zero at 0.05, so a slowed enemy never has its speed set to 0
        // through this entry.
        FrostStaffSlowFactor = cfg.Bind("Frost Staff", "TrappedSlowSpeed", 0.5f, new ConfigDescription("While slowed, enemies walk at this fraction of their speed (0.5 = half speed).", new AcceptableValueRange<float>(0.05f, 1f)));
        FrostStaffWallBatteryBars = cfg.Bind("Frost Staff", "WallBatteryBars", 3, new ConfigDescription("Battery bars an ice wall uses.", new AcceptableValueRange<int>(1, 50)));
        FrostStaffVoiceLines = cfg.Bind("Frost Staff", "VoiceLines", FrostLinesDefault, "What the caster says (text-to-speech) when casting. Separate several lines with | to pick one at random. Leave empty to stay silent.");
        FrostStaffChargeUpSeconds = cfg.Bind("Frost Staff", "ChargeUpSeconds", 4f, new ConfigDescription("How long to keep the staff pointed at the sky to charge the ice wall (lowering it sooner cancels the charge).", new AcceptableValueRange<float>(0.1f, 20f)));
        FrostStaffChargeUpLine = cfg.Bind("Frost Staff", "ChargeUpLine", "Glacies, still the air. Draw forth the cold, and let it freeze.", "What the caster says (text-to-speech) as they start charging the ice wall. Separate several lines with | to pick one at random. Leave empty to stay silent.");
        FrostStaffReleaseLine = cfg.Bind("Frost Staff", "ReleaseLine", "Glacier wall!", "What the caster says when casting the ice wall (instead of VoiceLines). Separate several lines with | to pick one at random. Leave empty to stay silent.");

        // Lightning Staff section starts. Its strikes chain using the Lightning Wand's chain
        // settings, not entries in this section.
        LStaffBars = cfg.Bind("Lightning Staff", "BarsPerCharge", 24, new ConfigDescription("Battery bars per full charge. The strikes use one; an orb uses OrbBatteryBars.", new AcceptableValueRange<int>(1, 50)));
        LStaffReloadSeconds = cfg.Bind("Lightning Staff", "ReloadSeconds", 3f, new ConfigDescription("Seconds after a cast until the staff is ready again.", new AcceptableValueRange<float>(0.2f, 60f)));
        LStaffChannel = cfg.Bind("Lightning Staff", "ChannelTime", 2f, new ConfigDescription("Channel before the strikes (the glow swells at the crystal).", new AcceptableValueRange<float>(0.05f, 10f)));
        // Strikes are spaced by SecondsBetweenStrikes. The default 3 strikes 1.5 s apart land over
        // 3 s after the channel.
        LStaffStrikes = cfg.Bind("Lightning Staff", "Strikes", 3, new ConfigDescription("Lightning strikes per cast, one after another. Each chains like the Lightning Wand's bolt (its ChargesPerBolt, MaxTargets, ChainRange, ChainDelay and StunSeconds).", new AcceptableValueRange<int>(1, 10)));
        LStaffStrikeGap = cfg.Bind("Lightning Staff", "SecondsBetweenStrikes", 1.5f, new ConfigDescription("Seconds between one strike and the next.", new AcceptableValueRange<float>(0f, 5f)));
        LStaffScreenRange = cfg.Bind("Lightning Staff", "ScreenRange", 30f, new ConfigDescription("How far away, in metres, an enemy on your screen can be struck.", new AcceptableValueRange<float>(2f, 100f)));
        LStaffScreenAngle = cfg.Bind("Lightning Staff", "ScreenAngle", 45f, new ConfigDescription("How far from your crosshair, in degrees, an enemy counts as on your screen.", new AcceptableValueRange<float>(5f, 90f)));
        LStaffChargeDamage = cfg.Bind("Lightning Staff", "ChargeDamage", 50, new ConfigDescription("Damage per charge, dealt the moment a strike lands (the stun still applies).", new AcceptableValueRange<int>(0, 1000)));
        // This applies per strike. Unlike the wand, staff damage lands on impact and is not
        // delayed until the stun ends.
        LStaffMaxDamageCharges = cfg.Bind("Lightning Staff", "MaxDamageCharges", 4, new ConfigDescription("Most charges that count towards one enemy's damage per strike.", new AcceptableValueRange<int>(1, 20)));
        LStaffLookUpAngle = cfg.Bind("Lightning Staff", "LookUpAngle", 50f, new ConfigDescription("How far up (degrees above level) to point the staff to charge the orb (or, once ready, put it away again).", new AcceptableValueRange<float>(10f, 89f)));
        LStaffOrbSpeed = cfg.Bind("Lightning Staff", "OrbSpeed", 0.5f, new ConfigDescription("Speed of the lightning orb in metres per second.", new AcceptableValueRange<float>(0.2f, 30f)));
        LStaffOrbHomingRange = cfg.Bind("Lightning Staff", "OrbHomingRange", 5f, new ConfigDescription("The orb curves gently towards the nearest enemy it can see within this many metres (0 = no homing).", new AcceptableValueRange<float>(0f, 30f)));
        LStaffOrbHomingTurn = cfg.Bind("Lightning Staff", "OrbHomingTurn", 10f, new ConfigDescription("How fast the orb turns towards that enemy, in degrees per second (small = a very slight curve).", new AcceptableValueRange<float>(0f, 360f)));
        LStaffOrbSeconds = cfg.Bind("Lightning Staff", "OrbSeconds", 30f, new ConfigDescription("How long the orb lasts.", new AcceptableValueRange<float>(1f, 120f)));
        // The wall-bounce core is a third of this, capped at 0.5 m. A radius of 1 gives about 0.33
        // m, and 3 or more gives 0.5 m.
        LStaffOrbRadius = cfg.Bind("Lightning Staff", "OrbRadius", 1f, new ConfigDescription("Radius of the lightning orb's glow in metres. It bounces off walls on a smaller core (a third of this, at most 0.5 m), so it still fits through doors.", new AcceptableValueRange<float>(0.1f, 5f)));
        LStaffOrbStrikeInterval = cfg.Bind("Lightning Staff", "OrbSecondsBetweenStrikes", 2f, new ConfigDescription("Seconds between the orb's lightning strikes.", new AcceptableValueRange<float>(0.2f, 30f)));
        LStaffOrbStrikeRange = cfg.Bind("Lightning Staff", "OrbStrikeRange", 10f, new ConfigDescription("How far, in metres, the orb can strike an enemy it can see.", new AcceptableValueRange<float>(1f, 50f)));
        LStaffOrbBatteryBars = cfg.Bind("Lightning Staff", "OrbBatteryBars", 3, new ConfigDescription("Battery bars an orb uses.", new AcceptableValueRange<int>(1, 50)));
        LStaffVoiceLines = cfg.Bind("Lightning Staff", "VoiceLines", LightningLinesDefault, "What the caster says (text-to-speech) when casting. Separate several lines with | to pick one at random. Leave empty to stay silent.");
        LStaffChargeUpSeconds = cfg.Bind("Lightning Staff", "ChargeUpSeconds", 4f, new ConfigDescription("How long to keep the staff pointed at the sky to charge the lightning orb (lowering it sooner cancels the charge).", new AcceptableValueRange<float>(0.1f, 20f)));
        LStaffChargeUpLine = cfg.Bind("Lightning Staff", "ChargeUpLine", "Fulmen, gather the sparks. Pierce the veil, and strike them afar.", "What the caster says (text-to-speech) as they start charging the lightning orb. Separate several lines with | to pick one at random. Leave empty to stay silent.");
        LStaffReleaseLine = cfg.Bind("Lightning Staff", "ReleaseLine", "Lightning orb!", "What the caster says when casting the lightning orb (instead of VoiceLines). Separate several lines with | to pick one at random. Leave empty to stay silent.");

        // This is a multiple of a wand's price. With the default wand multiplier of 1 on the
        // handgun, the crystal costs 5 handguns.
        CrystalPriceVsWand = cfg.Bind("Evolution Crystal", "PriceVsWand", 5f, new ConfigDescription("Shop price of the crystal as a multiple of a wand's.", new AcceptableValueRange<float>(0.1f, 50f)));
        // This only applies to staffs evolved from a wand on sale in the shop. By default a staff
        // costs 7× that wand.
        CrystalStaffPriceVsWand = cfg.Bind("Evolution Crystal", "StaffPriceVsWand", 7f, new ConfigDescription("Shop price of a staff made from a wand that's for sale in the shop, as a multiple of that wand's price.", new AcceptableValueRange<float>(0.1f, 50f)));
        CrystalRange = cfg.Bind("Evolution Crystal", "Range", 5f, new ConfigDescription("How close (metres from you) a wand must be for the crystal to reach it. Of those, the one nearest your crosshair evolves.", new AcceptableValueRange<float>(1f, 30f)));
        // The range includes 0, which removes crystals from the shop.
        CrystalMaxInShop = cfg.Bind("Evolution Crystal", "MaxInShop", 1, new ConfigDescription("Most crystals the shop offers at once. Restart to apply.", new AcceptableValueRange<int>(0, 10)));

        FriendPriceMultiplier = cfg.Bind("Friendship Cannon", "PriceVsShotgun", 0.5f, new ConfigDescription("Shop price as a multiple of the vanilla shotgun's.", new AcceptableValueRange<float>(0.1f, 20f)));
        FriendLoadRange = cfg.Bind("Friendship Cannon", "LoadRange", 1.5f, new ConfigDescription("How close (metres from the cannon) a tumbling player must be to load them. Same reach rule as the Orb Cannon's orbs.", new AcceptableValueRange<float>(0.2f, 10f)));
        FriendLaunchSpeed = cfg.Bind("Friendship Cannon", "LaunchSpeed", 50f, new ConfigDescription("Firing: the loaded player flies out at this speed (m/s), where the holder aims.", new AcceptableValueRange<float>(5f, 200f)));
        FriendBubbleDamage = cfg.Bind("Friendship Cannon", "BubbleHitDamage", 200, new ConfigDescription("Firing: the bubble's damage to the first enemy or player it touches (it pops on any contact). The rider is safe until it pops.", new AcceptableValueRange<int>(0, 5000)));
        FriendBubbleRadius = cfg.Bind("Friendship Cannon", "BubbleRadius", 0.6f, new ConfigDescription("Firing: the bubble's radius (metres).", new AcceptableValueRange<float>(0.2f, 3f)));
        FriendBubbleSeconds = cfg.Bind("Friendship Cannon", "BubbleMaxSeconds", 4f, new ConfigDescription("Firing: the bubble pops by itself after this long if it hasn't touched anything.", new AcceptableValueRange<float>(0.5f, 30f)));
        FriendJamDamage = cfg.Bind("Friendship Cannon", "MalfunctionDamage", 5, new ConfigDescription("Malfunction (the loaded player jumps): the small blast's damage, to players and enemies.", new AcceptableValueRange<int>(0, 500)));
        FriendJamRadius = cfg.Bind("Friendship Cannon", "MalfunctionRadius", 0.5f, new ConfigDescription("Malfunction: the blast's radius (metres).", new AcceptableValueRange<float>(0.1f, 5f)));
        FriendJamKnockback = cfg.Bind("Friendship Cannon", "MalfunctionKnockback", 10f, new ConfigDescription("Malfunction: the blast's knockback.", new AcceptableValueRange<float>(0f, 200f)));
        // The bool defaults to false, and the two key entries that follow only matter when it is
        // on.
        FriendDebugDummy = cfg.Bind("Friendship Cannon", "DebugDummy", false,
            "Testing only (host): a dummy 'tumbling player' (a ball with your head on it) appears 2.5 m in front of you 3 s after a level loads, for testing the Friendship Cannon alone.");
        // KeyboardShortcut entries are stored as key names in the file, with K and J as the
        // defaults.
        FriendDebugRespawnKey = cfg.Bind("Friendship Cannon", "DebugDummyRespawnKey", new KeyboardShortcut(KeyCode.K), "Testing only: with DebugDummy on, this key brings the dummy back in front of you.");
        FriendDebugJumpKey = cfg.Bind("Friendship Cannon", "DebugDummyJumpKey", new KeyboardShortcut(KeyCode.J), "Testing only: with the dummy loaded, this key makes it 'jump' (the cannon malfunctions).");

        OrbPriceMultiplier = cfg.Bind("Orb Cannon", "PriceVsShotgun", 0.5f, new ConfigDescription("Shop price as a multiple of the vanilla shotgun's.", new AcceptableValueRange<float>(0.1f, 20f)));
        OrbLoadRange = cfg.Bind("Orb Cannon", "LoadRange", 1f, new ConfigDescription("How close (metres from the cannon) a soul orb must be to load it.", new AcceptableValueRange<float>(0.2f, 10f)));
        OrbCooldown = cfg.Bind("Orb Cannon", "CooldownSeconds", 3f, new ConfigDescription("Seconds after firing before the cannon can load another orb.", new AcceptableValueRange<float>(0f, 60f)));
        // Range 0.4–1.5 of the model length. The restart note means it is applied at setup.
        OrbLengthScale = cfg.Bind("Orb Cannon", "LengthScale", 0.75f, new ConfigDescription("The cannon's length compared with the model (shorter keeps it out of your view). Restart to apply.", new AcceptableValueRange<float>(0.4f, 1.5f)));
        OrbHoldAbove = cfg.Bind("Orb Cannon", "HoldAbove", 0f, new ConfigDescription("How far above the optic the cannon is held from, in metres. Higher = the cannon sits lower in your view. Restart to apply.", new AcceptableValueRange<float>(-0.5f, 1f)));
        OrbSpawnAhead = cfg.Bind("Orb Cannon", "SpawnAhead", 0.8f, new ConfigDescription("Fired orbs appear this far in front of the muzzle, in metres (so they can't burst on you).", new AcceptableValueRange<float>(0f, 3f)));
        OrbConeSpeed = cfg.Bind("Orb Cannon", "ShockwaveSpeed", 80f, new ConfigDescription("Small orb: how fast the shockwave travels, in metres per second. It hits each target when it reaches it.", new AcceptableValueRange<float>(5f, 500f)));
        OrbConeRange = cfg.Bind("Orb Cannon", "ShockwaveRange", 5f, new ConfigDescription("Small orb: how far the shockwave reaches, in metres.", new AcceptableValueRange<float>(0.5f, 30f)));
        // This is the full cone width, so the default 120 covers 60 degrees either side of the
        // aim. The range goes up to 360 for a full circle.
        OrbConeAngle = cfg.Bind("Orb Cannon", "ShockwaveAngle", 120f, new ConfigDescription("Small orb: the shockwave cone's full width, in degrees.", new AcceptableValueRange<float>(5f, 360f)));
        OrbConeDamage = cfg.Bind("Orb Cannon", "ShockwaveDamage", 100, new ConfigDescription("Small orb: damage to every enemy and player in the cone (not you).", new AcceptableValueRange<int>(0, 5000)));
        OrbConePush = cfg.Bind("Orb Cannon", "ShockwaveKnockback", 90f, new ConfigDescription("Small orb: how hard the shockwave knocks enemies back (the game's hit force: the pulse grenade is 60).", new AcceptableValueRange<float>(0f, 500f)));
        OrbBurstShots = cfg.Bind("Orb Cannon", "BurstShots", 3, new ConfigDescription("Medium orb: how many small orbs it fires.", new AcceptableValueRange<int>(1, 20)));
        OrbBurstGap = cfg.Bind("Orb Cannon", "BurstGap", 0.2f, new ConfigDescription("Medium orb: seconds between the small orbs.", new AcceptableValueRange<float>(0.02f, 2f)));
        OrbBurstSpeedVsPlasma = cfg.Bind("Orb Cannon", "BurstSpeedVsPlasma", 0.7f, new ConfigDescription("Medium orb: the small orbs' speed as a multiple of the Plasma Rifle bolt's.", new AcceptableValueRange<float>(0.05f, 5f)));
        // This damage is applied at most once per target per small orb, so a direct hit inside its
        // own splash still deals 150, not 300.
        OrbBurstDamage = cfg.Bind("Orb Cannon", "MediumBurstOrbDamage", 150, new ConfigDescription("Medium orb: damage per small orb. A direct hit and the splash never add up: each enemy or player takes this at most once per orb.", new AcceptableValueRange<int>(0, 5000)));
        OrbBurstSplashRadius = cfg.Bind("Orb Cannon", "BurstSplashRadius", 0.2f, new ConfigDescription("Medium orb: each small orb's splash radius in metres.", new AcceptableValueRange<float>(0f, 5f)));
        // Stored as 0.3333, roughly a third, giving about 20 m/s with the default plasma speed.
        OrbBigSpeedVsPlasma = cfg.Bind("Orb Cannon", "BigSpeedVsPlasma", 0.3333f, new ConfigDescription("Large orb: its speed as a multiple of the Plasma Rifle bolt's.", new AcceptableValueRange<float>(0.05f, 5f)));
        OrbBigDamage = cfg.Bind("Orb Cannon", "LargeOrbDamage", 500, new ConfigDescription("Large orb: damage on a direct hit. The blast is the Rocket Launcher's (its splash settings), on top.", new AcceptableValueRange<int>(0, 5000)));
        OrbLifetime = cfg.Bind("Orb Cannon", "OrbLifetime", 4f, new ConfigDescription("Seconds a fired orb flies before bursting in the air.", new AcceptableValueRange<float>(0.5f, 20f)));
        // Plain bool bound with a string description, defaulting to true.
        OrbDebugLog = cfg.Bind("Orb Cannon", "DebugLog", true, "Logs loading, firing and hits (LogOutput.log, lines starting \"Orb Cannon:\").");

        // New default voice lines come to existing configs once (the bumped VoiceLinesVersion),
        // and stay editable after.
        var internalVersion = cfg.Bind("_Internal", "VoiceLinesVersion", 0, "Used by the mod to update the wands' default voice lines. Don't edit.");
        // A fresh config binds this at 0, so the block also runs on first start, writing the
        // defaults again and storing the version. A config already at version 2 skips it and keeps
        // user edits.
        if (internalVersion.Value < VoiceLinesVersion)
        {
            // Only the three wand entries are overwritten. The staff and healing voice lines keep
            // whatever the file holds.
            EmberChargeLines.Value = EmberLinesDefault;
            FrostChargeLines.Value = FrostLinesDefault;
            LightningChargeLines.Value = LightningLinesDefault;
            // Storing the current version makes the overwrite happen once. A later run reads 2 and
            // leaves edited lines alone.
            internalVersion.Value = VoiceLinesVersion;
        }
    }
}
