using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace PerformanceBoost
{
    /// <summary>
    /// Keeps gang members drawn on low settings. Below a LOD bias of 1, LOD groups cull an avatar
    /// nearer than they would at 1; dividing each group's size by the bias puts the cull distance
    /// back where bias 1 has it. For example, a size of 2 at bias 0.5 becomes 4.
    /// </summary>
    internal static class People
    {
        /// <summary>Every gang member seen spawning, through the Harmony postfix.</summary>
        private static readonly HashSet<GangMember> Members = new();
        /// <summary>Each LOD group touched, with the size it had before.</summary>
        private static readonly Dictionary<LODGroup, float> Kept = new();
        /// <summary>
        /// The bias last worked with; NaN forces the next Update. Spawns set _changed, so new
        /// members are adjusted even when the bias stays.
        /// </summary>
        private static float _bias = float.NaN;
        private static bool _changed;

        public static void Patch(Harmony harmony)
            => harmony.Patch(AccessTools.Method(typeof(GangMember), nameof(GangMember.Spawn)),
                             postfix: new HarmonyMethod(typeof(People), nameof(Spawned)));

        private static void Spawned(GangMember __instance)
        {
            if (__instance != null && Members.Add(__instance)) _changed = true;
        }

        public static void Update()
        {
            // Members that no longer live are dropped.
            if (Members.RemoveWhere(m => m == null) > 0) _changed = true;
            float bias = QualitySettings.lodBias;
            if (!_changed && bias == _bias) return;
            _changed = false;
            _bias = bias;
            // A bias of zero or below would divide by nothing, so it counts as normal.
            bool scale = bias > 0f && bias < 1f;
            foreach (var m in Members)
                foreach (var g in m.gameObject.GetComponentsInChildren<LODGroup>())
                {
                    if (g == null) continue;
                    if (!Kept.TryGetValue(g, out float size)) Kept[g] = size = g.size;
                    g.size = scale ? size / bias : size;
                }
        }

        /// <summary>Gives every group touched its own size back and forgets the members.</summary>
        public static void Reset()
        {
            foreach (var k in Kept)
                if (k.Key != null) k.Key.size = k.Value;
            Kept.Clear();
            Members.Clear();
            _bias = float.NaN;
            _changed = false;
        }
    }
}
