namespace Fishwarden
{
    /// <summary>
    /// How hard the guard acts. Watch is 0 and the rest follow without gaps, with Lockdown last:
    /// Plugin.CycleLevel steps through them by plain enum arithmetic.
    /// </summary>
    public enum Level
    {
        Watch,
        Block,
        Strict,
        Lockdown,
    }

    /// <summary>What a finding costs: written down, refused, or refused and the sender removed.</summary>
    public enum Action
    {
        Log,
        Block,
        Remove,
    }

    /// <summary>How sure a finding is, rising: Summary compares tiers with &gt;.</summary>
    public enum Confidence
    {
        Contextual,
        Strong,
        Certain,
    }
}
