using UnityEngine;

namespace PerformanceBoost
{
    internal static partial class Gfx
    {
        /// <summary>
        /// Re-applies the current preset about once a second. A new pipeline asset gets a fresh
        /// baseline (the one left behind gets its baseline back); otherwise what the game changed
        /// since the last write becomes the baseline. The target is written only when the live
        /// values differ, then the grade follows.
        /// </summary>
        public static void Update()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;

            var a = Asset();
            if (a == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    BoostCore.Log.Warning("Graphics presets are off: the render pipeline isn't URP.");
                }
                return;
            }

            var now = Read(a);
            if (_orig == null || a.Pointer != _asset)
            {
                if (_assetObj != null) WriteAsset(_assetObj, _orig);
                _orig = now;
                _asset = a.Pointer;
                _assetObj = a;
            }
            else if (!Same(now, _applied))
                TakeGameChanges(now);

            var target = Target(_orig, Current);
            if (!Same(target, now)) Write(a, target);
            _applied = target;
            UpdateGrade();
        }
    }
}
