/*
 * When the travel mode is TargetPortal, opens the map on the portal and lets a click near a portal
 * pin send the player there. Open records the source portal and its position, sets Choosing, and
 * can hide every pin but portal and player pins. It does this by saving the icon filter flags and
 * swapping the type of AutoMapPins pins to a hidden type. Tick ends the choice when the map
 * closes, the player is gone or has moved more than 6 m away. Close puts the pins back.
 * BeforeMapSave and AfterMapSave swap the real types in and out around a map save.
 */
using System;
using System.Collections.Generic;
using Jotunn;
using UnityEngine;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// Target portal mode: using a portal opens the map centred on it, optionally hides all
    /// pins but portal and player pins, and a click near a portal pin travels there.
    /// Closing the map or walking away from the portal ends the choice.
    /// </summary>
    internal static class MapMode
    {
        /// <summary>
        /// Compared squared, so moving more than 6 m (36 squared) from the portal ends the choice.
        /// </summary>
        private const float LeaveDistance = 6f;
        internal static bool Active => GeneralSettings.Mode.Value == TravelMode.TargetPortal;
        internal static bool Choosing { get; private set; }

        private static PortalDefinition _source;
        private static Vector3 _origin;
        /// <summary>
        /// Null when no filter selection is saved.
        /// </summary>
        private static bool[] _filtersBefore;    // the player's own filter selection
        private static readonly List<KeyValuePair<Minimap.PinData, Minimap.PinType>> ParkedPins =
            new List<KeyValuePair<Minimap.PinData, Minimap.PinType>>();   // AutoMapPins pins with their real type

        internal static void Open(PortalDefinition source, Vector3 portalPosition)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            // Game.m_noMap is cleared just for ShowPointOnMap and then restored, so the map still
            // opens in no-map worlds.
            bool nomap = Game.m_noMap;
            Game.m_noMap = false;
            map.ShowPointOnMap(portalPosition);
            Game.m_noMap = nomap;
            _source = source;
            _origin = portalPosition;
            Choosing = true;
            // Markers are synced after Choosing is set.
            PortalMarkers.Sync();

            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            if (GeneralSettings.HideMapPins.Value == OnOff.On) HideOtherPins();
        }

        internal static void Close()
        {
            if (!Choosing) return;
            Choosing = false;
            _source = null;
            ShowOtherPins();
        }

        internal static void Tick()
        {
            if (!Choosing) return;
            Player player = Player.m_localPlayer;
            if (player == null || !Minimap.IsOpen()
                || (player.transform.position - _origin).sqrMagnitude > LeaveDistance * LeaveDistance)
            {
                // The large map is shrunk if it is still open, when the player leaves or
                // disappears.
                if (Minimap.instance != null && Minimap.IsOpen())
                    Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                Close();
            }
        }

        internal static void OnMapClick()
        {
            Minimap minimap = Minimap.instance;
            Player player = Player.m_localPlayer;
            if (minimap == null || player == null) return;

            // The hit radius grows with the large map's zoom: twice the pin removal radius times
            // the zoom.
            float hit = minimap.m_removeRadius * minimap.m_largeZoom * 2f;
            PortalRecord picked = PortalDirectory.Nearest(minimap.ScreenToWorldPoint(Input.mousePosition), hit);
            if (picked == null) return;
            // Companions are handled only after the access check passes; if either fails the map
            // stays open.
            if (!PortalAccessCheck.Check(_source, player) || !PortalCompanions.Begin(_source, player)) return;

            // The map is shrunk and the choice ended before the travel starts.
            minimap.SetMapMode(Minimap.MapMode.Small);
            Close();
            PortalTravel.Go(player, picked);
        }

        private static void HideOtherPins()          // keeps only portal and player pins on screen
        {
            Minimap minimap = Minimap.instance;
            // Cloned so the player's filter selection can be copied back in ShowOtherPins.
            _filtersBefore = (bool[])minimap.m_visibleIconTypes.Clone();
            for (int i = 0; i < minimap.m_visibleIconTypes.Length; i++)
                if (i != PortalMarkers.PinType && i != (int)Minimap.PinType.Player)
                    minimap.m_visibleIconTypes[i] = false;

            foreach (Minimap.PinData pin in minimap.m_pins)
                if (pin.GetType().FullName == "AutoMapPins.Model.MapPin")
                {
                    // The real type is recorded before it is overwritten.
                    ParkedPins.Add(new KeyValuePair<Minimap.PinData, Minimap.PinType>(pin, pin.m_type));
                    pin.m_type = (Minimap.PinType)PortalMarkers.HiddenPinType;
                }
            PortalMarkers.RequestRedraw();
        }

        private static void ShowOtherPins()          // player's own pins back afterwards
        {
            Minimap minimap = Minimap.instance;
            // Filters are restored only when the array length has not changed.
            if (_filtersBefore != null && minimap != null
                && _filtersBefore.Length == minimap.m_visibleIconTypes.Length)
                Array.Copy(_filtersBefore, minimap.m_visibleIconTypes, _filtersBefore.Length);
            _filtersBefore = null;

            foreach (KeyValuePair<Minimap.PinData, Minimap.PinType> parked in ParkedPins)
                parked.Key.m_type = parked.Value;
            ParkedPins.Clear();
            PortalMarkers.RequestRedraw();
        }

        /// <summary>
        /// Puts the real types back so the saved map keeps them.
        /// </summary>
        internal static void BeforeMapSave()                          // real type on disk
        {
            foreach (KeyValuePair<Minimap.PinData, Minimap.PinType> parked in ParkedPins)
                parked.Key.m_type = parked.Value;
        }

        /// <summary>
        /// Hides the parked pins again after the save.
        /// </summary>
        internal static void AfterMapSave()                           // hide type back
        {
            foreach (KeyValuePair<Minimap.PinData, Minimap.PinType> parked in ParkedPins)
                parked.Key.m_type = (Minimap.PinType)PortalMarkers.HiddenPinType;
        }
    }
}
