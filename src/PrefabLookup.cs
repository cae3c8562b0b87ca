using System;
using UnityEngine;

namespace ExtendedPortalSystem
{
    internal static class PrefabLookup
    {
        /// <summary>A prefab of the game (items, stations, pieces) by name: exact first, then ignoring case.</summary>
        internal static GameObject Find(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || ZNetScene.instance == null) return null;
            name = name.Trim();
            GameObject exact = ZNetScene.instance.GetPrefab(name);
            if (exact != null) return exact;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab != null && string.Equals(prefab.name, name, StringComparison.OrdinalIgnoreCase)) return prefab;
            }
            return null;
        }
    }
}
