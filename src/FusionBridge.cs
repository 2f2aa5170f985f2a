using System;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Marrow.Patching;
using LabFusion.Marrow.Messages;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.Scene;
using LabFusion.Utilities;
using UnityEngine;

namespace MapMemory;

/// <summary>
/// Everything the mod calls on Fusion proper lives here, and nothing else reaches LabFusion.
/// The Fusion types sit inside [MethodImpl(NoInlining)] static methods reached from behind an
/// `Installed` check.
/// </summary>
internal static class FusionBridge
{
    /// <summary>Whether the Fusion assembly was found at load.</summary>
    public static bool Installed { get; set; }

    /// <summary>
    /// Installed is checked first, so GetMode and the Fusion types it names only load when the
    /// assembly is present.
    /// </summary>
    public static PlayMode Mode => Installed ? GetMode() : PlayMode.Solo;

    /// <summary>
    /// NoInlining keeps the LabFusion references out of callers, so they resolve only when this
    /// method actually runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static PlayMode GetMode() =>
        !NetworkInfo.HasServer ? PlayMode.Solo :
        NetworkInfo.IsHost     ? PlayMode.Fusion :
                                 PlayMode.Guest;

    /// <summary>
    /// Whether the level is networked, not delayed-loading, and, when asked, has a constrainer.
    /// </summary>
    public static bool Ready(bool needsConstrainer) =>
        NetworkSceneManager.IsLevelNetworked &&
        !FusionSceneManager.IsDelayedLoading() &&
        (!needsConstrainer || ConstrainerUtilities.HasConstrainer);

    /// <summary>
    /// Networked spawn through LabFusion's asset spawner.
    /// </summary>
    public static void Spawn(Spawnable crate, Pose pose, Action<GameObject> done)
    {
        // Done receives only the spawned GameObject from the callback info.
        var request = new NetworkAssetSpawner.SpawnRequestInfo()
        {
            Spawnable = crate,
            Position = pose.Position.Value,
            Rotation = pose.Rotation.Value,
            SpawnSource = EntitySource.Mod,
            SpawnCallback = info => done(info.Spawned),
        };
        NetworkAssetSpawner.Spawn(request);
    }

    /// <summary>
    /// Sends a constraint create message for a saved link to the clients, with the creation poses
    /// and freshly allocated entity ids for both points.
    /// </summary>
    public static void CreateLink(Transform first, Transform second, Link link)
    {
        var points = new ConstrainerPointPair
        {
            mode = (Constrainer.ConstraintMode)link.Mode,
            go1 = first.gameObject,
            go2 = second.gameObject,
            point1 = link.Point1.Value,
            point2 = link.Point2.Value,
            normal1 = link.Normal1.Value,
            normal2 = link.Normal2.Value,
        };

        var data = ConstraintCreateData.Create(PlayerIDManager.LocalSmallID, default, points);
        // The trackers are placed at the creation poses, matching the poses Restore uses locally.
        data.Tracker1Transform = new(link.CreationPose1.Position.Value, link.CreationPose1.Rotation.Value);
        data.Tracker2Transform = new(link.CreationPose2.Position.Value, link.CreationPose2.Rotation.Value);
        // Both point ids are allocated here, one per tracker point, and the clients receive them
        // with the message.
        var registry = NetworkEntityManager.IDManager.RegisteredEntities;
        data.Point1Id = registry.AllocateNewID();
        data.Point2Id = registry.AllocateNewID();

        MessageRelay.RelayModule<ConstraintCreateMessage, ConstraintCreateData>(
            data, CommonMessageRoutes.ReliableToClients);
    }
}
