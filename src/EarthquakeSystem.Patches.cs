using HarmonyLib;

namespace TheFloods
{
    // Reapplies the quake's camera offset after the vanilla camera update.
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class TheFloodsQuakeCameraPatch
    {
        /// <summary>
        /// A postfix runs after the vanilla LateUpdate has placed the camera, so the quake offset
        /// is applied last each frame and the vanilla code does not overwrite it until the next
        /// frame.
        /// </summary>
        private static void Postfix(GameCamera __instance)
        {
            EarthquakeSystem? quake = EarthquakeSystem.Current;
            if (quake != null)
            {
                quake.ApplyToCamera(__instance);
            }
        }
    }

    // Patched on the Character base class, where the movement step lives.
    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class TheFloodsQuakeSlidePatch
    {
        /// <summary>
        /// dt is the movement step's own delta time, so the slide scales with the same timestep as
        /// vanilla walking.
        /// </summary>
        private static void Postfix(Character __instance, float dt)
        {
            EarthquakeSystem? quake = EarthquakeSystem.Current;
            // The camera patch only checks for an instance, but sliding also requires Active, so
            // characters are pushed only during a running quake.
            if (quake != null && quake.Active)
            {
                quake.ApplySlide(__instance, dt);
            }
        }
    }
}
