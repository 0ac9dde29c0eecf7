using HarmonyLib;

namespace Fishwarden
{
    // Nothing in the plug-in says what the three classes below do beyond these calls, so each
    // holds exactly the members that are called, and they do nothing.

    internal static class WheelGuard
    {
        public static void Install(Harmony harmony) { }
    }

    internal static class Cheats
    {
        public static void Install(Harmony harmony) { }
        public static void Fixed() { }
        public static void Tick() { }
    }

    internal static class Kit
    {
        public static void Install(Harmony harmony) { }
        public static void Tick() { }
    }
}
