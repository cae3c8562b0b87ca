using System;
using System.IO;
using System.Security.Cryptography;
using BepInEx.Configuration;
using UnityEngine;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// Reloads the config file when it changes on disk.  Changes are picked up
    /// once the file has been quiet for a moment and its content really differs.
    /// </summary>
    internal sealed class ConfigWatcher : IDisposable
    {
        private readonly ConfigFile _config;
        private readonly string _path;
        private readonly FileSystemWatcher _watcher;
        private string _lastDigest;
        /// <summary>
        /// Set by watcher events on a thread-pool thread and read by Tick on the main thread.
        /// </summary>
        private volatile bool _touched;
        private long _quietSince;

        internal ConfigWatcher(ConfigFile config)
        {
            _config = config;
            _path = config.ConfigFilePath;
            // Taken at start, so an event that leaves the content unchanged does not reload.
            _lastDigest = DigestOfFile();

            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path), Path.GetFileName(_path))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            _watcher.Changed += OnEvent;
            _watcher.Created += OnEvent;
            _watcher.Renamed += OnEvent;
        }

        private void OnEvent(object sender, FileSystemEventArgs e)
        {
            // The time is stored before the flag, and every event restarts the quiet period, so a
            // burst of writes leads to one reload.
            _quietSince = DateTime.UtcNow.Ticks;
            _touched = true;
        }

        internal void Tick()
        {
            // Waits 700 ms after the last event. For example, with an event at t, a Tick at t+0.5
            // s waits and a Tick at t+0.8 s goes on.
            if (!_touched || DateTime.UtcNow.Ticks - _quietSince < TimeSpan.FromMilliseconds(700).Ticks)
            {
                return; // nothing to do, or still changing
            }

            // Cleared before the checks below, so a skipped or unchanged file is not looked at
            // again until the next event.
            _touched = false;

            // clients do not reload from disk; only a server or a local game does
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                return;
            }

            // The same bytes give the same digest, so there is no reload. An unreadable file
            // leaves _lastDigest as it was.
            string digest = DigestOfFile();
            if (digest == null || digest == _lastDigest)
            {
                return;
            }

            _lastDigest = digest;
            Log.Debug("The config file was edited; reloading it.");
            _config.Reload();
        }

        private string DigestOfFile()
        {
            try
            {
                // FileShare.ReadWrite lets the hash be read while another program still holds the
                // file open for writing.
                using (MD5 md5 = MD5.Create())
                using (FileStream stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return Convert.ToBase64String(md5.ComputeHash(stream));
                }
            }
            catch (IOException)
            {
                return null; // the file is being replaced under our hands
            }
        }

        public void Dispose()
        {
            _watcher.Dispose();
        }
    }
}
