using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace MapMemory;

/// <summary>
/// The in-memory twin of a Link: it keeps the live ConstraintTrackers and Transforms alongside the
/// values that can be serialized.
/// </summary>
internal sealed record LiveLink(
    ConstraintTracker Tracker, ConstraintTracker Other,
    Transform First, Transform Second,
    bool HadJoint, int Mode,
    Vector Point1, Vector Point2,
    Vector Normal1, Vector Normal2,
    Pose CreationPose1, Pose CreationPose2)
{
    /// <summary>
    /// Only the serializable values go into the Link. The trackers, transforms and HadJoint stay
    /// behind, and the caller supplies both endpoints.
    /// </summary>
    public Link Describe(Endpoint first, Endpoint second) =>
        new(first, second, Mode, Point1, Point2, Normal1, Normal2, CreationPose1, CreationPose2);
}
