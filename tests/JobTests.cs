/*
 * Drives the mod through the stub engine and loader, then checks what it leaves behind: preference
 * entries and the saved file, the pipeline asset and QualitySettings, the GUI lines a frame
 * records, LOD group sizes, the grading Volume and a tree position texture. Each test starts with
 * no preferences file and with Console redirected into _log, so the mod's messages can be asserted
 * as text. Tests that call Host.Stop and then Host.Start read back what the first run saved, or
 * what the test wrote to the file in between. Dispose stops the host even when an assertion failed
 * partway.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FybCommon;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using MelonLoader;
using S1API.GameTime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

/// <summary>
/// Each job driven as the host drives it, from a fresh install and a fresh world. The mod's state is
/// static, so the tests share one class and run one at a time.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Receives every Console write, and MelonLogger.Instance in the stub prints through
    /// Console.WriteLine, so the mod's log ends up here.
    /// </summary>
    private readonly StringWriter _log = new();

    public JobTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.Path));
        // With no file, CreateEntry finds no saved value, so every entry starts at the default the
        // mod passes.
        File.Delete(MelonPreferences.Path);
        Console.SetOut(_log);
    }

    public void Dispose() => Host.Stop();

    /// <summary>
    /// Line endings are turned into \n so the EndsWith checks, written with \n, hold on every
    /// platform.
    /// </summary>
    private static string Log(StringWriter w) => w.ToString().Replace(Environment.NewLine, "\n");
    private static string Drawn => string.Join("\n", GUI.Drawn);
    /// <summary>
    /// Sizes of every active LODGroup in creation order; the tests expect three, reading 2 with the
    /// mod off and 4 while it keeps people drawn.
    /// </summary>
    private static float[] Sizes => UnityEngine.Object.FindObjectsOfType<LODGroup>().Select(g => g.size).ToArray();
    private static Volume Grade => UnityEngine.Object.FindObjectOfType<Volume>();

    /// <summary>
    /// Pipeline fields first, then the two QualitySettings values, in the order the expected tuples
    /// below are written.
    /// </summary>
    private static (float, int, float, UpscalingFilterSelection, bool, float, float, AnisotropicFiltering) Values(UniversalRenderPipelineAsset a)
        => (a.shadowDistance, a.shadowCascadeCount, a.renderScale, a.upscalingFilter, a.fsrOverrideSharpness, a.fsrSharpness,
            QualitySettings.lodBias, QualitySettings.anisotropicFiltering);

    [Fact]
    public void Load_CreatesThePreferencesAndReadsTheKeys()
    {
        Host.Start();
        // The five entries in creation order, each at its default because the constructor deleted
        // the file.
        Assert.Equal(new[] { "GraphicsPreset=Performance", "FpsCounter=False", "PresetKey=F9", "FpsKey=F10", "KeepPeopleDrawn=True" },
            MelonPreferences.GetCategory("PerformanceBoost").Entries.Select(e => e.Identifier + "=" + e.BoxedValue));
        Assert.EndsWith("[Performance Boost] Performance Boost loaded. Graphics preset: Performance. F9 switches presets, F10 shows the FPS counter.\n", Log(_log));
        Host.Stop();
        // An unreadable PresetKey leaves F9 in use, and a lower-case f12 is still taken as F12, as
        // the second start's log shows.
        File.WriteAllText(MelonPreferences.Path, "PerformanceBoost.PresetKey = Nonsense\nPerformanceBoost.FpsKey = f12\n");
        Host.Start();
        Assert.EndsWith("F9 switches presets, F12 shows the FPS counter.\n", Log(_log));
    }

    [Fact]
    public void Presets_AreWrittenOverTheBaselineWhichFollowsTheGame()
    {
        Host.Start();
        var a = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
        // One frame is enough for the starting preset, Performance, to be written to the asset.
        Host.Frames(1);
        Assert.Equal((45f, 2, 0.85f, UpscalingFilterSelection.FSR, true, 0.9f, 0.5f, AnisotropicFiltering.Enable), Values(a));
        // Each F9 moves one step along Performance, Balanced, Pretty, Game; this gives Balanced,
        // with lodBias 1.25.
        Host.Frames(2, KeyCode.F9);
        Assert.Equal((90f, 4, 1f, UpscalingFilterSelection.Auto, false, 0.92f, 1.25f, AnisotropicFiltering.ForceEnable), Values(a));
        Host.Frames(2, KeyCode.F9);
        Assert.Equal((150f, 4, 1f, UpscalingFilterSelection.Auto, false, 0.92f, 2f, AnisotropicFiltering.ForceEnable), Values(a));
        // The game's own change becomes the baseline that Game puts back.
        a.shadowDistance = 200f;
        // Game puts back the baseline: 200 because the game itself changed the distance, with
        // lodBias 0.5 and Disable alongside it.
        Host.Frames(2, KeyCode.F9);
        Assert.Equal((200f, 4, 1f, UpscalingFilterSelection.Auto, false, 0.92f, 0.5f, AnisotropicFiltering.Disable), Values(a));
        // A new pipeline asset gets the preset; the one left behind gets its baseline back.
        Host.Frames(2, KeyCode.F9);
        var b = new UniversalRenderPipelineAsset { shadowDistance = 80f, shadowCascadeCount = 4, renderScale = 1f };
        GraphicsSettings.currentRenderPipeline = b;
        // After 61 frames the old asset a has its baseline again (200, 4, Auto), while b, starting
        // from 80, 4 and 1, carries Performance (45, 2, FSR).
        Host.Frames(61);
        Assert.Equal((200f, 4, UpscalingFilterSelection.Auto, 45f, 2, UpscalingFilterSelection.FSR),
            (a.shadowDistance, a.shadowCascadeCount, a.upscalingFilter, b.shadowDistance, b.shadowCascadeCount, b.upscalingFilter));
    }

    [Fact]
    public void PresetKey_CyclesSavesAndToasts()
    {
        Host.Start();
        // From Performance, five presses give Balanced, Pretty, Game, back to Performance, then
        // Balanced; each press must both draw a toast and log the name.
        foreach (var name in new[] { "Balanced", "Pretty", "Game", "Performance", "Balanced" })
        {
            Host.Frames(1, KeyCode.F9);
            Assert.Contains($"\"Graphics: {name}\"", Drawn);
            Assert.EndsWith($"Graphics preset: {name}.\n", Log(_log));
        }
        Host.Stop();
        Host.Start();
        // After the restart the preset read back is the last one chosen, so every press must have
        // been saved.
        Assert.Contains("Graphics preset: Balanced. F9", Log(_log));
    }

    [Fact]
    public void FpsKey_TogglesSavesAndDrawsTheRateInItsColour()
    {
        Host.Start();
        Host.Frames(60, KeyCode.F10);
        // 60 frames at the default step give 60 FPS and 1000/60 = 16.7 ms; the box at x 1724 is
        // 1920 − 186 − 10, its right edge 10 from Screen.width.
        Assert.Contains("\"60 FPS   16.7 ms\" (1724,10 186x28) RGBA(0.55, 1, 0.55, 1)", Drawn);
        Assert.Contains("FpsCounter = True", File.ReadAllText(MelonPreferences.Path));
        Host.Frames(60, dt: 1f / 40f);
        // 60 frames at 1/40 s give 40 FPS and 25.0 ms, drawn in the middle colour; 1/20 s below
        // gives 50.0 ms in the low one.
        Assert.Contains("\"40 FPS   25.0 ms\" (1724,10 186x28) RGBA(1, 0.85, 0.35, 1)", Drawn);
        Host.Frames(60, dt: 1f / 20f);
        Assert.Contains("\"20 FPS   50.0 ms\" (1724,10 186x28) RGBA(1, 0.45, 0.4, 1)", Drawn);
        Host.Frames(1, KeyCode.F10);
        // Once toggled off, no line ending in ms is drawn, and the saved value flips back to
        // False.
        Assert.DoesNotContain(" ms\"", Drawn);
        Assert.Contains("FpsCounter = False", File.ReadAllText(MelonPreferences.Path));
    }

    [Fact]
    public void Grade_FollowsThePresetAndTheClock()
    {
        Host.Start();
        // Halfway from 17:00 (3, 6, 6) to 19:00 (16, 10, 6).
        TimeManager.CurrentTime = 1800;
        (bool, float, float, float, float) Now()
            => (Grade.enabled, Grade.weight, ((WhiteBalance)Grade.sharedProfile.components[0]).temperature.value,
                ((ColorAdjustments)Grade.sharedProfile.components[1]).saturation.value,
                ((ColorAdjustments)Grade.sharedProfile.components[1]).contrast.value);
        Host.Frames(2, KeyCode.F9);
        // Balanced gives the grade a weight of 0.6 and Pretty a weight of 1; the clock-driven
        // values are the same in both.
        Assert.Equal((true, 0.6f, 9.5f, 8f, 6f), Now());
        Host.Frames(2, KeyCode.F9);
        Assert.Equal((true, 1f, 9.5f, 8f, 6f), Now());
        Host.Frames(2, KeyCode.F9);
        // Game turns the grade off and sets its weight to 0.
        Assert.Equal((false, 0f), (Grade.enabled, Grade.weight));
    }

    [Fact]
    public void People_StayDrawnOnlyBelowBiasOneAndWhenWanted()
    {
        Host.Start();
        Host.Frames(1);
        // Performance's lodBias of 0.5 is below one, so the three LOD groups read 4.
        Assert.Equal(new[] { 4f, 4f, 4f }, Sizes);
        QualitySettings.lodBias = 1f;
        Host.Frames(1);
        // At a bias of 1 the sizes fall back to the game's 2.
        Assert.Equal(new[] { 2f, 2f, 2f }, Sizes);
        Host.Stop();
        File.WriteAllText(MelonPreferences.Path, "PerformanceBoost.KeepPeopleDrawn = False\n");
        Host.Start();
        Host.Frames(1);
        // With KeepPeopleDrawn saved as False, the sizes stay at 2 even under Performance's bias
        // of 0.5.
        Assert.Equal(new[] { 2f, 2f, 2f }, Sizes);
    }

    [Fact]
    public void FortifyLoaded_TheModStandsAside()
    {
        Host.Start(withFortify: true);
        Host.Frames(120, KeyCode.F10);
        // Over 120 frames the notice is logged exactly once, and nothing else happens: the host's
        // shadow distance of 120 stays, sizes stay at 2, and F10 draws no counter.
        Assert.Single(Log(_log).Split('\n'), l => l.Contains("Fortify Your Base is installed"));
        Assert.Equal(120f, ((UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline).shadowDistance);
        Assert.Equal(new[] { 2f, 2f, 2f }, Sizes);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void Unload_PutsPeopleAndTheGradeBack()
    {
        Host.Start();
        Host.Frames(1);
        Assert.Equal(new[] { 4f, 4f, 4f }, Sizes);
        Host.Stop();
        // Host.Stop alone is expected to give the LOD groups back their size of 2.
        Assert.Equal(new[] { 2f, 2f, 2f }, Sizes);
        Host.Start();
        Host.Frames(2, KeyCode.F9);
        Assert.True(Grade.enabled);
        Host.Stop();
        Assert.Equal((false, 0f), (Grade.enabled, Grade.weight));
    }

    [Fact]
    public void TreeCut_HidesTreesAndTrunksInAClearingAndBringsThemBack()
    {
        Host.Start();
        // Inside; inside only through the padding (dx 12, dz 3 against 10 + 2.5); outside; not drawn.
        var tex = new Texture2D(4, 1, TextureFormat.RGBAFloat, false);
        // Four RGBA-float pixels, each x, y, z and a scale in the fourth channel; the last tree
        // has scale 0.
        float[] trees = { 0, 0, 0, 1, 12, 5, 3, 1, 13, 0, 0, 1, 1, 0, 0, 0 };
        tex.LoadRawTextureData(new Il2CppStructArray<byte>(MemoryMarshal.AsBytes(trees.AsSpan()).ToArray()));
        new GameObject("Instancing").AddComponent<InstancingManager>().BackedInstanceObjects
            .Add(new InstanceObjectData { Id = "PineTree", PositionData = tex, InstanceCount = 4 });
        float[] Scales()
        {
            var raw = tex.GetRawTextureData();
            // Copies the texture's bytes element by element into a managed array, then reads them
            // as floats, four per pixel.
            var floats = MemoryMarshal.Cast<byte, float>(Enumerable.Range(0, raw.Length).Select(i => raw[i]).ToArray());
            return new[] { floats[3], floats[7], floats[11], floats[15] };
        }
        GameObject Rustling(string name, float x)
        {
            var go = new GameObject(name);
            go.AddComponent<FoliageRustleSound>();
            go.transform.position = new Vector3(x, 0f, 0f);
            return go;
        }
        GameObject[] trunks = { Rustling("Tree_Oak", 5f), Rustling("Tree_Oak", 20f), Rustling("Bush", 1f) };

        // The centre's y of 9 is not counted: with it, tree two would lie 13 away (12, −4, 3),
        // outside 12.5; flat, it is √153 ≈ 12.4.
        TreeCut.Add("lot", new Vector3(0f, 9f, 0f), 10f);
        TreeCut.Update();
        Assert.Equal(new[] { 0f, 0f, 1f, 0f }, Scales());
        // Only the oak at x 5 is hidden; the oak at x 20 is outside, and the bush at x 1 stays
        // even though it is inside.
        Assert.Equal(new[] { false, true, true }, trunks.Select(t => t.activeSelf));
        Assert.EndsWith("Trees: 2 tree(s) cleared off the lot (1 trunk(s)).\n", Log(_log));
        TreeCut.Remove("lot");
        TreeCut.Update();
        // Removing the clearing gives the two trees back their scale of 1; the undrawn fourth
        // stays at 0.
        Assert.Equal(new[] { 1f, 1f, 1f, 0f }, Scales());
        Assert.All(trunks, t => Assert.True(t.activeSelf));
        TreeCut.Add("lot", new Vector3(0f, 0f, 0f), 10f);
        TreeCut.Update();
        // Reset undoes a clearing that is still registered, so trees and trunks come back without
        // a Remove.
        TreeCut.Reset();
        Assert.Equal(new[] { 1f, 1f, 1f, 0f }, Scales());
        Assert.All(trunks, t => Assert.True(t.activeSelf));
    }
}
