using System;
using System.Collections.Generic;
using System.Linq;

namespace ExtendedPortalSystem
{
    internal static class ListUtil
    {
        /// <summary>Comma-separated names, trimmed, blanks dropped; null or blank gives an empty list.</summary>
        internal static List<string> Split(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new List<string>();
            return text.Split(',').Select(name => name.Trim()).Where(name => name.Length > 0).ToList();
        }
    }
}
