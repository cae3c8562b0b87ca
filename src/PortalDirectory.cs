using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// Every built portal of a managed type, shared by server and clients. The server rebuilds
    /// the list from its portal ZDOs every 2 s and at once after a change, and sends it to every
    /// peer when it differs from what it sent last.
    /// </summary>
    internal static class PortalDirectory
    {
        private const string RecordsRpc = "EPS_PortalRecords";
        private const string ChangeRpc = "EPS_PortalChange";
        private const string AskRpc = "EPS_PortalAsk";
        private const float RefreshSeconds = 2f;

        private static readonly object RefreshKey = new object();
        private static byte[] _lastSent;

        internal static List<PortalRecord> Records { get; private set; } = new List<PortalRecord>();

        /// <summary>Raised whenever Records is replaced.</summary>
        internal static event Action Changed;

        /// <summary>The record within 0.5 m of the position, or null.</summary>
        internal static PortalRecord At(Vector3 position)
        {
            return Records.FirstOrDefault(record => (record.Position - position).sqrMagnitude < 0.25f);
        }

        /// <summary>The closest record on the ground plane within radius, or null.</summary>
        internal static PortalRecord Nearest(Vector3 point, float radius)
        {
            PortalRecord nearest = null;
            float best = radius * radius;
            foreach (PortalRecord record in Records)
            {
                float dx = record.Position.x - point.x;
                float dz = record.Position.z - point.z;
                if (dx * dx + dz * dz <= best)
                {
                    best = dx * dx + dz * dz;
                    nearest = record;
                }
            }
            return nearest;
        }

        internal static PortalRecord RecordOf(ZDO zdo)
        {
            return new PortalRecord
            {
                Position = zdo.GetPosition(),
                Yaw = zdo.GetRotation().eulerAngles.y,
                PrefabHash = zdo.GetPrefab(),
                Name = zdo.GetString("tag", ""),
                HasDestination = zdo.GetBool("EPS_hasdest", false),
                Destination = zdo.GetVec3("EPS_dest", Vector3.zero)
            };
        }

        internal static void Start()
        {
            Records = new List<PortalRecord>();
            _lastSent = null;
            ZRoutedRpc.instance.Register<ZPackage>(RecordsRpc, OnRecords);
            ZRoutedRpc.instance.Register<ZPackage>(ChangeRpc, OnChange);
            ZRoutedRpc.instance.Register(AskRpc, OnAsk);
            if (ZNet.instance.IsServer())
            {
                Refresh();
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(AskRpc);
            }
        }

        /// <summary>
        /// The portal at that position gets the name and destination: written at once on the
        /// server, sent to the server by a client.
        /// </summary>
        internal static void RequestChange(Vector3 position, string name, bool hasDestination, Vector3 destination)
        {
            ZPackage change = new ZPackage();
            change.Write(position);
            change.Write(name ?? "");
            change.Write(hasDestination);
            change.Write(destination);
            if (ZNet.instance.IsServer())
            {
                OnChange(ZNet.GetUID(), new ZPackage(change.GetArray()));
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ChangeRpc, change);
            }
        }

        private static void OnChange(long sender, ZPackage change)
        {
            if (!ZNet.instance.IsServer()) return;
            Vector3 position = change.ReadVector3();
            ZDO zdo = ManagedPortals().FirstOrDefault(portal => (portal.GetPosition() - position).sqrMagnitude < 0.25f);
            if (zdo == null)
            {
                Log.Warn("No portal stands at " + position + "; its name and destination were not changed.");
                return;
            }
            zdo.Set("tag", change.ReadString());
            zdo.Set("EPS_hasdest", change.ReadBool());
            zdo.Set("EPS_dest", change.ReadVector3());
            Refresh();
        }

        private static void OnAsk(long sender)
        {
            if (ZNet.instance.IsServer()) ZRoutedRpc.instance.InvokeRoutedRPC(sender, RecordsRpc, Pack());
        }

        private static void Refresh()
        {
            Deferred.Once(RefreshKey, RefreshSeconds, Refresh);
            ZPackage records = Pack();
            byte[] data = records.GetArray();
            if (_lastSent != null && data.SequenceEqual(_lastSent)) return;
            _lastSent = data;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RecordsRpc, records);
        }

        private static IEnumerable<ZDO> ManagedPortals()
        {
            return ZDOMan.instance.GetPortals().Where(zdo => zdo != null && zdo.IsValid() && PortalManager.FindByHash(zdo.GetPrefab()) != null);
        }

        private static ZPackage Pack()
        {
            List<PortalRecord> records = ManagedPortals().Select(RecordOf).ToList();
            ZPackage package = new ZPackage();
            package.Write(records.Count);
            foreach (PortalRecord record in records)
            {
                package.Write(record.Position);
                package.Write(record.Yaw);
                package.Write(record.PrefabHash);
                package.Write(record.Name);
                package.Write(record.HasDestination);
                package.Write(record.Destination);
            }
            return package;
        }

        private static void OnRecords(long sender, ZPackage package)
        {
            List<PortalRecord> records = new List<PortalRecord>();
            for (int count = package.ReadInt(); count > 0; count--)
            {
                records.Add(new PortalRecord
                {
                    Position = package.ReadVector3(),
                    Yaw = package.ReadSingle(),
                    PrefabHash = package.ReadInt(),
                    Name = package.ReadString(),
                    HasDestination = package.ReadBool(),
                    Destination = package.ReadVector3()
                });
            }
            Records = records;
            Changed?.Invoke();
        }
    }

    /// <summary>The routed RPC exists once the game has started, so the directory starts then.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class PortalDirectoryStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            PortalDirectory.Start();
        }
    }
}
