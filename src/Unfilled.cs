using HarmonyLib;

namespace Fishwarden
{
    // Nothing in the plug-in says what this does beyond these calls, so they do nothing.
    internal static class WheelGuard
    {
        public static void Install(Harmony harmony) { }
    }

    // Nothing in the plug-in says what this does beyond these calls, so they do nothing.
    internal static class Cheats
    {
        public static void Install(Harmony harmony) { }
        public static void Fixed() { }
        public static void Tick() { }
    }

    // Nothing in the plug-in says what this does beyond these calls, so they do nothing.
    internal static class Kit
    {
        public static void Install(Harmony harmony) { }
        public static void Tick() { }
    }
}
