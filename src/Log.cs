using BepInEx.Logging;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// Writes through the plugin's BepInEx log source. GeneralSettings.LogLevel decides what
    /// passes; before the settings are bound, warnings and errors do.
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource _source;

        internal static void Initialize(ManualLogSource source)
        {
            _source = source;
        }

        internal static void Debug(string message)
        {
            if (Passes(LogVerbosity.Debug)) _source.LogDebug(message);
        }

        internal static void Info(string message)
        {
            if (Passes(LogVerbosity.Info)) _source.LogInfo(message);
        }

        internal static void Warn(string message)
        {
            if (Passes(LogVerbosity.Warning)) _source.LogWarning(message);
        }

        internal static void Error(string message)
        {
            if (Passes(LogVerbosity.Error)) _source.LogError(message);
        }

        private static bool Passes(LogVerbosity level)
        {
            LogVerbosity chosen = GeneralSettings.LogLevel != null ? GeneralSettings.LogLevel.Value : LogVerbosity.Warning;
            return _source != null && level <= chosen;
        }
    }
}
