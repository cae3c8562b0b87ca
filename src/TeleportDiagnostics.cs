using UnityEngine;

namespace ExtendedPortalSystem
{
    /// <summary>Logs at Debug level when the local player's teleport starts and ends.</summary>
    internal static class TeleportDiagnostics
    {
        private static bool _teleporting;
        private static float _startedAt;

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            bool teleporting = player != null && player.IsTeleporting();
            if (teleporting == _teleporting) return;
            _teleporting = teleporting;
            if (teleporting)
            {
                _startedAt = Time.unscaledTime;
                Log.Debug("Teleport started from " + player.transform.position + ".");
            }
            else
            {
                Log.Debug(string.Format("Teleport ended after {0:0.00} s.", Time.unscaledTime - _startedAt));
            }
        }
    }
}
