/*
 * Registers the mod's settings with a BepInEx ConfigFile and exposes each resulting entry through
 * a static property that other code reads. Init must run once with the plugin's config file before
 * any property is read; until then every property is null. Each setting goes through the private
 * Bind helper, which packs the description, an optional value range and display attributes into a
 * ConfigDescription, so entries carry their section name as a category and an order number. Every
 * entry bound here is marked admin-only.
 */
using System;
using BepInEx.Configuration;

namespace VikingFactions.Configuration
{
    /// <summary>
    /// Attribute bag attached to each ConfigDescription; Bind fills in only Order, Category and
    /// IsAdminOnly, and the other fields stay null.
    /// </summary>
    public class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public string Category;
        public bool? DefaultValue;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public string Description;
        public int? Order;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public bool? IsAdminOnly;
    }

    /// <summary>
    /// Central configuration registry for VikingFactions settings across 3 Configuration Manager tabs.
    /// </summary>
    public static class ModConfig
    {
        // Tab 1: General
        public static ConfigEntry<bool> ModEnabled { get; private set; }

        // Tab 2: Wayfarers & Mead Hall Trade
        public static ConfigEntry<bool> EnableWayfarers { get; private set; }
        public static ConfigEntry<int> MinHospitalityComfort { get; private set; }
        public static ConfigEntry<int> ComfortPerWayfarerCap { get; private set; }
        public static ConfigEntry<float> WayfarerSpawnIntervalSeconds { get; private set; }
        public static ConfigEntry<float> WayfarerMealIntervalSeconds { get; private set; }

        // Tab 3: Marauders & Retaliation Camps
        public static ConfigEntry<bool> EnableMarauderHeists { get; private set; }
        public static ConfigEntry<bool> InterceptVanillaRaids { get; private set; }
        public static ConfigEntry<int> MaxStacksPerRaider { get; private set; }
        public static ConfigEntry<float> RaiderSiphonSecondsPerStack { get; private set; }
        public static ConfigEntry<float> RaiderCarrySpeedMultiplier { get; private set; }
        public static ConfigEntry<bool> RaidersRespectWards { get; private set; }
        public static ConfigEntry<float> CampSpawnMinDistance { get; private set; }
        public static ConfigEntry<float> CampSpawnMaxDistance { get; private set; }

        /// <summary>
        /// Must be called once with the plugin's ConfigFile before any property is used; when a key
        /// already exists in the file, ConfigFile.Bind returns its stored value rather than the
        /// default written here.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // =========================================================================
            // Tab 1: General
            // =========================================================================
            ModEnabled = Bind(config, "1 - General", "Enabled", true,
                "Master switch to enable or disable all features of VikingFactions.",
                order: 100,
                isAdminOnly: true);

            // =========================================================================
            // Tab 2: Wayfarers & Mead Hall Trade
            // =========================================================================
            EnableWayfarers = Bind(config, "2 - Wayfarers & Mead Hall", "EnableWayfarers", true,
                "Enable friendly Wayfarer travelers to visit qualifying Mead Halls and settlements.",
                order: 90,
                isAdminOnly: true);

            // AcceptableValueRange clamps out-of-range values, so a file value of 25 is read back
            // as 20 and 0 as 1.
            MinHospitalityComfort = Bind(config, "2 - Wayfarers & Mead Hall", "MinHospitalityComfort", 4,
                "Minimum comfort level near a lit hearth with roof cover required to attract Wayfarers.",
                order: 80,
                acceptableValues: new AcceptableValueRange<int>(1, 20),
                isAdminOnly: true);

            ComfortPerWayfarerCap = Bind(config, "2 - Wayfarers & Mead Hall", "ComfortPerWayfarerCap", 3,
                "Comfort points required per simultaneous Wayfarer guest (e.g. Comfort 12 allows up to 4 Wayfarers).",
                order: 70,
                acceptableValues: new AcceptableValueRange<int>(1, 10),
                isAdminOnly: true);

            // Default 300 s is five minutes, inside the allowed 30 to 3600 s.
            WayfarerSpawnIntervalSeconds = Bind(config, "2 - Wayfarers & Mead Hall", "WayfarerSpawnIntervalSeconds", 300f,
                "Minimum interval in seconds between new Wayfarer arrivals at a qualifying Mead Hall.",
                order: 60,
                acceptableValues: new AcceptableValueRange<float>(30f, 3600f),
                isAdminOnly: true);

            // Default 1200 s is 20 minutes; the 120 to 7200 s range allows a meal every 2 minutes
            // at most and every 2 hours at least.
            WayfarerMealIntervalSeconds = Bind(config, "2 - Wayfarers & Mead Hall", "WayfarerMealIntervalSeconds", 1200f,
                "Interval in seconds between Wayfarer meals consumed from nearby communal chests.",
                order: 50,
                acceptableValues: new AcceptableValueRange<float>(120f, 7200f),
                isAdminOnly: true);

            // =========================================================================
            // Tab 3: Marauders & Retaliation Camps
            // =========================================================================
            EnableMarauderHeists = Bind(config, "3 - Marauders & Retaliation Camps", "EnableMarauderHeists", true,
                "Enable Marauder warbands, heist chest siphoning, and procedural retaliation camps.",
                order: 90,
                isAdminOnly: true);

            InterceptVanillaRaids = Bind(config, "3 - Marauders & Retaliation Camps", "InterceptVanillaRaids", true,
                "Convert eligible vanilla base raid events into physicalized VikingFactions camps and marching warbands.",
                order: 80,
                isAdminOnly: true);

            // Integer range 1 to 10 with a default of 3.
            MaxStacksPerRaider = Bind(config, "3 - Marauders & Retaliation Camps", "MaxStacksPerRaider", 3,
                "Maximum number of item stacks a single raider can siphon before retreating to camp.",
                order: 70,
                acceptableValues: new AcceptableValueRange<int>(1, 10),
                isAdminOnly: true);

            RaiderSiphonSecondsPerStack = Bind(config, "3 - Marauders & Retaliation Camps", "RaiderSiphonSecondsPerStack", 4.5f,
                "Seconds a raider must channel at an unlocked chest to siphon one stack of items.",
                order: 60,
                acceptableValues: new AcceptableValueRange<float>(1f, 20f),
                isAdminOnly: true);

            // The 0.3 to 1.0 range means this multiplier can only slow a loaded raider or leave it
            // unchanged, never speed it up; the default 0.85 keeps 85% of normal speed.
            RaiderCarrySpeedMultiplier = Bind(config, "3 - Marauders & Retaliation Camps", "RaiderCarrySpeedMultiplier", 0.85f,
                "Movement speed multiplier applied to raiders carrying stolen loot.",
                order: 50,
                acceptableValues: new AcceptableValueRange<float>(0.3f, 1.0f),
                isAdminOnly: true);

            RaidersRespectWards = Bind(config, "3 - Marauders & Retaliation Camps", "RaidersRespectWards", true,
                "If true, raiders will not siphon chests that lie inside an active player ward area.",
                order: 45,
                isAdminOnly: true);

            // Lower edge of the camp spawn band, default 250 m, clamped to 120 to 400 m.
            CampSpawnMinDistance = Bind(config, "3 - Marauders & Retaliation Camps", "CampSpawnMinDistance", 250f,
                "Minimum distance in meters from the target settlement to spawn a procedural raider camp.",
                order: 40,
                acceptableValues: new AcceptableValueRange<float>(120f, 400f),
                isAdminOnly: true);

            // Upper edge of the band, default 450 m, clamped to 200 to 800 m; with both defaults
            // the band is 200 m wide.
            CampSpawnMaxDistance = Bind(config, "3 - Marauders & Retaliation Camps", "CampSpawnMaxDistance", 450f,
                "Maximum distance in meters from the target settlement to spawn a procedural raider camp.",
                order: 30,
                acceptableValues: new AcceptableValueRange<float>(200f, 800f),
                isAdminOnly: true);
        }

        /// <summary>
        /// Generic over the entry type so bool, int and float settings share one path; the section
        /// string is used both as the file section and as the attributes Category, and order is
        /// passed through unchanged.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue,
            string description, int order = 0, AcceptableValueBase acceptableValues = null, bool isAdminOnly = false)
        {
            // A new attributes object per entry, since each carries its own order and category.
            var attributes = new ConfigurationManagerAttributes
            {
                Order = order,
                Category = section,
                IsAdminOnly = isAdminOnly
            };
            // acceptableValues may be null, which leaves the entry without a range.
            var configDescription = new ConfigDescription(description, acceptableValues, attributes);
            // Writes the default to the file only when the section and key are not already present
            // there.
            return config.Bind(section, key, defaultValue, configDescription);
        }
    }
}
