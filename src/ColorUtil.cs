using UnityEngine;

namespace ExtendedPortalSystem
{
    internal static class ColorUtil
    {
        /// <summary>Reads "#RRGGBB" or a bare "RRGGBB", surrounding spaces ignored.</summary>
        internal static bool TryParse(string text, out Color colour)
        {
            colour = Color.white;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            return ColorUtility.TryParseHtmlString(text.StartsWith("#") ? text : "#" + text, out colour);
        }
    }
}
