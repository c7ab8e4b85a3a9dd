/*
 * Hides trees inside circular clearings on the XZ plane and can put them back. Add and Remove edit
 * the clearing set and mark it dirty, and Update rebuilds only when something changed. Each
 * rebuild first caches the raw bytes of every readable RGBAFloat position texture on instanced
 * objects whose Id contains "tree". It then regenerates each texture from that cached copy with
 * cleared entries zeroed, and re-evaluates which rustling "Tree" objects to disable. Reset uploads
 * the cached bytes, re-enables the disabled objects and empties all state.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace FybCommon
{
    /// <summary>Hides trees standing on the player's lots.
    ///
    /// Instanced trees are drawn from position textures. Entries that fall inside
    /// a clearing get their fourth component zeroed, and tree objects carrying a
    /// rustle sound inside a clearing are disabled. The original texture data is
    /// kept so everything can be restored.</summary>
    internal static class TreeCut
    {
        /// <summary>
        /// Margin in world units added to every clearing radius, so trees just outside the edge are
        /// also hidden.
        /// </summary>
        private const float PAD = 2.5f;

        /// <summary>
        /// Keyed by caller-chosen name, so calling Add again with the same key moves or resizes
        /// that clearing instead of adding a second one.
        /// </summary>
        private static readonly Dictionary<string, (Vector3 centre, float radius)> Clearings = new();
        /// <summary>
        /// Keyed by texture instance ID. Holds the texture, its bytes as first read, and how many
        /// 16-byte entries may be scanned.
        /// </summary>
        private static readonly Dictionary<int, (Texture2D tex, byte[] kept, int count)> Textures = new();
        /// <summary>
        /// Objects this class disabled. They are re-enabled before each rebuild and on Reset.
        /// </summary>
        private static readonly List<GameObject> Trunks = new();
        /// <summary>
        /// Set by Add and by a Remove that actually removed something; cleared by Update and Reset.
        /// </summary>
        private static bool _dirty;

        public static void Add(string key, Vector3 centre, float radius)
        {
            // A null key is ignored and leaves the dirty flag unchanged.
            if (key == null) return;
            Clearings[key] = (centre, radius);
            _dirty = true;
        }

        public static void Remove(string key)
        {
            if (key != null && Clearings.Remove(key)) _dirty = true;
        }

        /// <summary>Cheap when nothing has changed.</summary>
        public static void Update()
        {
            // The flag is cleared before Apply runs, so a failing Apply is not retried every
            // frame.
            if (!_dirty) return;
            _dirty = false;
            Apply();
        }

        /// <summary>
        /// Uses squared distances and ignores height. Example: a clearing at the origin with radius
        /// 10 and pad 2.5 gives r = 12.5; a point at x = 12 gives 144 &lt; 156.25, so it counts as
        /// cleared.
        /// </summary>
        private static bool Cleared(float x, float z, float pad)
        {
            foreach (var c in Clearings.Values)
            {
                float dx = x - c.centre.x, dz = z - c.centre.z, r = c.radius + pad;
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        /// <summary>
        /// Always works from the kept copies, so removing a clearing brings its trees back on the
        /// next rebuild.
        /// </summary>
        private static void Apply()
        {
            int blanked = 0, trunks = 0;
            try
            {
                Find();

                // Each position texture is rebuilt from its kept copy, with the
                // entries inside a clearing zeroed.
                foreach (var t in Textures.Values)
                {
                    var tex = t.tex;
                    if (tex == null) continue;
                    var data = t.kept;
                    // Four bytes per float; each instance uses four floats (x, y, z, w).
                    var floats = new float[data.Length / 4];
                    Buffer.BlockCopy(data, 0, floats, 0, data.Length);
                    for (int i = 0; i < t.count; i++)
                    {
                        int o = i * 4;
                        // Entries whose w is already zero or negative are left alone and not
                        // counted.
                        if (floats[o + 3] <= 0f) continue;
                        if (!Cleared(floats[o], floats[o + 2], PAD)) continue;
                        floats[o + 3] = 0f;
                        blanked++;
                    }
                    var outb = new byte[data.Length];
                    Buffer.BlockCopy(floats, 0, outb, 0, outb.Length);
                    tex.LoadRawTextureData(new Il2CppStructArray<byte>(outb));
                    // Keeps the texture readable, which Find requires before it will cache it.
                    tex.Apply(false, false);
                }

                // Tree objects carrying a rustle sound are separate from the
                // instanced ones; those inside a clearing are disabled.
                foreach (var go in Trunks)
                {
                    // Restores the previous pass's objects first, so objects outside the current
                    // clearings come back.
                    if (go != null) go.SetActive(true);
                }
                Trunks.Clear();

                if (Clearings.Count > 0)
                {
                    foreach (var rustle in UnityEngine.Object.FindObjectsOfType<FoliageRustleSound>())
                    {
                        if (rustle == null) continue;
                        if (!rustle.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
                        var p = rustle.transform.position;
                        if (!Cleared(p.x, p.z, PAD)) continue;
                        rustle.gameObject.SetActive(false);
                        Trunks.Add(rustle.gameObject);
                        trunks++;
                    }
                }
            }
            catch (Exception e)
            {
                // The summary log is skipped after a failure.
                FortifyApi.Log("Trees: couldn't clear the lot (" + e.Message + ").");
                return;
            }

            if (Clearings.Count > 0)
                FortifyApi.Log($"Trees: {blanked} tree(s) cleared off the lot ({trunks} trunk(s)).");
        }

        /// <summary>
        /// Textures already cached are skipped, so the kept bytes are the ones read the first time
        /// each texture was seen.
        /// </summary>
        private static void Find()
        {
            var instances = new List<InstanceObjectData>();
            try
            {
                var manager = UnityEngine.Object.FindObjectOfType<InstancingManager>();
                var live = manager != null ? manager.BackedInstanceObjects : null;
                for (int i = 0; live != null && i < live.Count; i++)
                    if (live[i] != null) instances.Add(live[i]);
            }
            catch { }

            foreach (var io in instances)
            {
                try
                {
                    if ((io.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    var tex = io.PositionData;
                    // Only RGBAFloat textures readable on the CPU fit the four-floats-per-entry
                    // layout that Apply expects.
                    if (tex == null || !tex.isReadable || tex.format != TextureFormat.RGBAFloat) continue;
                    int key = tex.GetInstanceID();
                    if (Textures.ContainsKey(key)) continue;
                    var raw = tex.GetRawTextureData();
                    var kept = new byte[raw.Length];
                    for (int i = 0; i < kept.Length; i++) kept[i] = raw[i];
                    // The count is capped at bytes / 16, so the Apply loop cannot index past the
                    // float array.
                    Textures[key] = (tex, kept, Math.Min(io.InstanceCount, kept.Length / 16));
                }
                catch { }
            }
        }

        /// <summary>
        /// Clearing Textures makes the next Find read the textures again.
        /// </summary>
        public static void Reset()
        {
            try
            {
                foreach (var t in Textures.Values)
                {
                    var tex = t.tex;
                    if (tex == null) continue;
                    tex.LoadRawTextureData(new Il2CppStructArray<byte>(t.kept));
                    tex.Apply(false, false);
                }
            }
            catch { }
            foreach (var go in Trunks)
            {
                if (go != null) go.SetActive(true);
            }
            Trunks.Clear();
            Textures.Clear();
            Clearings.Clear();
            _dirty = false;
        }
    }
}
