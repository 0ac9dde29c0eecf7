namespace Fishwarden
{
    /// <summary>
    /// What a check decided about one call: nothing (Clean), or a rule broken with a sentence
    /// saying how, at one of the three tiers.
    /// </summary>
    internal sealed class Verdict
    {
        public static readonly Verdict Clean = new Verdict(null, null, Confidence.Contextual, false);

        public string Rule { get; }
        public string Detail { get; }
        public Confidence Confidence { get; }
        public bool IsHostile { get; }

        private Verdict(string rule, string detail, Confidence confidence, bool hostile)
        {
            Rule = rule; Detail = detail; Confidence = confidence; IsHostile = hostile;
        }

        public static Verdict Certain(string rule, string detail)    => new Verdict(rule, detail, Confidence.Certain, true);
        public static Verdict Strong(string rule, string detail)     => new Verdict(rule, detail, Confidence.Strong, true);
        public static Verdict Contextual(string rule, string detail) => new Verdict(rule, detail, Confidence.Contextual, true);

        /// <summary>Strikes this finding adds: Certain=10, strong=3, maybe=1 (Guard/KickThreshold).</summary>
        public int StrikeWeight
        {
            get
            {
                if (!IsHostile) return 0;
                switch (Confidence)
                {
                    case Confidence.Certain: return 10;
                    case Confidence.Strong:  return 3;
                    default:                 return 1;
                }
            }
        }

        /// <summary>
        /// The bracketed label of a logbook line, the only place that line names the rule, so it
        /// carries both the tier and the rule, e.g. "CERTAIN teleport-self".
        /// </summary>
        public string Tag
        {
            get
            {
                if (!IsHostile) return "clean";
                string tier = Confidence == Confidence.Certain ? "CERTAIN"
                            : Confidence == Confidence.Strong  ? "STRONG" : "maybe";
                return tier + " " + Rule;
            }
        }
    }
}
