// Stand-in for LabFusion, the multiplayer mod, loaded as a melon from an assembly of that name: the
// network state that the host sets, a networked level that is ready, a spawner that spawns through
// AssetSpawner, entity ids, and a relay that keeps what it sent to the clients. Only the members that
// MapMemory and the host call are here.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Entities;
using LabFusion.Marrow.Patching;
using LabFusion.Network;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(LabFusion.FusionMod), "LabFusion", "1.0.0")]

namespace LabFusion
{
    public sealed class FusionMod : MelonMod { }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; set; }
        public static bool IsHost { get; set; }
    }

    public enum CommonMessageRoutes { ReliableToClients }

    public static class MessageRelay
    {
        /// <summary>Every message data sent to the clients, oldest first.</summary>
        public static List<object> Sent { get; } = new();

        public static void RelayModule<TMessage, TData>(TData data, CommonMessageRoutes route) where TData : notnull => Sent.Add(data);
    }
}

namespace LabFusion.Player
{
    public static class PlayerIDManager
    {
        public static byte LocalSmallID => 0;
    }
}

namespace LabFusion.Scene
{
    /// <summary>A level is networked while there is a server.</summary>
    public static class NetworkSceneManager
    {
        public static bool IsLevelNetworked => NetworkInfo.HasServer;
    }

    /// <summary>The stand-in loads a level at once, so none is ever loading with a delay.</summary>
    public static class FusionSceneManager
    {
        public static bool IsDelayedLoading() => false;
    }
}

namespace LabFusion.Utilities
{
    /// <summary>The stand-in's warehouse holds every crate, the Constrainer's among them.</summary>
    public static class ConstrainerUtilities
    {
        public static bool HasConstrainer => true;
    }
}

namespace LabFusion.Entities
{
    public enum EntitySource { Mod }

    public sealed class EntityIdList
    {
        private ushort _lastId;
        public ushort AllocateNewID() => ++_lastId;
    }

    public sealed class EntityIdManager
    {
        public EntityIdList RegisteredEntities { get; } = new();
    }

    public static class NetworkEntityManager
    {
        public static EntityIdManager IDManager { get; } = new();
    }
}

namespace LabFusion.RPC
{
    public static class NetworkAssetSpawner
    {
        public sealed class SpawnRequestInfo
        {
            public Spawnable Spawnable = null!;
            public Vector3 Position;
            public Quaternion Rotation;
            public EntitySource SpawnSource;
            public Action<SpawnCallbackInfo>? SpawnCallback;
        }

        public sealed record SpawnCallbackInfo(GameObject Spawned);

        /// <summary>Spawns through AssetSpawner, sends the request to the clients, then calls back.</summary>
        public static void Spawn(SpawnRequestInfo info)
        {
            Poolee spawned = AssetSpawner.SpawnAsync(info.Spawnable, info.Position, info.Rotation).GetAwaiter().GetResult();
            MessageRelay.Sent.Add(info);
            info.SpawnCallback?.Invoke(new(spawned.gameObject));
        }
    }
}

namespace LabFusion.Marrow.Patching
{
    public sealed class ConstrainerPointPair
    {
        public Constrainer.ConstraintMode mode;
        public GameObject go1 = null!, go2 = null!;
        public Vector3 point1, point2, normal1, normal2;
    }
}

namespace LabFusion.Marrow.Messages
{
    public sealed record SerializedTransform(Vector3 Position, Quaternion Rotation);

    public sealed class ConstraintCreateMessage { }

    public sealed class ConstraintCreateData
    {
        public ConstrainerPointPair Points = null!;
        public SerializedTransform? Tracker1Transform, Tracker2Transform;
        public ushort Point1Id, Point2Id;

        public static ConstraintCreateData Create(byte smallId, ushort constrainerId, ConstrainerPointPair points) =>
            new() { Points = points };
    }
}
