// The host's part, as MelonLoader and the game would do it: loads the mod from its MelonInfo, sets up
// a small game world, runs frames and prints the screen. Each line of standard input is a key name
// (pressed for one frame), a time such as 19:00 (sets the game clock) or empty; each runs a second.
using System;
using System.Linq;
using FortifyYourBase;
using Il2CppScheduleOne.NPCs;
using MelonLoader;
using S1API.GameTime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

public static class Host
{
    public static void Main(string[] args)
    {
        Start(args.Contains("--with-fortify"));
        for (string line = ""; line != null && line != "quit"; line = Console.ReadLine()?.Trim())
        {
            if (line.Contains(':') && TimeSpan.TryParse(line, out var t)) TimeManager.CurrentTime = t.Hours * 100 + t.Minutes;
            Frames(60, Enum.TryParse(line, true, out KeyCode k) ? k : KeyCode.None);
            Console.Write(Screen());
        }
        Stop();
        Frames(1);
        Console.Write(Screen());
    }

    /// <summary>
    /// Loads the main scene with the game's low settings, a main camera and the clock at noon, starts
    /// the mod (after Fortify Your Base, when asked) and spawns three gang members with LOD size 2.
    /// </summary>
    public static void Start(bool withFortify = false)
    {
        SceneManager.LoadScene("Main");
        GraphicsSettings.currentRenderPipeline = new UniversalRenderPipelineAsset
            { shadowDistance = 120f, shadowCascadeCount = 4, renderScale = 1f, fsrSharpness = 0.92f };
        QualitySettings.lodBias = 0.5f;
        QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
        new GameObject("Main Camera").AddComponent<Camera>().gameObject.AddComponent<UniversalAdditionalCameraData>();
        TimeManager.CurrentTime = 1200;
        if (withFortify) new FortifyMod().Register();
        var mod = MelonMod.Load(typeof(PerformanceBoost.BoostCore).Assembly);
        mod.Register();
        mod.OnInitializeMelon();
        for (int i = 0; i < 3; i++)
        {
            var body = new GameObject("Avatar");
            body.AddComponent<LODGroup>().size = 2f;
            var go = new GameObject("Gang member " + i);
            body.transform.SetParent(go.transform);
            go.AddComponent<GangMember>().Spawn(new Vector3(i * 4f, 0f, 30f));
        }
    }

    /// <summary>Runs frames of OnUpdate and OnGUI for every melon, the key down in the first.</summary>
    public static void Frames(int count, KeyCode key = KeyCode.None, float dt = 1f / 60f)
    {
        for (int i = 0; i < count; i++)
        {
            if (i == 0 && key != KeyCode.None) Input.Pressed.Add(key);
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            foreach (var m in MelonMod.RegisteredMelons.ToList()) m.OnUpdate();
            GUI.Drawn.Clear();
            foreach (var m in MelonMod.RegisteredMelons.ToList()) m.OnGUI();
            Input.Pressed.Clear();
        }
    }

    /// <summary>Unloads every melon, as MelonLoader does when the game closes.</summary>
    public static void Stop()
    {
        foreach (var m in MelonMod.RegisteredMelons.ToList()) m.Unregister();
        Console.WriteLine("Unloaded.");
    }

    /// <summary>The pipeline settings, the grade, the gang members' LOD sizes and what OnGUI drew.</summary>
    public static string Screen()
    {
        var a = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
        var v = UnityEngine.Object.FindObjectOfType<Volume>();
        var wb = v?.sharedProfile.components.OfType<WhiteBalance>().First();
        var ca = v?.sharedProfile.components.OfType<ColorAdjustments>().First();
        var grade = v is { enabled: true }
            ? $"weight {v.weight}, temperature {wb.temperature.value:0.##}, saturation {ca.saturation.value:0.##}, contrast {ca.contrast.value:0.##}"
            : "off";
        return $"  pipeline: shadows {a.shadowDistance} in {a.shadowCascadeCount} cascades, scale {a.renderScale}, " +
               $"{a.upscalingFilter} sharpening {(a.fsrOverrideSharpness ? a.fsrSharpness : "off")}, " +
               $"LOD bias {QualitySettings.lodBias}, {QualitySettings.anisotropicFiltering} anisotropic\n" +
               $"  grade: {grade} at {TimeManager.CurrentTime:00:00}\n" +
               $"  gang LOD sizes: {string.Join(", ", UnityEngine.Object.FindObjectsOfType<LODGroup>().Select(g => g.size))}\n" +
               string.Concat(GUI.Drawn.Select(d => $"  gui: {d}\n"));
    }
}
