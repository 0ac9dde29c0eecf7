/*
 * Sets up a BepInEx plugin that binds its settings, chooses a starting enforcement level, and
 * loads the policy, rule and ban lists. It then attaches Harmony patches to the game's RPC readers
 * and handlers so that classes such as Guard, Crash and VoiceGuard see traffic before the game
 * acts on it. Patching happens only when TackleCheck.Run passes. Afterwards VerifyAttached counts
 * which handlers really carry this plugin's prefix and disarms the guard if a critical one is
 * missing. Each frame, Update detects the start of a hosting session and resets per-session state
 * once, ticks the subsystems (host-only ones only while hosting), sweeps bans and lockdown every
 * two seconds, and reads the hotkeys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Fishwarden
{
    /// <summary>
    /// BepInEx reads this attribute to register the plugin. The GUID it passes also becomes the
    /// Harmony id in ApplyPatches, and VerifyAttached compares each prefix's owner against it.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx plugin id and the Harmony instance id. Changing it changes
        /// the id under which every patch here is applied and recognised.
        /// </summary>
        public const string PluginGuid   = "com.jaldafen.fishwarden";
        public const string PluginName   = "Tamsin's Ultimate Fish Warden Admin Mod";
        public const string ShortName    = "Fish Warden";
        public const bool   HasExploits  = true;

        /// <summary>
        /// Goes into the BepInPlugin attribute and is repeated in the "loading..." and "armed." log
        /// lines written by Awake.
        /// </summary>
        public const string PluginVersion = "2.0.0";

        // =================== config ===================
        public static Plugin Instance;
        /// <summary>
        /// Assigned from the plugin's own logger at the very start of Awake. Any static code
        /// elsewhere that logs through it must run after that point, or it will dereference null.
        /// </summary>
        public static ManualLogSource Log;

        /// <summary>
        /// Every public entry from here on is assigned in Bind during Awake and stays null until
        /// then. Other classes read .Value on these directly, so touching one before Awake has run
        /// would throw a NullReferenceException.
        /// </summary>
        public static ConfigEntry<int> MaxPlausibleDamage;
        public static ConfigEntry<float> MaxWorthMultiplier;
        /// <summary>
        /// Together with MaxWorthMultiplier and VanillaWorthCeiling this splits sell multipliers
        /// into bands. With the defaults of 2, 5 and 50, the setting descriptions put a multiplier
        /// of 10 in the suspicious range and a multiplier of 60 in the proven range.
        /// </summary>
        public static ConfigEntry<float> ImpossibleWorthMultiplier;
        public static ConfigEntry<int> KickThreshold;
        public static ConfigEntry<bool> AnnounceFindings;
        public static ConfigEntry<bool> EnforceBans;
        public static ConfigEntry<bool> GutOnRemoval;
        /// <summary>
        /// Stored as text rather than as the Level enum. Awake parses it case-insensitively, and
        /// any text that does not parse leaves CurrentLevel at its Block default.
        /// </summary>
        public static ConfigEntry<string> StartMode;
        /// <summary>
        /// Comma-separated rule names. Other classes read this entry; in this class it is only
        /// bound.
        /// </summary>
        public static ConfigEntry<string> DisabledRules;
        public static ConfigEntry<float> DamageTolerance;
        public static ConfigEntry<int> MinimumDamageCeiling;
        public static ConfigEntry<int> AssumedPunchDamage;
        public static ConfigEntry<float> AssumedPvpScale;
        public static ConfigEntry<float> AssumedHeadshotMulti;
        public static ConfigEntry<float> WorthRepeatGrace;
        public static ConfigEntry<int> ChargesShown;
        public static ConfigEntry<float> ReportInterval;
        public static ConfigEntry<float> CatalogueRefresh;
        public static ConfigEntry<float> VanillaWorthCeiling;
        public static ConfigEntry<float> SelfReviveWindow;
        public static ConfigEntry<int> SelfRevivesForProof;
        public static ConfigEntry<int> HandoversPerMinute;
        public static ConfigEntry<bool> BlockCrashPackets;
        public static ConfigEntry<bool> Quiet;
        public static ConfigEntry<int> EatsPerMinute;
        public static ConfigEntry<int> ProjectilesPerMinute;
        public static ConfigEntry<int> MaxProjectilesPerShot;
        public static ConfigEntry<int> BaitReleasesPerMinute;
        public static ConfigEntry<bool> TraceUnguarded;
        public static ConfigEntry<bool> TraceChatty;
        public static ConfigEntry<bool> TraceEverything;
        public static ConfigEntry<float> TraceInterval;
        public static ConfigEntry<int> PurchasesPerMinute;
        public static ConfigEntry<int> HitsPerMinute;
        public static ConfigEntry<int> ExplosivesPerMinute;
        public static ConfigEntry<int> ChatPerMinute;
        public static ConfigEntry<int> CosmeticPerMinute;
        public static ConfigEntry<int> BetsPerMinute;
        public static ConfigEntry<bool> WatchAim;
        public static ConfigEntry<bool> CheckLineOfSight;
        public static ConfigEntry<int> BlockedShotsForFinding;
        public static ConfigEntry<float> LineOfSightMinDistance;
        public static ConfigEntry<float> LineOfSightPadding;
        public static ConfigEntry<int> LineOfSightMask;
        public static ConfigEntry<int> AccuracySampleSize;
        public static ConfigEntry<float> SuspiciousAccuracy;
        public static ConfigEntry<bool> WatchReach;
        public static ConfigEntry<float> ReachTolerance;
        public static ConfigEntry<float> ReachSlack;
        public static ConfigEntry<float> MeleeReachSlack;
        public static ConfigEntry<float> MaxShotDistance;
        public static ConfigEntry<float> MaxMeleeDistance;
        public static ConfigEntry<bool> WatchFiring;
        public static ConfigEntry<float> FireRateTolerance;
        public static ConfigEntry<int> FastShotsForProof;
        public static ConfigEntry<float> MagTolerance;
        public static ConfigEntry<float> MovementSampleInterval;
        public static ConfigEntry<bool> WatchMovement;
        public static ConfigEntry<float> SlackLine;
        public static ConfigEntry<int> SpeedSamples;
        public static ConfigEntry<float> FlightSeconds;
        public static ConfigEntry<float> MaxJumpHeight;
        public static ConfigEntry<float> WaterWalkFloor;
        public static ConfigEntry<float> WaterWalkBand;
        public static ConfigEntry<float> WaterWalkSeconds;
        public static ConfigEntry<float> WaterWalkWobble;
        public static ConfigEntry<bool> PutFlyersDown;
        public static ConfigEntry<int> CorrectionsBeforeProof;
        public static ConfigEntry<bool> CheckNoclip;
        public static ConfigEntry<float> NoclipMinStep;
        public static ConfigEntry<float> NoclipPadding;
        public static ConfigEntry<float> NoclipProbeHeight;
        public static ConfigEntry<int> NoclipCrossingsForFinding;
        public static ConfigEntry<float> NoclipMinThickness;
        public static ConfigEntry<float> FlightActionCooldown;
        public static ConfigEntry<float> MovementFindingCooldown;
        public static ConfigEntry<float> FallbackSpeedCeiling;
        public static ConfigEntry<bool> Anchor;
        public static ConfigEntry<float> AnchorMinDistance;
        public static ConfigEntry<float> IslandGraceSeconds;
        public static ConfigEntry<bool> WatchAsClient;
        public static ConfigEntry<string> ChumItem;
        public static ConfigEntry<float> ChumHeight;
        public static ConfigEntry<float> CoolerInterval;
        public static ConfigEntry<int> BlowbackDamage;
        public static ConfigEntry<float> BlowbackLaunch;
        public static ConfigEntry<float> ButterfingersInterval;
        public static ConfigEntry<float> FreezeInterval;
        public static ConfigEntry<bool> MuteAnnounce;
        public static ConfigEntry<bool> MuteSpeaksAsPlayer;
        public static ConfigEntry<float> MuteNoticeInterval;
        public static ConfigEntry<bool> PruneBrokenPlayers;
        public static ConfigEntry<bool> FixJoining;
        public static ConfigEntry<bool> NativeConsole;
        public static ConfigEntry<string> Backdrop;
        /// <summary>
        /// Action here resolves to a type that has Block and Log members, as the defaults in Bind
        /// show. It is therefore not the System.Action delegate, even though System is imported.
        /// </summary>
        public static ConfigEntry<Action> ProvenCosts;
        public static ConfigEntry<Action> SuspicionCosts;
        public static ConfigEntry<string> AutoTrollMode;
        public static ConfigEntry<int> AutoTrollStrikes;
        public static ConfigEntry<string> AutoTrollRules;
        public static ConfigEntry<float> TrollJostleInterval;
        public static ConfigEntry<float> TrollIdleInterval;
        public static ConfigEntry<float> TrollReactInterval;
        public static ConfigEntry<int> TrollTier2;
        public static ConfigEntry<int> TrollTier3;
        public static ConfigEntry<float> GroundedProbe;
        public static ConfigEntry<float> TrollJostleRadius;
        public static ConfigEntry<bool> TrollTaunts;
        public static ConfigEntry<float> GroundProbeDistance;
        public static ConfigEntry<float> LockerDistance;
        public static ConfigEntry<bool> CaptureEvidence;
        public static ConfigEntry<float> EvidenceCooldown;
        public static ConfigEntry<int> EvidenceSessionCap;
        public static ConfigEntry<bool> AutoKick;
        public static ConfigEntry<float> CaseExpiryMinutes;
        public static ConfigEntry<int> NoisyRuleThreshold;
        public static ConfigEntry<float> WarmupMinutes;
        public static ConfigEntry<int> BreakerPlayers;
        public static ConfigEntry<float> BreakerMinutes;
        public static ConfigEntry<int> RuleStormCount;
        public static ConfigEntry<int> RpcsPerSecond;
        public static ConfigEntry<int> LobbySize;
        public static ConfigEntry<int> WorthsPerMinute;
        public static ConfigEntry<string> BlockOff;
        public static ConfigEntry<string> TrollOn;
        public static ConfigEntry<string> TrollOff;
        public static ConfigEntry<float> AnswerCooldown;
        public static ConfigEntry<float> RuleStormMinutes;
        public static ConfigEntry<bool> RequireProofToRemove;
        public static ConfigEntry<string> AppealTo;
        public static ConfigEntry<float> SmiteFov;
        public static ConfigEntry<float> SmiteRange;
        public static ConfigEntry<int> SmiteDamage;
        public static ConfigEntry<float> SmiteLaunch;
        public static ConfigEntry<float> SmiteCooldown;
        public static ConfigEntry<float> FlySpeed;
        public static ConfigEntry<float> FlyBoost;

        /// <summary>
        /// The hotkey entries are private. They are read only by Update, which tests IsDown each
        /// frame, and by KeyLabel, which turns them into display text.
        /// </summary>
        static ConfigEntry<KeyboardShortcut> _fly;
        static ConfigEntry<KeyboardShortcut> _islandNext;
        static ConfigEntry<KeyboardShortcut> _islandPrev;
        static ConfigEntry<KeyboardShortcut> _smite;
        static ConfigEntry<KeyboardShortcut> _dashboard;
        static ConfigEntry<KeyboardShortcut> _toggleHelp;
        static ConfigEntry<KeyboardShortcut> _panic;
        static ConfigEntry<KeyboardShortcut> _toggleOverlay;
        static ConfigEntry<KeyboardShortcut> _cycleMode;

        /// <summary>
        /// Static flag that becomes true on the first frame IsHosting reports true and false again
        /// once it stops. Because of this, the block of session resets in Update runs exactly once
        /// per hosting session rather than every frame.
        /// </summary>
        static bool _sessionOpen;
        /// <summary>
        /// A deadline in realtimeSinceStartup seconds for the next ban and lockdown sweep. It
        /// starts at zero, so the first hosting frame sweeps at once and the interval is two
        /// seconds after that.
        /// </summary>
        float _nextSweep;

        /// <summary>
        /// Armed and NotArmed are written only by VerifyAttached. They hold how many guarded
        /// handlers were confirmed patched and how many were not.
        /// </summary>
        public static int Armed { get; private set; }
        public static int NotArmed { get; private set; }

        /// <summary>
        /// Starts at Block and is overwritten in Awake if StartLevel parses. After that it changes
        /// only through SetLevel and CycleLevel. The comparisons elsewhere assume Watch is the
        /// lowest value and Lockdown the last.
        /// </summary>
        public static Level CurrentLevel { get; private set; } = Level.Block;

        /// <summary>
        /// Builds a hint such as "   (Shift+F2)" for one of seven binding names. The default Panic
        /// shortcut, F2 with LeftShift, gives "Shift+" from the modifier loop and then "F2" from
        /// the main key. An unknown name, a binding not yet bound, or any exception gives an empty
        /// string. ToggleOverlay and ToggleHelp have no case here, so they always get an empty
        /// label.
        /// </summary>
        public static string KeyLabel(string binding) {
            try {
                ConfigEntry<KeyboardShortcut> entry;
                switch (binding) {
                    case "Fly":        entry = _fly; break;
                    case "Smite":      entry = _smite; break;
                    case "Dashboard":  entry = _dashboard; break;
                    case "Panic":      entry = _panic; break;
                    case "CycleMode":  entry = _cycleMode; break;
                    case "NextIsland": entry = _islandNext; break;
                    case "PrevIsland": entry = _islandPrev; break;
                    default: return "";
                }
                // The entry is null when this is called before Bind has run, for example from an
                // interface drawn early. An empty label is returned rather than throwing.
                if (entry == null) return "";
                var shortcut = entry.Value;
                string mods = "";
                // Each modifier is written in the order the shortcut stores it and followed by
                // "+", so the main key always comes last with no trailing separator.
                foreach (KeyCode key in shortcut.Modifiers)
                    mods = mods + Pretty(key) + "+";
                return "   (" + mods + Pretty(shortcut.MainKey) + ")";
            } catch {
                return "";
            }
        }

        /// <summary>
        /// Turns a KeyCode into a short label. Left and right variants of Shift, Ctrl and Alt share
        /// one word, so either side reads the same. Every other key falls back to its enum name;
        /// for example, KeyCode.F4 becomes "F4".
        /// </summary>
        static string Pretty(KeyCode k) {
            switch (k) {
                case KeyCode.Period:       return ".";
                case KeyCode.Comma:        return ",";
                case KeyCode.PageUp:       return "PgUp";
                case KeyCode.PageDown:     return "PgDn";
                case KeyCode.LeftShift:    return "Shift";
                case KeyCode.RightShift:   return "Shift";
                case KeyCode.LeftControl:  return "Ctrl";
                case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftAlt:      return "Alt";
                case KeyCode.RightAlt:     return "Alt";
                default: return k.ToString();
            }
        }

        /// <summary>
        /// Returns the local last-write time of the loaded plugin DLL as "HH:mm". Assembly.Location
        /// is empty for an assembly loaded from bytes, and in that case, or on any file error, the
        /// result is an empty string.
        /// </summary>
        public static string BuiltAt() {
            try {
                string path = typeof(Plugin).Assembly.Location;
                if (string.IsNullOrEmpty(path)) return "";
                return new FileInfo(path).LastWriteTime.ToString("HH:mm");
            } catch {
                return "";
            }
        }

        /// <summary>
        /// Produces one log line naming the DLL, its full write timestamp and its size. Unlike
        /// BuiltAt, it reports why the stamp is unavailable instead of returning nothing.
        /// </summary>
        public static string BuildStamp() {
            try {
                string path = typeof(Plugin).Assembly.Location;
                if (string.IsNullOrEmpty(path)) return "build stamp unavailable.";
                var file = new FileInfo(path);
                // The size uses integer division, so the result is truncated: a 150,000-byte file
                // shows as 146KB.
                return "running " + file.Name + " built " + file.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") +
                       " (" + (file.Length / 1024L) + "KB). If a fix is missing, check this line first - BepInEx only loads plugins at startup, so a DLL deployed into a running game does nothing until you restart.";
            } catch (Exception ex) {
                return "build stamp unavailable: " + ex.Message;
            }
        }

        /// <summary>
        /// True only when Server.Instance exists and reports that it is initialised. An exception
        /// while reading either counts as not hosting, which keeps the session start and the
        /// host-only ticks in Update switched off.
        /// </summary>
        public static bool IsHosting {
            get {
                try {
                    return Server.Instance != null && Server.Instance.IsServerInitialized;
                } catch {
                    return false;
                }
            }
        }

        /// <summary>
        /// The order of steps here matters. Instance and Log are set first so everything after can
        /// log. Bind must come before StartMode is parsed, because StartMode is null until bound.
        /// The policy and rules are loaded before the TackleCheck gate, so they exist even when
        /// nothing gets patched.
        /// </summary>
        void Awake() {
            Instance = this;
            Log = Logger;
            Bind();

            // Parsing ignores case, so "strict" and "Strict" both work. Text that does not parse
            // keeps the Block default without logging anything.
            if (Enum.TryParse<Level>(StartMode.Value, true, out var level))
                CurrentLevel = level;

            // The saved policy is loaded first. It is replaced by the starting level's preset only
            // when it is not named "Custom", so a hand-tuned policy survives a restart.
            Policy.Load();
            if (Policy.CurrentName() != "Custom")
                Policy.Adopt(CurrentLevel);
            else
                Log.LogInfo("[Fishwarden] keeping a custom policy: " + Policy.Spell());

            // Loaded before the gate below, so the rule list is available even if the guard ends
            // up disarmed.
            Rules.Load();
            Log.LogInfo(PluginName + " v" + PluginVersion + " loading...");

            // When TackleCheck.Run fails, Awake returns here. Settings, policy and rules are
            // already loaded and level changes still work, but no patch is applied and Bans.Load
            // is never reached.
            if (!TackleCheck.Run()) {
                Log.LogError("[Fishwarden] disarmed - no patches applied. See above.");
                return;
            }

            // One try covers all five steps. An exception that escapes ReportConfigDrift or
            // ApplyPatches skips Bans.Load and the "armed" lines, and only the "NOT active" error
            // is logged.
            try {
                // Runs before patching, so the log lists overridden thresholds ahead of any
                // findings they might influence.
                ReportConfigDrift();
                ApplyPatches();
                Bans.Load();
                Log.LogInfo(PluginName + " v" + PluginVersion + " armed. " + TackleCheck.Summary() + ". " + Policy.Explain(CurrentLevel));
                Log.LogInfo("[Fishwarden] F4 opens the console. F1 readout, F2 cycles mode.");
                Log.LogInfo("[Fishwarden] " + BuildStamp());
            } catch (Exception ex) {
                Log.LogError("[Fishwarden] patching failed, guard is NOT active: " + ex);
            }
        }

        /// <summary>
        /// Config.Bind creates each entry in the plugin's config file or reads it from there. A
        /// value already saved in the file takes precedence over the default argument, which is why
        /// ReportConfigDrift exists. The sections group entries in the file, and the order of the
        /// calls does not affect their values.
        /// </summary>
        void Bind() {
            // Per its description, this is a hard ceiling on damage in one packet. The default of
            // 2000 is well above the roughly 750 that the description gives for the strongest
            // weapon.
            MaxPlausibleDamage = Config.Bind("Guard", "MaxPlausibleDamage", 2000, "Damage above this in one packet is fabricated. A fully upgraded sniper reaches ~750, so this sits well clear of real weapons while still catching the 99999 that cheats send. Ignored entirely while the lobby's own one-shot setting is on.");
            ImpossibleWorthMultiplier = Config.Bind("Guard", "ImpossibleWorthMultiplier", 50f, "Above this, a sell multiplier is treated as PROVEN cheating. The game pays a bonus for a stylish kill, so an unusual multiplier is not proof of anything - but nothing in the game pays fifty times. Between this and MaxWorthMultiplier a finding is suspicious rather than proven.");
            MaxWorthMultiplier = Config.Bind("Guard", "MaxWorthMultiplier", 5f, "Sell-value multiplier above this is treated as fabricated.");
            // According to the description, certain findings add 10 strikes, strong ones 3 and
            // maybe ones 1. At the default of 20, two certain findings reach the threshold (2 × 10
            // = 20), whereas twenty maybe findings are needed to get there on their own.
            KickThreshold = Config.Bind("Guard", "KickThreshold", 20, "Strike total that triggers removal in Keepers Only. Certain=10, strong=3, maybe=1.");
            AnnounceFindings = Config.Bind("Guard", "AnnounceInChat", true, "Announce Certain-tier findings in chat so unmodded players see who it is. Weaker tiers are never announced.");
            EnforceBans = Config.Bind("Guard", "EnforceBans", true, "Add removed players to the trophy wall and refuse them on rejoin.");
            GutOnRemoval = Config.Bind("Guard", "GutOnRemoval", true, "Undo a removed player's damage - their spawns, inflated values, and kills.");
            StartMode = Config.Bind("Guard", "StartLevel", "Block", "Watch, Block, Strict or Lockdown. Block stops proven cheats and removes nobody - the right default for a public lobby.");
            // A multiplier on the weapon's own damage. Going by the description, a weapon that
            // deals 40 could register hits up to 60 (40 × 1.5) before the hit counts as
            // fabricated.
            DamageTolerance = Config.Bind("Guard", "DamageTolerance", 1.5f, "How far above their own weapon's damage a hit may go before it counts as fabricated. Headroom for crits and effects we have not traced.");
            // Used only when a weapon's damage cannot be read. The description requires it to stay
            // well below the 100 player health, so that the fallback cannot allow a one-shot.
            MinimumDamageCeiling = Config.Bind("Guard", "MinimumDamageCeiling", 60, "Safety floor used ONLY when a weapon's real damage cannot be read. A player has 100 health, so this must stay well under that - a floor above it silently allows one-shotting.");
            ChargesShown = Config.Bind("Console", "ChargesShown", 6, "How many of a player's most recent findings the Warden panel lists when you select them. Each one shows the rule, whether it was blocked, and the sentence the rule wrote.");
            WorthRepeatGrace = Config.Bind("Guard", "WorthRepeatGraceSeconds", 1.5f, "How soon after a kill a second sell-value multiplier on the same item is treated as the same kill rather than a second claim. Several hits landing in one frame each run the creature's death branch, so one shotgun blast on one fish legitimately sends several. Real inflation comes back later.");
            AssumedHeadshotMulti = Config.Bind("Guard", "AssumedHeadshotMultiplier", 3f, "Fallback for how much a headshot multiplies damage against a creature, used only if GameInfo.HeadShotDamageMulti cannot be read. Creature.LocalHit applies it before sending, so without it every headshot on a fish looks like damage above what the weapon allows.");
            AssumedPvpScale = Config.Bind("Guard", "AssumedPvpDamageScale", 0.25f, "Fraction of a weapon's damage that actually lands on a PLAYER, used only if the real value cannot be read. The game scales PvP damage down before sending it.");
            AssumedPunchDamage = Config.Bind("Guard", "AssumedPunchDamage", 25, "Fallback bare-handed damage when the real value cannot be read.");
            // Throttles only the reporting. The description says repeated packets within the
            // interval are still blocked; only the log line, the announcement and the screenshot
            // are limited to one per player per rule per interval.
            ReportInterval = Config.Bind("Guard", "SecondsBetweenRepeatReports", 5f, "One log line, announcement and screenshot per player per rule per this many seconds. Repeats are still blocked - only the reporting is throttled, because reporting every packet is what crashed the server.");
            CatalogueRefresh = Config.Bind("Guard", "CatalogueRefreshSeconds", 20f, "How often the list of what shops sell is rebuilt. Stands are scene objects, so it has to survive an island change.");
            // The lowest of the three sell-multiplier bands. Per the description, values up to 2
            // are treated as ordinary play and nothing is even noted.
            VanillaWorthCeiling = Config.Bind("Guard", "VanillaWorthCeiling", 2f, "Sell multipliers up to this are normal play - the game sets a small one on ordinary catches. Below this, nothing is even noted.");
            SelfReviveWindow = Config.Bind("Guard", "SelfReviveWindow", 20f, "Seconds over which repeated self-revives are counted.");
            SelfRevivesForProof = Config.Bind("Guard", "SelfRevivesForProof", 3, "Self-revives inside that window before it counts as proof rather than suspicion.");
            HandoversPerMinute = Config.Bind("CatchLimit", "PhysicsHandoversPerMinute", 240, "HandOverItemSimulation calls per minute. One live session saw 2113 from a single player.");
            // Per the description, this applies at every level, including Watch, because an
            // out-of-range skin index affects every other client.
            BlockCrashPackets = Config.Bind("Guard", "BlockCrashPackets", true, "Drop spawn packets carrying an out-of-range skin index. These crash every OTHER client in the lobby, so they are blocked at every level including Watch.");
            Quiet = Config.Bind("Guard", "Quiet", false, "Block without announcing anything in chat. The cheat just fails, with nothing confirming an anti-cheat is watching. You still see everything.");
            // Several CatchLimit entries are bound with empty descriptions. They are per-player
            // counts per minute like the ones around them.
            EatsPerMinute = Config.Bind("CatchLimit", "EatsPerMinute", 30, "");
            ProjectilesPerMinute = Config.Bind("CatchLimit", "ProjectilesPerMinute", 600, "");
            // Per the description, this is the most projectiles one shot may carry. It is meant to
            // catch packets carrying hundreds, so it has to stay above what an ordinary shotgun
            // fires.
            MaxProjectilesPerShot = Config.Bind("CatchLimit", "MaxProjectilesPerShot", 64, "Most projectiles one shot may carry. This exists to catch hundreds in a packet - an attempt to bury the server - not to police a spread. It was 24, and a shotgun fires 25, so the first honest shotgun in the lobby was called proven cheating. Set well clear of any real weapon; the log reports the highest honest count it has seen.");
            BaitReleasesPerMinute = Config.Bind("CatchLimit", "BaitReleasesPerMinute", 60, "");
            TraceUnguarded = Config.Bind("Trace", "Enabled", true, "Log the client RPCs that have no rule yet, so a gap in cover shows up instead of passing silently.");
            TraceEverything = Config.Bind("Trace", "LogAllTraffic", false, "Log EVERY client RPC, including ones we already guard. Very noisy, and the only way to find an exploit whose shape no rule recognises. Turn on, reproduce it once, turn off.");
            TraceChatty = Config.Bind("Trace", "IncludeRelays", false, "Also tap the position and animation relays. Very noisy - only for hunting something specific.");
            TraceInterval = Config.Bind("Trace", "SecondsBetweenLines", 10f, "One line per player per RPC per this many seconds.");
            // The same text format as AutoTrollRules: rule names separated by commas. The
            // description says the dashboard writes it.
            DisabledRules = Config.Bind("Guard", "DisabledRules", "", "Comma-separated rule names to stop checking entirely, e.g. item-move,speed. Set from the dashboard.");
            // Per the description, a value of 0 turns this check off, and exceeding the limit only
            // refuses the purchase rather than removing the player.
            PurchasesPerMinute = Config.Bind("CatchLimit", "PurchasesPerMinute", 20, "How many things one player may buy in a minute. Was 40, which did not slow down somebody spawning in bulk; 12 was briefly tried and would have caught an honest player stocking up on bait and ammo. 20 sits between the two. This only refuses the purchase - nobody is removed for shopping. 0 disables this check.");
            HitsPerMinute = Config.Bind("CatchLimit", "HitsPerMinute", 400, "Melee swings, punches and creature hits.");
            ExplosivesPerMinute = Config.Bind("CatchLimit", "ExplosivesPerMinute", 20, "");
            ChatPerMinute = Config.Bind("CatchLimit", "ChatPerMinute", 30, "");
            CosmeticPerMinute = Config.Bind("CatchLimit", "CosmeticPerMinute", 30, "Skin changes.");
            BetsPerMinute = Config.Bind("CatchLimit", "BetsPerMinute", 60, "");
            WatchAim = Config.Bind("Aim", "Enabled", true, "Watch what aimbotting produces. The aiming itself is camera rotation on their machine and no packet carries it - these are consequences, not the act.");
            CheckLineOfSight = Config.Bind("Aim", "CheckLineOfSight", true, "Flag hits that had solid geometry in the way. Catches wall-aimbots.");
            BlockedShotsForFinding = Config.Bind("Aim", "BlockedShotsForFinding", 4, "Blocked-line hits before it counts. One is a clipping muzzle or a target against cover.");
            LineOfSightMinDistance = Config.Bind("Aim", "MinDistance", 6f, "Ignore hits closer than this - point blank is always ambiguous.");
            LineOfSightPadding = Config.Bind("Aim", "Padding", 1.5f, "Metres trimmed from each end of the line, so muzzles inside walls and targets leaning on them do not read as cheating.");
            LineOfSightMask = Config.Bind("Aim", "LayerMask", -1, "Physics layers treated as solid. Default is everything; narrow it if terrain gives false positives.");
            AccuracySampleSize = Config.Bind("Aim", "AccuracySampleSize", 60, "Shots per accuracy window. Only ever produces a hint, never an action.");
            SuspiciousAccuracy = Config.Bind("Aim", "SuspiciousAccuracy", 0.97f, "Hit rate over that window that looks inhuman.");
            WatchReach = Config.Bind("Reach", "Enabled", true, "Check that an attacker was close enough to their target. Catches acting from somewhere other than where you appear, long-range aimbotting, and teleport-strike.");
            // Combined with the slack entries below. Going by the descriptions, a gun with a real
            // range of 100 m allows hits out to 225 m (100 × 2 + 25), while a melee weapon gets
            // only the 2.5 m MeleeSlackMetres on top.
            ReachTolerance = Config.Bind("Reach", "Tolerance", 2f, "Multiplier on the weapon's real range before a hit counts as impossible.");
            ReachSlack = Config.Bind("Reach", "SlackMetres", 25f, "Flat metres added on top, absorbing the position disagreement two machines always have.");
            MeleeReachSlack = Config.Bind("Reach", "MeleeSlackMetres", 2.5f, "Slack for melee and fists. Must stay small - the ranged figure applied to a punch allows a stretched arm to reach across a dock.");
            MaxShotDistance = Config.Bind("Reach", "FallbackGunRange", 300f, "Used when a gun's own range cannot be read.");
            MaxMeleeDistance = Config.Bind("Reach", "FallbackMeleeRange", 6f, "Used when a melee or punch reach cannot be read.");
            WatchFiring = Config.Bind("Firing", "Enabled", true, "Watch how fast people shoot and how many rounds they get from a magazine. Ammo itself is invisible to the server; this catches what it produces.");
            // With a real cooldown of 0.5 s and the default of 0.6, shots at least 0.3 s apart
            // count as legitimate. According to FastShotsForProof, six consecutive shots closer
            // together than that are needed before it counts.
            FireRateTolerance = Config.Bind("Firing", "RateTolerance", 0.6f, "Fraction of a weapon's real cooldown that still counts as legitimate. 0.6 means shots must be at least 60% of the proper gap apart.");
            FastShotsForProof = Config.Bind("Firing", "FastShotsForProof", 6, "Shots in a row faster than the weapon allows before it counts. One early shot is jitter; a run of them is no cooldown at all.");
            MagTolerance = Config.Bind("Firing", "MagazineTolerance", 1.5f, "How far past the magazine size a player may go before it counts, allowing for a reload we did not see.");
            MovementSampleInterval = Config.Bind("Movement", "SampleInterval", 0.2f, "Seconds between position samples. Read from transforms on the host, so it does not depend on any particular RPC carrying position.");
            WatchMovement = Config.Bind("Movement", "Enabled", true, "Watch position relays for speed and flight. Never produces a Certain finding on its own.");
            // Multiplies the speed ceiling. With the 12 m/s fallback ceiling, the limit becomes
            // 19.2 m/s (12 × 1.6), and it takes five consecutive samples over that limit before a
            // finding.
            SlackLine = Config.Bind("Movement", "SlackLine", 1.6f, "Tolerance multiplier on the speed ceiling. Raise for a laggy lobby rather than turning the check off.");
            SpeedSamples = Config.Bind("Movement", "ConsecutiveSamples", 5, "Bad samples in a row before a speed finding. One spike is lag, not a cheat.");
            FlightSeconds = Config.Bind("Movement", "FlightSeconds", 2.5f, "Airborne with no boat for this long counts as flight.");
            MaxJumpHeight = Config.Bind("Movement", "MaxJumpHeight", 9f, "Metres above the water no ordinary jump can reach. Above this with no boat is flight.");
            // The floor and the band below define a height range above the water surface, from
            // 0.35 m to 2.5 m. Per the descriptions, below the floor counts as swimming, and above
            // the band the MaxJumpHeight rule applies instead.
            WaterWalkFloor = Config.Bind("Movement", "WaterWalkFloor", 0.35f, "Must be at least this far ABOVE the surface. Below it they are swimming, which is not a cheat - checking absolute distance flagged every swimmer.");
            WaterWalkBand = Config.Bind("Movement", "WaterWalkBand", 2.5f, "Upper edge of the band. Above this the altitude rule handles it.");
            WaterWalkWobble = Config.Bind("Movement", "WaterWalkWobble", 0.6f, "How much a player's height above the water may vary and still count as STANDING on it, in metres. Walking on water holds one height; jumping does not. Raise it if somebody hovering is getting away with it, lower it if jumping near the shore is being flagged.");
            WaterWalkSeconds = Config.Bind("Movement", "WaterWalkSeconds", 5f, "Seconds held at the surface before it counts. A wave or a jump over water is brief; standing there is not.");
            PutFlyersDown = Config.Bind("Movement", "PutFlyersDown", true, "Teleport a confirmed flyer back to the last ground they stood on. Dropping their packets does nothing - their own machine simulates movement - so overruling them is the only lever the host has.");
            CorrectionsBeforeProof = Config.Bind("Movement", "CorrectionsBeforeProof", 6, "Times a player is put back on the ground before it stops being a judgement call. Lag does not do this repeatedly.");
            CheckNoclip = Config.Bind("Movement", "CheckNoclip", true, "Flag moving through solid geometry between position samples.");
            NoclipMinStep = Config.Bind("Movement", "NoclipMinStep", 1.2f, "Ignore steps shorter than this - short moves clip stairs and doorframes.");
            NoclipPadding = Config.Bind("Movement", "NoclipPadding", 0.4f, "Metres trimmed from each end of the probe.");
            NoclipProbeHeight = Config.Bind("Movement", "NoclipProbeHeight", 1f, "Probe at waist height, so floors and small steps are not read as walls.");
            // The description explains the purpose: crossing a crest or a ramp dips the straight
            // line slightly into the surface, and this minimum thickness keeps that from counting
            // as passing through a wall.
            NoclipMinThickness = Config.Bind("Movement", "NoclipMinThickness", 0.6f, "How thick the geometry between two samples must be to count as phasing through it, in metres. Walking over a crest, a ramp or a kerb dips the straight line a few centimetres under the surface, which is solid on any raycast and completely innocent. A wall is thicker than this; a hill you walked over is not.");
            NoclipCrossingsForFinding = Config.Bind("Movement", "NoclipCrossingsForFinding", 3, "Crossings before it counts. One is a ramp or a doorway.");
            FlightActionCooldown = Config.Bind("Movement", "SecondsBetweenCorrections", 1.2f, "Minimum gap between putting the same player down, so a fall is not fought mid-air.");
            MovementFindingCooldown = Config.Bind("Movement", "FindingCooldown", 15f, "Minimum seconds between movement findings for the same player.");
            FallbackSpeedCeiling = Config.Bind("Movement", "FallbackCeiling", 12f, "Used when a player's own sprint speed cannot be read.");
            // Off by default. When it is on, ClientGuard.Teleport_Pre, attached in ApplyPatches,
            // uses it to decide on teleports aimed at this player. IslandGraceSeconds allows all
            // teleports for a while after an island change.
            Anchor = Config.Bind("JoinSide", "Anchor", false, "Refuse teleports aimed at you. OFF by default: a wrong refusal leaves you stuck, so try it in Dry Run first.");
            AnchorMinDistance = Config.Bind("JoinSide", "AnchorMinDistance", 15f, "Only teleports moving you further than this are considered.");
            IslandGraceSeconds = Config.Bind("JoinSide", "IslandGraceSeconds", 8f, "Teleports are always allowed for this long after an island change - island travel moves everyone legitimately.");
            WatchAsClient = Config.Bind("JoinSide", "FishFinder", true, "Watch other players for speed and flight while you are a guest. Local only, proves nothing, but gives you a name.");
            ChumItem = Config.Bind("Containment", "ChumItem", "Tuna", "Item used as the honeypot.");
            ChumHeight = Config.Bind("Containment", "ChumHeight", 80f, "How far above you the chum is placed. Must be unreachable without flight.");
            // Per the description, this is applied with a null damage source so that it lands
            // whether friendly fire is on or off. The same applies to SmiteDamage below.
            BlowbackDamage = Config.Bind("Containment", "BlowbackDamage", 99999, "Damage they take from their own attack. Applied with a null attacker, so it lands whether friendly fire is on or off.");
            BlowbackLaunch = Config.Bind("Containment", "BlowbackLaunch", 40f, "Upward force on the killing blow. Sends them into the air instead of just dropping them.");
            ButterfingersInterval = Config.Bind("Containment", "ButterfingersInterval", 2f, "Seconds between forcing them to drop whatever they picked up.");
            MuteAnnounce = Config.Bind("Containment", "MuteAnnounce", true, "Post a line in chat when a muted player tries to talk, so the lobby knows something happened rather than just hearing nothing.");
            MuteSpeaksAsPlayer = Config.Bind("Containment", "MuteSpeaksAsPlayer", true, "Send the replacement line AS the muted player rather than as the warden. Host only, in your own lobby, against somebody you have already muted.");
            MuteNoticeInterval = Config.Bind("Containment", "MuteNoticeInterval", 12f, "Seconds between those lines. Voice frames arrive many times a second.");
            FixJoining = Config.Bind("Fixes", "FixBlackScreenOnJoin", true, "Player.InitializePlayer throws when a joiner's Client object has not spawned yet, and that exception aborts FishNet's whole spawn batch - which is the real cause of the black screen. Parks the player and re-runs it once the Client arrives.");
            NativeConsole = Config.Bind("Interface", "NativeConsole", false, "Build the F4 console from the game's own menu prefabs instead of drawing it. Still being worked on - turn it on to try it, turn it off to get the plain one back.");
            // Together with SuspicionCosts, this chooses Log, Block or Remove for each finding
            // strength. Per its description, a finding weaker than suspicious is never acted on,
            // whatever these say.
            ProvenCosts = Config.Bind("Enforcement", "ProvenCosts", Action.Block, "What a PROVEN finding costs - one the vanilla client could not have produced. Log, Block or Remove.");
            SuspicionCosts = Config.Bind("Enforcement", "SuspicionCosts", Action.Log, "What a SUSPICIOUS finding costs - one a laggy or unlucky player could trip. Log, Block or Remove. A hunch is never acted on whatever this says.");
            Backdrop = Config.Bind("Interface", "Backdrop", "", "OPTIONAL. Name one of the game's frosted materials to build the sheet on - 'Thinking', 'Underwater'. Empty (the default) uses the console's own tint, which looks the same in every scene. Borrowing does not: the material has to exist where you open the console, and it will not at the main menu.");
            PruneBrokenPlayers = Config.Bind("Fixes", "FixSinkingBoat", true, "Dead entries with destroyed transforms sit in PlayerManager's lists and throw inside Boat.FixedUpdate before buoyancy is applied - so the boat sinks, then launches. Prunes them each frame.");
            FreezeInterval = Config.Bind("Containment", "FreezeInterval", 0.25f, "Seconds between pinning a frozen player back to the spot. Movement is client-simulated, so holding somebody still means overruling them repeatedly.");
            AutoTrollMode = Config.Bind("Troll", "AutoArm", "Off", "Off, AnyProven, AfterStrikes or ChosenRules. Decides when troll mode turns itself on. It never fires on a guess in any mode.");
            AutoTrollStrikes = Config.Bind("Troll", "AutoArmStrikes", 20, "Strikes before AfterStrikes mode arms it.");
            AutoTrollRules = Config.Bind("Troll", "AutoArmRules", "auto-fire,no-reload,shot-through-wall,perfect-accuracy", "Comma-separated rules that arm it in ChosenRules mode. The defaults are the cheats that cannot be blocked, which is exactly what troll mode is for.");
            TrollJostleInterval = Config.Bind("Troll", "JostleInterval", 1.5f, "Seconds between shoving a trolled player. Frequent enough to spoil a locked aim.");
            TrollJostleRadius = Config.Bind("Troll", "JostleRadius", 2.5f, "How far each shove moves them. Small on purpose - annoying, never stranding.");
            TrollIdleInterval = Config.Bind("Troll", "IdleInterval", 30f, "Seconds between unprompted remarks when they have gone quiet.");
            TrollReactInterval = Config.Bind("Troll", "ReactInterval", 6f, "Minimum gap between reacting to what they just tried, so a spamming cheat does not flood chat.");
            TrollTier2 = Config.Bind("Troll", "Tier2Incidents", 8, "Incidents before the commentary gets less charitable.");
            TrollTier3 = Config.Bind("Troll", "Tier3Incidents", 20, "Incidents before it stops pretending to be polite.");
            GroundedProbe = Config.Bind("Movement", "GroundedProbe", 2.5f, "How far below a player counts as standing on something. Decided by raycast on the host, not from a client flag.");
            // The default in code is true, although the description says taunts are off by
            // default. ReportConfigDrift compares only against the code default.
            TrollTaunts = Config.Bind("Troll", "Taunts", true, "Narrate their misfortune in lobby chat. Off by default - troll mode is driven from the dashboard, and chat spam gives the game away.");
            GroundProbeDistance = Config.Bind("Movement", "GroundProbeDistance", 300f, "How far down to look for ground when putting a flyer down who was never seen standing.");
            CoolerInterval = Config.Bind("Containment", "CoolerInterval", 3f, "Seconds between knockdowns for someone in the cooler.");
            LockerDistance = Config.Bind("Containment", "LockerDistance", 900f, "How far out to sea Davy Jones' locker is.");
            CaptureEvidence = Config.Bind("Evidence", "CaptureScreenshots", true, "Screenshot each Certain-tier finding, for reporting to the developers.");
            EvidenceCooldown = Config.Bind("Evidence", "CooldownSeconds", 3f, "");
            EvidenceSessionCap = Config.Bind("Evidence", "SessionCap", 40, "");
            // Per the description, when this is off, reaching KickThreshold opens a case instead
            // of removing the player. CaseExpiryMinutes then closes unreviewed cases, and 0 keeps
            // them forever.
            AutoKick = Config.Bind("Safety", "AutoKick", false, "OFF: reaching the threshold opens a case for you to accept or dismiss. ON: it removes them immediately. Off is the right default for a public lobby.");
            CaseExpiryMinutes = Config.Bind("Safety", "CaseExpiryMinutes", 20f, "Unreviewed cases close on their own after this long. 0 keeps them forever.");
            NoisyRuleThreshold = Config.Bind("Safety", "NoisyRuleThreshold", 3, "Dismiss the same rule this many times and Fishwarden will tell you it is probably wrong.");
            // Per the description, this is measured from the start of hosting, and nothing is
            // blocked or kicked during that time at any level. 0 turns it off.
            WarmupMinutes = Config.Bind("Safety", "WarmupMinutes", 5f, "No blocking or kicking for this long after you start hosting, whatever the mode. A clean-session test that runs itself. 0 disables.");
            AnswerCooldown = Config.Bind("Enforcement", "AnswerCooldown", 20f, "Seconds between troll responses aimed at the same player. Without it, somebody spamming one rule is frozen, skunked, exploded and shamed inside two seconds, which reads as a malfunction rather than a joke.");
            BlockOff = Config.Bind("Enforcement", "NotRefused", "", "Rules whose findings are recorded but NOT refused. Everything is refused by default - this is the list of ones you have decided to let through.");
            TrollOn = Config.Bind("Enforcement", "AlsoAnswered", "", "Rules that get a troll response even though their family does not by default. Measured rules - flight, phasing, speed, magazine counting - are off by default because every false positive so far came from that group.");
            TrollOff = Config.Bind("Enforcement", "NeverAnswered", "", "Rules that get no troll response even though their family normally would.");
            // Per the description, this rate is only a backstop, because paying the same item
            // twice is the stronger sign. 0 turns it off.
            WorthsPerMinute = Config.Bind("Guard", "WorthsPerMinute", 15, "How many times one player may set a sell value in a minute before it is treated as proven. Was 6, which is a rate a very good angler might touch on a hot spot - and the strong tell here was never the rate, it is the same item being paid twice. This is the backstop, so it sits well clear of anything honest. 0 disables it.");
            LobbySize = Config.Bind("Lobby", "MaxPlayers", 0, "How many people the lobby holds. 0 leaves the game's own number alone. Raises both gates that decide it - FishNet's client cap and the Steam lobby's member limit - since whichever is lower is the real answer. The game was balanced around its own number, so nothing here can promise there are enough spawn points or boat seats; it only promises they can connect.");
            // Counted across all RPCs from one client. Per the description, once 300 arrive within
            // one second, the rest of that second is dropped, and 0 turns the limit off.
            RpcsPerSecond = Config.Bind("Safety", "RpcsPerSecond", 300, "How many rpcs one client may send in a second before the rest of that second is dropped. This is the flood case: nothing malformed, just more than the lobby can process. Counted across ALL calls, since a flood spread over forty of them is still a flood. 0 disables it.");
            // With the defaults, a rule that fires 25 times within 3 minutes is switched off as
            // broken. 0 turns this off.
            RuleStormCount = Config.Bind("Safety", "RuleStormCount", 25, "How many times one rule may fire inside RuleStormMinutes before it is switched off as broken. A cheat is blocked the first time, so a rule that keeps firing is describing itself rather than the lobby. 0 disables this.");
            RuleStormMinutes = Config.Bind("Safety", "RuleStormMinutes", 3f, "The window RuleStormCount is counted over, in minutes.");
            // Per the description, flags on three different players with nothing proven within
            // BreakerMinutes make the guard stand down to Dry Run.
            BreakerPlayers = Config.Bind("Safety", "BreakerPlayers", 3, "If this many DIFFERENT players are flagged with nothing proven, stand down to Dry Run - a bad rule is likelier than an outbreak. 0 disables.");
            BreakerMinutes = Config.Bind("Safety", "BreakerMinutes", 5f, "Window for the above.");
            RequireProofToRemove = Config.Bind("Safety", "RequireProofToRemove", true, "Never remove anyone on heuristics alone - at least one Certain finding is required. Strongly recommended.");
            AppealTo = Config.Bind("Safety", "AppealTo", "", "Added to the kick message so a wrongly-removed player knows where to complain. e.g. a Discord invite.");
            // Panic and CycleMode both use F2. Update checks Panic first and returns when it
            // fires, so CycleMode is never also handled on that same frame.
            _panic = Config.Bind("Keys", "Panic", new KeyboardShortcut(KeyCode.F2, KeyCode.LeftShift), "Drop straight to Dry Run. For when it starts misfiring and you want it to stop NOW.");
            _toggleOverlay = Config.Bind("Keys", "ToggleOverlay", new KeyboardShortcut(KeyCode.F1), "Show or hide the status panel on the left.");
            _toggleHelp = Config.Bind("Keys", "ToggleHelp", new KeyboardShortcut(KeyCode.F3), "Show or hide the command list on the right.");
            SmiteFov = Config.Bind("Smite", "FovDegrees", 25f, "How far from the centre of your screen a player can be and still be the one you hit.");
            SmiteRange = Config.Bind("Smite", "Range", 200f, "Maximum distance you can smite from.");
            SmiteDamage = Config.Bind("Smite", "Damage", 99999, "Applied with a null attacker, so it works whether friendly fire is on or off.");
            SmiteLaunch = Config.Bind("Smite", "Launch", 30f, "Upward force on the blow.");
            SmiteCooldown = Config.Bind("Smite", "Cooldown", 0.4f, "Minimum gap between smites, so a held key does not fire every frame.");
            FlySpeed = Config.Bind("HostTools", "FlySpeed", 20f, "Fly speed for the host. Testing tool - the host is exempt from inspection, so this never flags you.");
            FlyBoost = Config.Bind("HostTools", "FlyBoost", 4f, "Multiplier while holding Shift.");
            _fly = Config.Bind("Keys", "Fly", new KeyboardShortcut(KeyCode.G), "Host fly mode, for getting a look at what people are doing.");
            _islandNext = Config.Bind("Keys", "NextIsland", new KeyboardShortcut(KeyCode.Period), "Move the whole lobby to the next island.");
            _islandPrev = Config.Bind("Keys", "PrevIsland", new KeyboardShortcut(KeyCode.Comma), "Move the whole lobby to the previous island.");
            _smite = Config.Bind("Keys", "Smite", new KeyboardShortcut(KeyCode.PageUp), "Kill whoever is in your crosshair.");
            _dashboard = Config.Bind("Keys", "Dashboard", new KeyboardShortcut(KeyCode.F4), "Open the point-and-click console. Unlocks the mouse while it is open.");
            // Bound last and without a description. Update checks it after every other hotkey, and
            // only when Panic did not fire.
            _cycleMode = Config.Bind("Keys", "CycleMode", new KeyboardShortcut(KeyCode.F2), "");
        }

        /// <summary>
        /// Lists every setting whose current value differs from its code default, because the value
        /// saved in the file overrides a default that has since changed in code. For example,
        /// PurchasesPerMinute saved as 40 against a code default of 20 is logged as
        /// "CatchLimit/PurchasesPerMinute = 40 (code says 20)".
        /// </summary>
        void ReportConfigDrift() {
            try {
                var drift = new List<string>();
                // Enumerating Config walks the plugin's bound entries, keyed by section and key.
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in Config) {
                    ConfigEntryBase entry = pair.Value;
                    if (entry == null) continue;
                    object current, fallback;
                    try {
                        // An entry whose current value or default cannot be read is skipped
                        // instead of stopping the whole comparison.
                        current = entry.BoxedValue;
                        fallback = entry.DefaultValue;
                    } catch {
                        continue;
                    }
                    // Equals on the boxed values compares primitives and strings by value. The
                    // Keys section is left out, so remapped hotkeys never appear in the drift
                    // list.
                    if (current != null && fallback != null && !Equals(current, fallback) && pair.Key.Section != "Keys")
                        drift.Add($"{pair.Key.Section}/{pair.Key.Key} = {current} (code says {fallback})");
                }
                // When nothing differs, one info line is written and no warning at all.
                if (drift.Count == 0) {
                    Log.LogInfo("[Config] every setting matches the code default.");
                    return;
                }
                Log.LogWarning($"[Config] {drift.Count} setting(s) differ from the code default. The saved file wins, so a threshold changed in an update stays at your old value until you change it here:");
                foreach (string line in drift)
                    Log.LogWarning("[Config]    " + line);
            } catch (Exception ex) {
                // Any failure here is only logged as a warning, so Awake carries on to
                // ApplyPatches.
                Log.LogWarning("[Config] could not compare settings: " + ex.Message);
            }
        }

        // =================== patching ===================

        void ApplyPatches() {
            // Every patch in this method shares one Harmony instance whose id is PluginGuid. That
            // id is what VerifyAttached looks for among each prefix's owners.
            var harmony = new Harmony(PluginGuid);
            // Looked up by name in the assembly that holds Player, then handed to the SpawnPlayer
            // lookup, Sanity and Trace.
            Type serverType = typeof(Player).Assembly.GetType("Server");
            // One Reader_Pre and Reader_Post pair is built once and reused for every guarded RPC
            // reader.
            var readerPre = new HarmonyMethod(AccessTools.Method(typeof(Guard), "Reader_Pre"));
            var readerPost = new HarmonyMethod(AccessTools.Method(typeof(Guard), "Reader_Post"));

            int applied = 0;
            // Targets whose reader or handler did not resolve are skipped without a log line.
            // VerifyAttached still reports a missing prefix if the handler exists.
            foreach (Rpc rpc in Targets.All) {
                if (rpc.Reader == null || rpc.Logic == null) continue;
                try {
                    // Harmony runs a finalizer even when the original method throws, so
                    // Reader_Post runs after every call to the reader, including ones that failed.
                    harmony.Patch(rpc.Reader, prefix: readerPre, finalizer: readerPost);
                    // rpc.Prefix names the Guard method for this RPC. If that patch throws, the
                    // error is logged, this target is not counted, and later targets still go
                    // ahead.
                    harmony.Patch(rpc.Logic, prefix: new HarmonyMethod(AccessTools.Method(typeof(Guard), rpc.Prefix)));
                    // Only BuyItem also gets a postfix, added to its handler after its prefix.
                    if (rpc.Name == "BuyItem")
                        harmony.Patch(rpc.Logic, postfix: new HarmonyMethod(AccessTools.Method(typeof(Guard), "BuyItem_Post")));
                    // Counts targets for which every patch in this try went through without an
                    // exception.
                    applied++;
                } catch (Exception ex) {
                    Log.LogError("[Fishwarden] could not guard " + rpc.Name + ": " + ex.Message);
                }
            }
            Log.LogInfo($"[Fishwarden] {applied} RPC guards attached.");

            try {
                // Teleport_Pre is attached to Player's teleport handler whether or not this player
                // is hosting. If the handler is not found, the step is skipped without a message.
                MethodInfo teleport = Targets.Resolve(typeof(Player), "RpcLogic", "RPCTeleport");
                if (teleport != null)
                    harmony.Patch(teleport, prefix: new HarmonyMethod(AccessTools.Method(typeof(ClientGuard), "Teleport_Pre")));
            } catch (Exception ex) {
                Log.LogError("[Fishwarden] Anchor unavailable: " + ex.Message);
            }

            try {
                // If the spawn handler cannot be resolved, this is logged as an error, because the
                // block on out-of-range skin packets depends on this prefix.
                MethodInfo spawnPlayer = Targets.Resolve(serverType, "RpcLogic", "SpawnPlayer");
                if (spawnPlayer != null)
                    harmony.Patch(spawnPlayer, prefix: new HarmonyMethod(AccessTools.Method(typeof(Crash), "SpawnPlayer_Pre")));
                else
                    Log.LogError("[Fishwarden] SpawnPlayer not found - the lobby-crash block is NOT active.");
            } catch (Exception ex) {
                Log.LogError("[Fishwarden] lobby-crash block unavailable: " + ex.Message);
            }

            try {
                // Scans every type in the game assembly and takes the first one with a method
                // whose name starts with that prefix. If GetTypes throws, the catch below logs it
                // and voice muting is unavailable.
                Type relayType = typeof(Player).Assembly.GetTypes().FirstOrDefault(t =>
                    t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                     .Any(m => m.Name.StartsWith("RpcReader___ServerRelayFrame___")));
                if (relayType != null) {
                    MethodInfo reader = Targets.Resolve(relayType, "RpcReader", "ServerRelayFrame");
                    MethodInfo logic = Targets.Resolve(relayType, "RpcLogic", "ServerRelayFrame");
                    // The relay reader gets the same prefix and finalizer as the other guarded
                    // readers, while its handler goes to VoiceGuard.Relay_Pre.
                    if (reader != null)
                        harmony.Patch(reader,
                            prefix: new HarmonyMethod(AccessTools.Method(typeof(Guard), "Reader_Pre")),
                            finalizer: new HarmonyMethod(AccessTools.Method(typeof(Guard), "Reader_Post")));
                    if (logic != null)
                        harmony.Patch(logic, prefix: new HarmonyMethod(AccessTools.Method(typeof(VoiceGuard), "Relay_Pre")));
                    Log.LogInfo("[Gambit] voice relay found on " + relayType.Name + " - muting is lobby-wide.");
                } else {
                    Log.LogWarning("[Gambit] voice relay not found - muting will be text-only.");
                }
            } catch (Exception ex) {
                Log.LogError("[Gambit] voice mute unavailable: " + ex.Message);
            }

            // Each install from here on has its own try, so one subsystem failing to patch does
            // not stop the others from installing.
            try {
                WheelGuard.Install(harmony);
            } catch (Exception ex) {
                Log.LogError("[Fishwarden] wheel guard unavailable: " + ex.Message);
            }

            try {
                Sanity.Install(harmony, serverType);
            } catch (Exception ex) {
                Log.LogError("[Fishwarden] sanity filter unavailable: " + ex.Message);
            }

            try {
                Trace.Install(harmony, serverType);
            } catch (Exception ex) {
                Log.LogError("[Fishwarden] trace unavailable: " + ex.Message);
            }

            try {
                MethodInfo blockInputs = AccessTools.PropertyGetter(typeof(Player), "BlockInputs");
                if (blockInputs != null)
                    harmony.Patch(blockInputs, postfix: new HarmonyMethod(AccessTools.Method(typeof(Dashboard), "BlockInputs_Post")));
            } catch (Exception ex) {
                Log.LogError("[Fishwarden] input lock unavailable: " + ex.Message);
            }

            try {
                // PatchAll applies every class marked with a HarmonyPatch attribute in the
                // assembly that contains JoinFixPatches.
                harmony.PatchAll(typeof(JoinFixPatches).Assembly);
            } catch (Exception ex) {
                Log.LogError("[Gambit] bug fixes unavailable: " + ex.Message);
            }

            try {
                HostTools.Install(harmony);
            } catch (Exception ex) {
                Log.LogError("[Fishwarden] host tools unavailable: " + ex.Message);
            }

            try {
                Cheats.Install(harmony);
            } catch (Exception ex) {
                Log.LogError("[Gambit] private tools unavailable: " + ex.Message);
            }

            try {
                Kit.Install(harmony);
            } catch (Exception ex) {
                Log.LogWarning("[Kit] install: " + ex.Message);
            }

            try {
                Commands.Install(harmony);
            } catch (Exception ex) {
                Log.LogError("[Fishwarden] chat commands unavailable: " + ex.Message);
            }

            // Runs last, after every install, so its counts reflect all the patches above.
            VerifyAttached();
        }

        /// <summary>
        /// Forwards each physics step to Cheats.Fixed. It runs whether or not this player is
        /// hosting.
        /// </summary>
        void FixedUpdate() {
            Cheats.Fixed();
        }

        /// <summary>
        /// On the first frame of a hosting session it resets per-session state. It then ticks the
        /// subsystems that run in every role, followed by the host-only ones, and finally reads the
        /// hotkeys unless chat or pause is holding the input.
        /// </summary>
        void Update() {
            // The session start runs once, on the first frame IsHosting turns true. Lobby.Widen
            // has its own try, so a resize failure does not skip the resets that follow.
            if (!_sessionOpen && IsHosting) {
                _sessionOpen = true;
                try {
                    Lobby.Widen();
                } catch (Exception ex) {
                    Log.LogWarning("[Lobby] could not resize: " + ex.Message);
                }
                // The logbook session opens before the resets and the closing log line, so the
                // path logged at the end belongs to this session.
                Logbook.BeginSession();
                Rollback.BeginSession();
                Safety.BeginSession();
                Cases.Reset();
                Movement.Reset();
                Flight.Reset();
                Firing.Reset();
                Aim.Reset();
                Guard.ResetLimits();
                Trace.Reset();
                Catalogue.Invalidate();
                AutoTroll.Reset();
                Throttle.Reset();
                Summary.Reset();
                Log.LogInfo("[Fishwarden] hosting - log open at " + Logbook.FilePath);
            }
            // When hosting ends, the flag is cleared, so the next hosting session runs the resets
            // again.
            if (_sessionOpen && !IsHosting)
                _sessionOpen = false;

            // These ticks run every frame, whether hosting or joined as a guest.
            Dashboard.Tick();
            Cheats.Tick();
            Kit.Tick();
            PlayerListGuard.Sweep();
            ClientGuard.Tick();
            ClientWatch.Tick();

            // Detection, containment and case ticks run only while hosting.
            if (IsHosting) {
                Cases.Tick();
                Catalogue.Watch();
                Movement.Tick();
                Flight.Tick();
                Extras.TickChum();
                Extras.TickSkunk();
                Extras.TickCooler();
                Extras.TickButterfingers();
                Actions.TickFreeze();
                Troll.Tick();
                // Uses realtimeSinceStartup, so time scaling does not change the interval. The ban
                // sweep and lockdown enforcement run at most once every two seconds.
                if (Time.realtimeSinceStartup >= _nextSweep) {
                    _nextSweep = Time.realtimeSinceStartup + 2f;
                    Bans.Sweep();
                    Actions.EnforceLockdown();
                }
            }

            // While the player is typing in chat or paused, no hotkey is read. If reading either
            // flag throws, the exception is swallowed and the hotkeys are still handled.
            try {
                if (ChatManager.IsTyping || PauseManager.IsPaused) return;
            } catch {
            }

            // Panic is checked before every other key and returns at once, so no other hotkey is
            // handled on the frame it fires.
            if (_panic.Value.IsDown()) {
                SetLevel(Level.Watch);
                Log.LogWarning("[Fishwarden] PANIC - dropped to Dry Run. Nothing will be blocked or kicked.");
                Guard.Announce("[Fishwarden] stood down to watching only.");
                return;
            }
            // The fly and island results are strings that go to chat through Chat.Info.
            if (_fly.Value.IsDown()) {
                Chat.Info(HostTools.ToggleFly());
            }
            if (_islandNext.Value.IsDown()) {
                Chat.Info(HostTools.Next(false));
            }
            if (_islandPrev.Value.IsDown()) {
                Chat.Info(HostTools.Next(true));
            }
            // Strike returns null when there is nothing to report, and only a non-null result is
            // posted.
            if (_smite.Value.IsDown()) {
                string result = Smite.Strike();
                if (result != null) Chat.Hit(result);
            }
            if (_dashboard.Value.IsDown()) {
                Dashboard.Toggle();
            }
            if (_toggleOverlay.Value.IsDown()) {
                Overlay.ShowStatus = !Overlay.ShowStatus;
            }
            if (_toggleHelp.Value.IsDown()) {
                Overlay.ShowHelp = !Overlay.ShowHelp;
            }
            if (_cycleMode.Value.IsDown()) {
                CycleLevel();
            }
        }

        /// <summary>
        /// Moves to the next Level value and wraps from Lockdown back to Watch. This relies on the
        /// enum values being consecutive, with Watch first and Lockdown last.
        /// </summary>
        public static void CycleLevel() {
            SetLevel(CurrentLevel == Level.Lockdown ? Level.Watch : CurrentLevel + 1);
        }

        /// <summary>
        /// Raising the level above Watch while Safety is tripped rearms it first. Policy.Adopt then
        /// replaces the policy with the preset for the new level, which also replaces a custom
        /// policy that Awake would have kept.
        /// </summary>
        public static void SetLevel(Level l) {
            if (l > Level.Watch && Safety.Tripped)
                Safety.Rearm();
            CurrentLevel = l;
            Policy.Adopt(l);
            Log.LogInfo("[Fishwarden] " + Policy.Explain(l));
            // The level and policy are still changed while disarmed, but only a warning notes that
            // nothing is being inspected.
            if (!TackleCheck.Passed)
                Log.LogWarning("[Fishwarden] level set, but the guard is DISARMED - nothing is inspected.");
        }

        /// <summary>
        /// Checks only the handler of each target for a prefix owned by PluginGuid; the reader
        /// patches are not checked. Targets with no handler are skipped and counted in neither
        /// total. For example, with 40 targets, 38 attached and 2 failed, one of them critical, the
        /// guard is disarmed and "Only 38 of 40" is logged.
        /// </summary>
        static void VerifyAttached() {
            int attached = 0;
            int failed = 0;
            int criticalFailed = 0;
            foreach (Rpc rpc in Targets.All) {
                if (rpc.Logic == null) continue;
                Patches info = Harmony.GetPatchInfo(rpc.Logic);
                // Harmony records each patch's owner as the id of the Harmony instance that
                // applied it. This matches the instance created in ApplyPatches.
                if (info != null && info.Prefixes != null && info.Prefixes.Any(p => p.owner == PluginGuid)) {
                    attached++;
                } else {
                    failed++;
                    if (rpc.Critical) criticalFailed++;
                    Log.LogError("[Fishwarden] " + rpc.Name + " did NOT attach - it is not being guarded.");
                }
            }
            Armed = attached;
            NotArmed = failed;

            // Any failed critical target disarms the whole guard through TackleCheck.ForceDisarm,
            // however many other targets attached.
            if (criticalFailed > 0) {
                TackleCheck.ForceDisarm(criticalFailed + " critical guard(s) failed to attach");
                Log.LogError("=============== FISHWARDEN DISARMED ===============");
                Log.LogError("Only " + attached + " of " + Targets.All.Count + " guards actually attached,");
                Log.LogError("and critical ones are among the failures. Refusing to");
                Log.LogError("pretend this lobby is protected. See HarmonyX errors above.");
                Log.LogError("===================================================");
                return;
            }
            // Failures among non-critical targets only produce a warning, and the guard stays
            // armed with reduced cover.
            if (failed > 0) {
                Log.LogWarning("[Fishwarden] " + attached + " guards attached, " + failed + " failed - reduced cover.");
                return;
            }
            Log.LogInfo("[Fishwarden] all " + attached + " guards verified attached.");
        }

        /// <summary>
        /// Called by Unity for each GUI event, which can be several times per frame. The overlay is
        /// drawn first, so the dashboard is drawn on top of it.
        /// </summary>
        void OnGUI() {
            Overlay.Draw();
            Dashboard.Draw();
        }
    }
}
