/*
 * Keeps a table of pending one-shot actions, each under a key the caller chooses. Once stores or
 * replaces the entry for a key with its due time, and Tick runs and removes every entry whose time
 * has come, so jobs only fire when Tick is called. Time is Time.unscaledTime, so pausing or
 * slowing game time does not hold jobs back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// Runs actions once after a delay in unscaled time.  Every job has its own
    /// key; scheduling the same key again replaces the job that is still waiting.
    /// </summary>
    internal static class Deferred
    {
        private sealed class Job
        {
            public float DueAt;
            public Action Action;
        }

        private static readonly Dictionary<object, Job> Jobs = new Dictionary<object, Job>();
        /// <summary>
        /// Reused scratch list of due keys. Jobs cannot have entries removed while it is being
        /// enumerated, so the due keys are collected first and handled afterwards.
        /// </summary>
        private static readonly List<object> Ready = new List<object>();

        internal static void Once(object key, float seconds, Action action)
        {
            // Overwrites any waiting job under the same key. Scheduling a key for 2 s and then
            // again for 5 s runs only the second action, 5 s after the second call.
            Jobs[key] = new Job { DueAt = Time.unscaledTime + seconds, Action = action };
        }

        internal static void Tick()
        {
            if (Jobs.Count == 0)
            {
                return;
            }

            Ready.Clear();
            foreach (KeyValuePair<object, Job> entry in Jobs)
            {
                if (entry.Value.DueAt <= Time.unscaledTime)
                {
                    Ready.Add(entry.Key);
                }
            }
            foreach (object key in Ready)
            {
                Action action = Jobs[key].Action;
                // The job is removed before its action runs, so it can never fire twice. An
                // exception is logged and does not stop the other due actions.
                Jobs.Remove(key);
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Log.Error(string.Format("A deferred action failed: {0}", e));
                }
            }
        }
    }
}
