using HarmonyLib;
using UnityEngine;

namespace MinimapTuner
{
    /// <summary>Measure the zoom the game applies, so it can be remembered.</summary>
    [HarmonyPatch(typeof(Minimap), "UpdateMap")]
    internal static class UpdateMapPatch
    {
        /// <summary>
        /// Runs after the game's update, so it sees the zoom actually in use; the triple underscore
        /// makes Harmony pass the private field.
        /// </summary>
        private static void Postfix(float ___m_smallZoom)
        {
            if (Plugin.Enabled.Value)
            {
                Plugin.ObserveZoom(___m_smallZoom);
            }
        }
    }

    /// <summary>
    /// Change the value the game wants to use, before it is saved.
    /// Any zoom change is replaced by a step of the configured size in the same direction,
    /// and the result is kept within the configured limits.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SmallZoom), MethodType.Setter)]
    internal static class SmallZoomSetterPatch
    {
        /// <summary>
        /// High priority so the value is rewritten before normally ordered prefixes read it.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(float ___m_smallZoom, ref float value)
        {
            if (!Plugin.Enabled.Value)
            {
                return;
            }

            float current = ___m_smallZoom;
            // A zero zoom would stay zero when scaled, and an unchanged value is not a step.
            // Example: current 0.01, ZoomStep 0.25 gives 0.0125 out, 0.008 in.
            if (current > 0f && !Mathf.Approximately(value, current))
            {
                float factor = 1f + Plugin.ZoomStep.Value;
                value = value > current ? current * factor : current / factor;
            }

            value = Plugin.ClampZoom(value);
        }
    }

    /// <summary>
    /// Keeps the large map zoom at no less than the vanilla limit of 0.01.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.LargeZoom), MethodType.Setter)]
    internal static class LargeZoomSetterPatch
    {
        [HarmonyPriority(Priority.High)]
        private static void Prefix(ref float value)
        {
            if (Plugin.Enabled.Value && value < Plugin.VanillaMinZoom)
            {
                value = Plugin.VanillaMinZoom;
            }
        }
    }
}
