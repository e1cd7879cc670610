using BepInEx.Configuration;

namespace Lightless
{
    // Brings an existing config file's values in line with the current defaults. BepInEx only writes a
    // setting's default the first time it sees it, so without this an update that moves a default leaves
    // old files sitting on the old value. Runs once per config file (tracked by the version stamp) and then
    // leaves the values alone — anyone who changed one afterwards keeps it.
    internal static class ConfigMigration
    {
        private const int Current = 2;

        public static void Run(ConfigFile config, Settings settings)
        {
            var version = config.Bind("General", "ConfigVersion", 0,
                "Internal: which defaults update has been applied to this file. Leave it alone.");

            // A file stamped by a newer build is left alone as well.
            if (version.Value >= Current) return;

            // Steps are cumulative. A file at 0 gets both blocks, and one at 1 gets only the
            // second. A new step needs its own block and a higher Current.
            if (version.Value < 1)
            {
                settings.BatteriesRarity.Value = Rarity.Disabled;
                settings.LampOilRarity.Value = Rarity.Disabled;
                settings.CampfireRecharge.Value = false;
            }

            if (version.Value < 2)
            {
                settings.StandRight.Value = -3.11f;
                settings.StandForward.Value = 2.5f;
            }

            // Stamped only after the values are set, then saved so the next launch stops at the
            // check above.
            version.Value = Current;
            config.Save();
        }
    }
}
