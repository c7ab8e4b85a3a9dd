using System;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FybCommon
{
    /// <summary>
    /// What the shared code needs from the mod it is compiled into: its preferences category, its log,
    /// key presses, whether the game is running, and whether Fortify Your Base is loaded beside it.
    /// </summary>
    internal static class FortifyApi
    {
        private static MelonMod _mod;

        /// <summary>Raised when the mod is unregistered, so it can put the game's state back.</summary>
        public static event Action Unloaded;

        /// <summary>
        /// Keeps the mod and creates its preferences category, which the mod then reads through
        /// MelonPreferences.GetCategory. The last argument is taken but not used.
        /// </summary>
        public static void Init(MelonMod mod, string id, string displayName, string[] extra)
        {
            _mod = mod;
            MelonPreferences.CreateCategory(id, displayName);
            mod.OnUnregister.Subscribe(() => Unloaded?.Invoke());
        }

        public static void Log(string s) => _mod?.LoggerInstance.Msg(s);

        /// <summary>True while Fortify Your Base is registered beside this mod.</summary>
        public static bool Linked => MelonMod.RegisteredMelons.Any(m => m != _mod && m.Info?.Name == "Fortify Your Base");

        /// <summary>The key went down this frame.</summary>
        public static bool KeyDown(KeyCode key) => Input.GetKeyDown(key);

        /// <summary>True while the game's main scene is active, so not in the menu.</summary>
        public static bool InGame => SceneManager.GetActiveScene().name == "Main";
    }
}
