using System;
using UnityEngine;

namespace FybCommon
{
    internal static class Keys
    {
        /// <summary>The KeyCode of that name, ignoring case. An empty or unknown name gives the fallback.</summary>
        public static KeyCode Parse(string name, KeyCode fallback)
            => Enum.TryParse(name, true, out KeyCode k) && Enum.IsDefined(k) ? k : fallback;
    }
}
