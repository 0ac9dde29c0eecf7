namespace Fishwarden
{
    /// <summary>
    /// The voice relay's gate: a muted player's voice frames reach nobody.
    /// </summary>
    internal static class VoiceGuard
    {
        /// <summary>Harmony prefix on the relay logic. False drops the frame.</summary>
        public static bool Relay_Pre() => Actions.VoiceFrame(Sender.Current);
    }
}
