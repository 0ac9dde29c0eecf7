using System.Linq;

namespace Fishwarden
{
    /// <summary>
    /// Ready-made configurations, and the only way most hosts should touch these
    /// settings. A preset sets the things that depend on one another as a <i>set</i>
    /// - which is precisely what stops somebody turning protection on but forgetting
    /// the removals are disabled, which is how v0.8.2 was configured into uselessness.
    ///
    /// Applying one announces it, because people who connect to a private server
    /// deserve to know what it will do to them.
    /// </summary>
    internal static class Presets
    {
        public sealed class Preset
        {
            public string Name;
            public string What;            // one line for the member being dragged in
            public Level  Level;
            public bool   AutoRemove;
            public float  Warmup;
            public int    Breaker;
        }

        public static readonly Preset[] All = new Preset[]
        {
            new Preset
            {
                Name = "Public lobby", What = "cheats do not work, nobody gets kicked by mistake",
                Level = Level.Block, AutoRemove = false, Warmup = 5f, Breaker = 3,
            },
            new Preset
            {
                Name = "Friends only", What = "just watching - nothing is enforced",
                Level = Level.Watch, AutoRemove = false, Warmup = 0f, Breaker = 0,
            },
            new Preset
            {
                Name = "Red team test", What = "everything on, removes immediately, no grace period",
                Level = Level.Strict, AutoRemove = true, Warmup = 0f, Breaker = 0,
            },
        };

        public static string Apply(Preset p)
        {
            // All four settings are written together, so a preset never changes the level while
            // leaving the removal switch or warm-up from a previous one.
            Plugin.SetLevel(p.Level);
            Plugin.AutoKick.Value       = p.AutoRemove;
            Plugin.WarmupMinutes.Value  = p.Warmup;
            Plugin.BreakerPlayers.Value = p.Breaker;
            // Example, "Public lobby": "Public lobby: BLOCKING - proven cheats do not work, nobody
            // is removed, removals wait for you, 5 min warm-up".
            return p.Name + ": " + Policy.Explain(p.Level)
                 + (p.AutoRemove ? ", removing without asking" : ", removals wait for you")
                 + (p.Warmup > 0 ? string.Format(", {0:0} min warm-up", p.Warmup) : ", no warm-up");
        }

        /// <summary>
        /// A prefix match wins over a substring match ("red" finds "Red team test", "only" finds
        /// "Friends only"). Null acts as "", which every name starts with, so it returns the first
        /// preset. No match returns null.
        /// </summary>
        public static Preset Find(string name)
            => All.FirstOrDefault(p => p.Name.StartsWith(name ?? "", System.StringComparison.OrdinalIgnoreCase))
               ?? All.FirstOrDefault(p => p.Name.ToLower().Contains((name ?? "").ToLower()));
    }
}
