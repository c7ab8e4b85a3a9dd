using UnityEngine;

namespace FybCommon
{
    /// <summary>Plain drawing for OnGUI: filled boxes and labels.</summary>
    internal static class Ui
    {
        /// <summary>One style, reused, so drawing allocates nothing each frame.</summary>
        private static GUIStyle _style;

        /// <summary>A box filled with the colour, drawn by tinting the white texture.</summary>
        public static void Fill(Rect r, Color c)
        {
            var old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        public static void Text(Rect r, string s, int size, Color c, TextAnchor anchor, bool bold, bool wrap)
        {
            _style ??= new GUIStyle();
            _style.fontSize = size;
            _style.normal.textColor = c;
            _style.alignment = anchor;
            _style.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            _style.wordWrap = wrap;
            GUI.Label(r, s, _style);
        }
    }
}
