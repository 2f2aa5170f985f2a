using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MapMemory;

/// <summary>
/// Hooks the Constrainer's PrimaryButtonUp, the point where a constraint gets created, and records
/// every new link it produces. The prefix captures the tool's inputs and the trackers that already
/// existed; the postfix diffs against them to find the trackers the tool just made.
/// </summary>
[HarmonyPatch(typeof(Constrainer), nameof(Constrainer.PrimaryButtonUp))]
internal static class ConstraintCapture
{
    /// <summary>Keyed by the tracker's instance id.</summary>
    internal static readonly Dictionary<int, LiveLink> Links = new();

    /// <summary>
    /// What the tool held before it ran, and which trackers already existed on the first object.
    /// </summary>
    private sealed record Creation(
        Transform First, Transform Second, int Mode,
        Vector Point1, Vector Point2, Vector Normal1, Vector Normal2,
        Pose Pose1, Pose Pose2, HashSet<int> Prior);

    [HarmonyPrefix]
    private static void Prefix(Constrainer __instance, out Creation __state)
    {
        // A null state tells the postfix that nothing was captured, and every early return below
        // leaves it null.
        __state = null;
        if (__instance.mode == Constrainer.ConstraintMode.Undefined || __instance._raycastMissedOnDown) return;
        var go1 = __instance._gO1;
        var go2 = __instance._gO2;
        // Both objects must exist and differ, so a link from an object to itself is never
        // recorded.
        if (!go1 || !go2 || go1 == go2) return;

        // These are read before the tool runs, so the record holds the inputs the press used.
        var point1 = Vector.Capture(__instance._point1);
        var point2 = Vector.Capture(__instance._point2);
        var normal1 = Vector.Capture(__instance._normal1);
        var normal2 = Vector.Capture(__instance._normal2);
        var pose1 = Pose.Capture(go1.transform);
        var pose2 = Pose.Capture(go2.transform);

        // These are the ids of trackers already on the first object, so the postfix can tell which
        // ones this press added.
        var prior = go1.GetComponents<ConstraintTracker>()
                       .Select(t => t.GetInstanceID())
                       .ToHashSet();

        __state = new Creation(go1.transform, go2.transform, (int)__instance.mode, point1, point2, normal1, normal2, pose1, pose2, prior);
    }

    /// <summary>
    /// This runs after other postfixes on this method, so it sees the trackers as they stand once
    /// those have run.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Creation __state)
    {
        // Unity's bool check also fails for objects destroyed during the press.
        if (__state is null || !__state.First || !__state.Second) return;
        foreach (var tracker in __state.First.GetComponents<ConstraintTracker>())
        {
            var id = tracker.GetInstanceID();
            // Trackers that existed before, or that are already recorded, are skipped, so a press
            // never records a link twice.
            if (__state.Prior.Contains(id) || Links.ContainsKey(id)) continue;
            var other = tracker.otherTracker;
            // Only trackers whose partner sits on the second object belong to this press.
            if (!other || other.gameObject != __state.Second.gameObject) continue;
            Links[id] = new LiveLink(tracker, other, __state.First, __state.Second,
                tracker.joint != null, __state.Mode,
                __state.Point1, __state.Point2, __state.Normal1, __state.Normal2,
                __state.Pose1, __state.Pose2);
        }
    }

    /// <summary>
    /// Re-creates a saved link by moving both objects to their creation poses, loading the tool with
    /// the saved inputs and running it, then putting the objects back where they were.
    /// </summary>
    public static void Restore(Constrainer tool, Transform first, Transform second, Link link)
    {
        // The live poses are saved first so the finally block can put both objects back.
        var live1 = Pose.Capture(first);
        var live2 = Pose.Capture(second);
        try
        {
            // Moving to the creation poses lines the saved points and normals up as they were when
            // recorded.
            link.CreationPose1.Apply(first);
            link.CreationPose2.Apply(second);

            tool.mode = (Constrainer.ConstraintMode)link.Mode;
            tool._point1 = link.Point1.Value;
            tool._point2 = link.Point2.Value;
            tool._normal1 = link.Normal1.Value;
            tool._normal2 = link.Normal2.Value;
            tool._gO1 = first.gameObject;
            tool._gO2 = second.gameObject;
            tool._mb1 = first.GetComponent<MarrowBody>();
            tool._mb2 = second.GetComponent<MarrowBody>();
            tool._raycastMissedOnDown = false;

            // This call also passes through the prefix and postfix, so the re-created link can
            // land in Links too.
            tool.PrimaryButtonUp();
        }
        finally
        {
            // This runs even if the tool throws, so the objects never stay at their creation
            // poses.
            live1.Apply(first);
            live2.Apply(second);
        }
    }
}
