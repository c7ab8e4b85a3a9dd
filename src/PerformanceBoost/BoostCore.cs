/*
 * Runs a MelonLoader mod that switches between graphics presets, shows an FPS counter and a short
 * toast message, and calls People.Update while in game. Setup reads the key preferences, applies
 * People's patches and hooks the FortifyApi unload event; `_ok` is set only if every step
 * succeeds. Each frame, OnUpdate calls Gfx.Update and Gfx.Tick, handles the two keys, then calls
 * People.Update. Gfx keeps the game's baseline settings in one snapshot and the last applied
 * settings in another, derives a target snapshot for each preset, and drives a global
 * post-processing volume whose colour grade follows the in-game clock.
 */
using System;
using FybCommon;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

[assembly: MelonInfo(typeof(PerformanceBoost.BoostCore), "Performance Boost", "1.0.0", "")]

namespace PerformanceBoost
{
    /// <summary>
    /// All work is skipped while FortifyApi.Linked is true, apart from a single log message.
    /// </summary>
    public sealed class BoostCore : MelonMod
    {
        internal static MelonLogger.Instance Log;

        private static MelonPreferences_Entry<string> _presetKey;
        private static MelonPreferences_Entry<string> _fpsKey;
        private static MelonPreferences_Entry<bool>   _keepPeople;
        private static KeyCode _cycle     = KeyCode.F9;
        private static KeyCode _fpsToggle = KeyCode.F10;
        /// <summary>
        /// Stays false if setup threw, which leaves OnUpdate and OnGUI doing nothing.
        /// </summary>
        private static bool   _ok;
        /// <summary>
        /// Makes sure the linked-state message is logged only once.
        /// </summary>
        private static bool   _linkedTold;
        /// <summary>
        /// The toast text, shown until `_toastUntil` in unscaled seconds.
        /// </summary>
        private static string _toast;
        private static float  _toastUntil;

        /// <summary>
        /// Gate for drawing. OnUpdate makes the same checks itself so it can log the linked
        /// message.
        /// </summary>
        internal static bool Active => _ok && !FortifyApi.Linked;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            try
            {
                FortifyApi.Init(this, "PerformanceBoost", "Performance Boost", Array.Empty<string>());
                var cat = MelonPreferences.GetCategory("PerformanceBoost");
                Gfx.Init(cat);
                _presetKey = cat.CreateEntry("PresetKey", "F9",
                    "Preset key",
                    "Switches between the graphics presets: Performance, Balanced, Pretty and Game.");
                _fpsKey = cat.CreateEntry("FpsKey", "F10",
                    "FPS counter key",
                    "Shows or hides the FPS counter.");
                _keepPeople = cat.CreateEntry("KeepPeopleDrawn", true,
                    "Keep people drawn",
                    "Gang members stay drawn at a normal distance on low settings instead of going invisible.");
                // Unparseable key names fall back to F9 and F10.
                _cycle     = Keys.Parse(_presetKey.Value, KeyCode.F9);
                _fpsToggle = Keys.Parse(_fpsKey.Value, KeyCode.F10);
                People.Patch(HarmonyInstance);
                // On unload, the people patches and the colour grade are reset.
                FortifyApi.Unloaded += () =>
                {
                    People.Reset();
                    Gfx.Reset();
                };
                _ok = true;
                Log.Msg($"Performance Boost loaded. Graphics preset: {Gfx.Current}. {_cycle} switches presets, {_fpsToggle} shows the FPS counter.");
            }
            catch (Exception e)
            {
                Log.Error("Performance Boost couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        public override void OnUpdate()
        {
            if (!_ok) return;
            // Checked every frame, so it can turn on after setup has finished.
            if (FortifyApi.Linked)
            {
                if (!_linkedTold)
                {
                    _linkedTold = true;
                    Log.Msg("Fortify Your Base is installed and has the same graphics presets and fixes built in (in its Fort app), so Performance Boost stays off.");
                }
                return;
            }
            try
            {
                // Tick runs every frame, before any key handling, so the FPS sample counts each
                // frame.
                Gfx.Update();
                Gfx.Tick();
                if (FortifyApi.KeyDown(_cycle))
                {
                    Gfx.Cycle();
                    Toast("Graphics: " + Gfx.Label);
                }
                if (FortifyApi.KeyDown(_fpsToggle))
                {
                    Gfx.ToggleFps();
                    Toast(Gfx.FpsOn ? "FPS counter on" : "FPS counter off");
                }
                // A missing preference counts as enabled.
                if (FortifyApi.InGame && (_keepPeople?.Value ?? true))
                    People.Update();
            }
            catch (Exception e)
            {
                // Warnings are throttled: only an exception thrown on a frame that is a multiple
                // of 600 is logged; the rest are dropped.
                if (Time.frameCount % 600 == 0)
                    Log.Warning("Performance Boost: " + e.Message);
            }
        }

        private static void Toast(string s)
        {
            _toast = s;
            // Unscaled time keeps the toast timer running even when the game's time scale is zero.
            _toastUntil = Time.unscaledTime + 2.5f;
        }

        public override void OnGUI()
        {
            if (!Active) return;
            try
            {
                Gfx.DrawFps();
                if (_toast != null && Time.unscaledTime < _toastUntil)
                {
                    // A 320 by 40 box, centred horizontally and 60 pixels from the top.
                    var r = new Rect(Screen.width * 0.5f - 160f, 60f, 320f, 40f);
                    Ui.Fill(r, new Color(0f, 0f, 0f, 0.65f));
                    Ui.Text(r, _toast, 20, Color.white, TextAnchor.MiddleCenter, true, false);
                }
            }
            catch { }
        }
    }

    /// <summary>F9 switches the graphics preset: Game -> Performance -> Balanced -> Pretty (persisted).
    /// Performance, Balanced and Pretty adjust shadows, draw distance and upscaling; Balanced
    /// and Pretty also add a colour grade that follows the time of day.</summary>
    internal static partial class Gfx
    {
        /// <summary>
        /// Cycle steps through these in declared order, wrapping after Pretty, so reordering them
        /// changes the F9 sequence.
        /// </summary>
        public enum Mode { Game, Performance, Balanced, Pretty }

        /// <summary>
        /// One complete set of the settings a preset controls: shadow distance and cascades, render
        /// scale, upscaling filter and FSR sharpness on the URP asset, plus LOD bias and
        /// anisotropic filtering from QualitySettings.
        /// </summary>
        private sealed class Snap
        {
            public float       Shadow;
            public int         Cascades;
            public float       Scale;
            public float       Lod;
            public AnisotropicFiltering Aniso;
            public UpscalingFilterSelection Filter;
            public bool        FsrOverride;
            public float       FsrSharp;
        }

        private static MelonPreferences_Entry<string> _preset;
        private static MelonPreferences_Entry<bool>   _fps;
        /// <summary>
        /// `_orig` is the game's baseline and `_applied` is what was last written; TakeGameChanges
        /// compares live values with `_applied` and moves differences into `_orig`.
        /// </summary>
        private static Snap   _orig;
        private static Snap   _applied;
        private static IntPtr _asset;
        private static UniversalRenderPipelineAsset _assetObj;
        /// <summary>
        /// Re-apply time; Cycle and Reset set it to zero so the next check runs at once.
        /// </summary>
        private static float  _next;
        private static bool   _warned;

        // Colour grade control points: {minute, temperature, saturation, contrast}.
        private static readonly float[,] GradeKeys =
        {
            {    0,  -10,  -6,   4 }, // midnight
            {  270,  -10,  -6,   4 }, // 4:30
            {  405,   16,  10,   6 }, // 6:45
            {  510,    3,   6,   6 }, // 8:30
            { 1020,    3,   6,   6 }, // 17:00
            { 1140,   16,  10,   6 }, // 19:00
            { 1290,  -10,  -6,   4 }, // 21:30
            { 1440,  -10,  -6,   4 }, // midnight
        };

        /// <summary>
        /// The preset entry defaults to Performance and the FPS counter entry to off.
        /// </summary>
        public static void Init(MelonPreferences_Category cat)
        {
            _preset = cat.CreateEntry("GraphicsPreset", nameof(Mode.Performance),
                "Graphics preset",
                "Game = leave the game's graphics alone. Performance = smoother (shorter " +
                "shadows, slight upscaling with sharpening). Balanced = a little smoother and " +
                "sharper with a soft colour grade. Pretty = long shadows, more far detail, " +
                "fuller colour grade.");
            _fps = cat.CreateEntry("FpsCounter", false,
                "FPS counter",
                "Shows frames per second in the top right corner.");
        }

        private static int GameMinute()
        {
            // Falls back to minute 720, noon, if the time API throws.
            try { return S1API.GameTime.TimeManager.GetMinutesFrom24HourTime(S1API.GameTime.TimeManager.CurrentTime); }
            catch { return 720; }
        }

        /// <summary>
        /// FPS sampling state. `_acc` sums unscaled frame time and `_frames` counts frames until
        /// `_fpsAt`.
        /// </summary>
        private static float _acc, _fpsAt;
        private static int _frames;
        private static string _fpsText = "";
        private static Color _fpsColor = Color.white;

        /// <summary>F10.</summary>
        public static void ToggleFps()
        {
            try
            {
                if (_fps == null) return;
                _fps.Value = !_fps.Value;
                MelonPreferences.Save();
            }
            catch { }
        }

        /// <summary>
        /// Parsing ignores case. A null or unknown value becomes Balanced.
        /// </summary>
        public static Mode Current
            => Enum.TryParse(_preset?.Value ?? nameof(Mode.Balanced), true, out Mode m) ? m : Mode.Balanced;

        /// <summary>What the preset is called, for the toast.</summary>
        public static string Label
            => Current switch
            {
                Mode.Game        => "Game",
                Mode.Performance => "Performance",
                Mode.Pretty      => "Pretty",
                _                => "Balanced",
            };

        /// <summary>F9. Resets the re-apply timer so the new preset is applied right away.</summary>
        public static void Cycle()
        {
            // Wraps with modulo 4, so Pretty (3) becomes Game (0).
            var next = (Mode)(((int)Current + 1) % 4);
            try
            {
                // Returning here also skips the timer reset and the log below.
                if (_preset == null) return;
                _preset.Value = next.ToString();
                MelonPreferences.Save();
            }
            catch { }
            _next = 0f;
            BoostCore.Log.Msg($"Graphics preset: {next}.");
        }

        public static bool FpsOn => _fps?.Value ?? false;

        private static UniversalRenderPipelineAsset Asset()
        {
            try { return GraphicsSettings.currentRenderPipeline?.TryCast<UniversalRenderPipelineAsset>(); }
            catch { return null; }
        }

        /// <summary>
        /// Reads live values; URP asset fields and QualitySettings fields together make up a full
        /// snapshot.
        /// </summary>
        private static Snap Read(UniversalRenderPipelineAsset a)
            => new Snap
            {
                Shadow      = a.shadowDistance,
                Cascades    = a.shadowCascadeCount,
                Scale       = a.renderScale,
                Filter      = a.upscalingFilter,
                FsrOverride = a.fsrOverrideSharpness,
                FsrSharp    = a.fsrSharpness,
                Lod         = QualitySettings.lodBias,
                Aniso       = QualitySettings.anisotropicFiltering,
            };

        /// <summary>
        /// Writes the asset fields first, then the two global QualitySettings values.
        /// </summary>
        private static void Write(UniversalRenderPipelineAsset a, Snap s)
        {
            WriteAsset(a, s);
            QualitySettings.lodBias = s.Lod;
            QualitySettings.anisotropicFiltering = s.Aniso;
        }

        /// <summary>The settings that live on the render pipeline asset.</summary>
        private static void WriteAsset(UniversalRenderPipelineAsset a, Snap s)
        {
            a.shadowDistance        = s.Shadow;
            a.shadowCascadeCount    = s.Cascades;
            a.renderScale           = s.Scale;
            a.upscalingFilter       = s.Filter;
            a.fsrOverrideSharpness  = s.FsrOverride;
            a.fsrSharpness          = s.FsrSharp;
        }

        /// <summary>Anything the game changes between re-applies is taken as the new baseline,
        /// so reverting to Game mode does not restore an older value.</summary>
        private static void TakeGameChanges(Snap now)
        {
            // The tolerances match those in Same, so float noise under 0.5 shadow units or 0.01
            // elsewhere is not taken as a change.
            if (Mathf.Abs(now.Shadow    - _applied.Shadow)    >= 0.5f)  _orig.Shadow    = now.Shadow;
            if (now.Cascades                               != _applied.Cascades)         _orig.Cascades = now.Cascades;
            if (Mathf.Abs(now.Scale     - _applied.Scale)     >= 0.01f) _orig.Scale     = now.Scale;
            if (now.Filter                                 != _applied.Filter)           _orig.Filter = now.Filter;
            if (now.FsrOverride                            != _applied.FsrOverride)      _orig.FsrOverride = now.FsrOverride;
            if (Mathf.Abs(now.FsrSharp  - _applied.FsrSharp)  >= 0.01f) _orig.FsrSharp  = now.FsrSharp;
            if (Mathf.Abs(now.Lod       - _applied.Lod)       >= 0.01f) _orig.Lod       = now.Lod;
            if (now.Aniso                                  != _applied.Aniso)            _orig.Aniso = now.Aniso;
        }

        /// <summary>
        /// False if either snapshot is null.
        /// </summary>
        private static bool Same(Snap x, Snap y)
            => x != null && y != null
            && Mathf.Abs(x.Shadow - y.Shadow) < 0.5f
            && x.Cascades        == y.Cascades
            && Mathf.Abs(x.Scale - y.Scale)   < 0.01f
            && x.Filter          == y.Filter
            && x.FsrOverride     == y.FsrOverride
            && Mathf.Abs(x.FsrSharp - y.FsrSharp) < 0.01f
            && Mathf.Abs(x.Lod      - y.Lod)      < 0.01f
            && x.Aniso           == y.Aniso;

        /// <summary>
        /// Starts from a copy of the baseline and overrides only what the preset changes, so Game
        /// returns the baseline untouched.
        /// </summary>
        private static Snap Target(Snap o, Mode m)
        {
            var s = new Snap { Shadow = o.Shadow, Cascades = o.Cascades, Scale = o.Scale,
                               Filter = o.Filter, FsrOverride = o.FsrOverride, FsrSharp = o.FsrSharp,
                               Lod = o.Lod, Aniso = o.Aniso };
            switch (m)
            {
                case Mode.Performance:
                    // Caps but never raises: a baseline of 120 becomes 45, while 30 stays 30.
                    s.Shadow      = Mathf.Min(o.Shadow, 45f);
                    s.Cascades    = Mathf.Min(o.Cascades, 2);
                    // Renders at up to 85% and upscales with sharpened FSR.
                    s.Scale       = Mathf.Min(o.Scale, 0.85f);
                    // With a baseline scale of 1.0 this renders at 0.85 and upscales with FSR at
                    // sharpness 0.9.
                    s.Filter      = UpscalingFilterSelection.FSR;
                    s.FsrOverride = true;
                    s.FsrSharp    = 0.9f;
                    s.Lod         = o.Lod;
                    s.Aniso       = AnisotropicFiltering.Enable;
                    break;
                case Mode.Balanced:
                    // Trimmed, but not thrown away - reads nearly as well as the game's default.
                    s.Shadow      = Mathf.Min(o.Shadow, 90f);
                    // Balanced keeps the baseline's scale, filter and cascades; it only caps
                    // shadows and raises LOD bias to at least 1.25.
                    s.Lod         = Mathf.Max(o.Lod, 1.25f);
                    s.Aniso       = AnisotropicFiltering.ForceEnable;
                    break;
                case Mode.Pretty:
                    // Pretty raises values instead of capping: shadows reach at least 150 and LOD
                    // bias at least 2.
                    s.Shadow      = Mathf.Max(o.Shadow, 150f);
                    s.Cascades    = 4;
                    // Never renders below native resolution.
                    s.Scale       = Mathf.Max(o.Scale, 1f);
                    s.Lod         = Mathf.Max(o.Lod, 2f);
                    s.Aniso       = AnisotropicFiltering.ForceEnable;
                    break;
            }
            return s;
        }

        /// <summary>The whole-camera colour grade, through Unity's own post-processing stack.</summary>
        private static Volume _vol;
        private static WhiteBalance _wb;
        private static ColorAdjustments _ca;
        private static bool _gradeFailed;

        /// <summary>
        /// Builds the volume once. After a failure, `_gradeFailed` stops any further attempts.
        /// </summary>
        private static void EnsureGrade()
        {
            if (_vol != null || _gradeFailed) return;
            try
            {
                // A VolumeProfile is a ScriptableObject, so it is made through
                // CreateInstance rather than constructed.
                var profile = ScriptableObject.CreateInstance<VolumeProfile>();
                // Stops the profile from being unloaded as an unused asset while the volume still
                // refers to it.
                profile.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _wb = profile.Add<WhiteBalance>(false);
                _ca = profile.Add<ColorAdjustments>(false);
                // The overrides start at neutral values. UpdateGrade sets the real values and the
                // weight.
                _wb.temperature.Override(0f);
                _ca.saturation.Override(0f);
                _ca.contrast.Override(0f);

                // The volume goes on the first layer in the main camera's volume mask.
                int layer = 0;
                try
                {
                    var cam = Camera.main;
                    var data = cam != null ? cam.GetComponent<UniversalAdditionalCameraData>() : null;
                    // Without a camera or its URP data, the mask defaults to 1, which picks layer
                    // 0. A mask with no bits set also leaves layer 0.
                    int mask = data != null ? data.volumeLayerMask.value : 1;
                    for (int b = 0; b < 32; b++)
                        if ((mask & (1 << b)) != 0) { layer = b; break; }
                }
                catch { }

                // Marked DontDestroyOnLoad so the volume survives scene changes.
                var go = new GameObject("PB_ColourGrade") { layer = layer };
                UnityEngine.Object.DontDestroyOnLoad(go);
                _vol = go.AddComponent<Volume>();
                _vol.isGlobal = true;
                _vol.priority = 50f;
                // Starts at zero weight, so it has no visible effect until UpdateGrade sets a
                // weight.
                _vol.weight = 0f;
                _vol.sharedProfile = profile;
            }
            catch (Exception e)
            {
                _gradeFailed = true;
                BoostCore.Log.Warning("Colour grade is not available: " + e.Message);
            }
        }

        /// <summary>Balanced and Pretty grade the whole camera along the time-of-day curve.</summary>
        private static void UpdateGrade()
        {
            // Pretty grades at full strength and Balanced at 0.6. Game and Performance switch the
            // volume off.
            float weight = Current == Mode.Pretty ? 1f
                         : Current == Mode.Balanced ? 0.6f
                         : 0f;
            if (weight <= 0f)
            {
                if (_vol != null) { _vol.weight = 0f; _vol.enabled = false; }
                return;
            }
            EnsureGrade();
            if (_vol == null) return;

            float m = GameMinute();
            // The scan stops at the second-to-last key, so the segment always has a key on each
            // side. Example: minute 360 stops at i = 1 (270 to 405) with f = 90/135 ≈ 0.67, giving
            // temperature −10 + 26 × 0.67 ≈ 7.3 and saturation ≈ 4.7.
            int i = 0;
            while (i < GradeKeys.GetLength(0) - 2 && m > GradeKeys[i + 1, 0]) i++;
            float f = Mathf.InverseLerp(GradeKeys[i, 0], GradeKeys[i + 1, 0], m);

            _wb.temperature.value = Mathf.Lerp(GradeKeys[i, 1], GradeKeys[i + 1, 1], f);
            _ca.saturation.value  = Mathf.Lerp(GradeKeys[i, 2], GradeKeys[i + 1, 2], f);
            _ca.contrast.value    = Mathf.Lerp(GradeKeys[i, 3], GradeKeys[i + 1, 3], f);
            _vol.weight           = weight;
            if (!_vol.enabled) _vol.enabled = true;
        }

        public static void Tick()
        {
            // Unscaled delta keeps the reading correct while the game is paused or slowed.
            _acc += Time.unscaledDeltaTime;
            _frames++;
            if (Time.unscaledTime < _fpsAt) return;
            _fpsAt = Time.unscaledTime + 0.5f;
            // The result refreshes every 0.5 s. Example: 30 frames over 0.5 s gives 60 FPS and
            // 16.7 ms.
            float fps = _acc > 0 ? _frames / _acc : 0;
            _fpsText = fps > 0 ? $"{fps:0} FPS   {1000f / fps:0.0} ms" : "";
            // Green at 55 FPS or more, amber from 30, red below 30.
            _fpsColor = fps >= 55 ? new Color(0.55f, 1f, 0.55f)
                      : fps >= 30 ? new Color(1f, 0.85f, 0.35f)
                      :             new Color(1f, 0.45f, 0.4f);
            _acc = 0f;
            _frames = 0;
        }

        public static void DrawFps()
        {
            if (!FpsOn || string.IsNullOrEmpty(_fpsText)) return;
            // A 186-pixel box, 10 pixels in from the right edge and from the top.
            var r = new Rect(Screen.width - 196f, 10f, 186f, 28f);
            Ui.Fill(r, new Color(0, 0, 0, 0.55f));
            Ui.Text(r, _fpsText, 16, _fpsColor, TextAnchor.MiddleCenter, true, false);
        }

        /// <summary>Switches the colour grade off and resets the re-apply timer.</summary>
        public static void Reset()
        {
            // Only turns the grade off and resets the timer. It does not write any render settings
            // here.
            if (_vol != null) { _vol.weight = 0f; _vol.enabled = false; }
            _next = 0f;
        }
    }
}
