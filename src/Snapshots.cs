using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using UnityEngine;

namespace MapMemory;

#region Snapshot

/// <summary>
/// A saved state of a map: its scene props, spawned props and constraints.
/// </summary>
internal sealed record Snapshot(
    string Map,
    string Title,
    string Mode,
    DateTimeOffset SavedAt,
    List<SceneProp> Scene,
    List<SpawnedProp> Spawned,
    List<Link> Constraints,
    int Version = 1);

#endregion

#region Vector

internal sealed record Vector(float X, float Y, float Z)
{
    public static Vector Capture(Vector3 value) => new(value.x, value.y, value.z);

    /// <summary>
    /// Only the components are serialized, and Value is rebuilt from them.
    /// </summary>
    [JsonIgnore]
    public Vector3 Value => new(X, Y, Z);
}

#endregion

#region Rotation

internal sealed record Rotation(float X, float Y, float Z, float W)
{
    public static Rotation Capture(Quaternion value) => new(value.x, value.y, value.z, value.w);

    [JsonIgnore]
    public Quaternion Value => new(X, Y, Z, W);
}

#endregion

#region Pose

/// <summary>
/// A position and rotation in world space.
/// </summary>
internal sealed record Pose(Vector Position, Rotation Rotation)
{
    /// <summary>
    /// The type is qualified because the Rotation property shadows it inside this record. Body does
    /// the same with Pose.
    /// </summary>
    public static Pose Capture(Transform t) =>
        new(Vector.Capture(t.position), MapMemory.Rotation.Capture(t.rotation));

    public void Apply(Transform t) => t.SetPositionAndRotation(Position.Value, Rotation.Value);
}
#endregion

#region Body

internal sealed record Body(string Path, Pose Pose, Vector Velocity, Vector Spin, bool Kinematic, int Constraints)
{
    /// <summary>
    /// Constraints are stored as an int and cast back to RigidbodyConstraints in Apply.
    /// </summary>
    public static Body Capture(string path, Rigidbody body) =>
        new(path, MapMemory.Pose.Capture(body.transform), Vector.Capture(body.velocity),
            Vector.Capture(body.angularVelocity), body.isKinematic, (int)body.constraints);

    public void Apply(Rigidbody body)
    {
        Pose.Apply(body.transform);
        // The body's position and rotation are set as well as the transform, so the physics state
        // takes the pose directly.
        body.position = Pose.Position.Value;
        body.rotation = Pose.Rotation.Value;
        body.constraints = (RigidbodyConstraints)Constraints;
        body.isKinematic = Kinematic;
        // Kinematic is applied first, and velocities are restored only for non-kinematic bodies. A
        // kinematic body keeps its current velocity.
        if (!Kinematic)
        {
            body.velocity = Velocity.Value;
            body.angularVelocity = Spin.Value;
        }
    }
}

#endregion

#region SceneProp

/// <summary>
/// A change to an object the scene already had, in one of three forms: a changed body (State), a
/// changed scene pool (Pose and Scale), or an object that is gone (Removed).
/// </summary>
internal sealed record SceneProp(string Address, Body? State, bool Active, bool Removed, Pose? Pose, Vector? Scale);

#endregion

#region SpawnedProp

/// <summary>
/// A prop the player spawned. Id is its place in the save, which link endpoints refer to, and each
/// body is stored by its path relative to the root.
/// </summary>
internal sealed record SpawnedProp(int Id, string Barcode, Pose Pose, Vector Scale, List<Body> Bodies);

#endregion

#region Link

/// <summary>
/// A constraint made with the Constrainer, kept as the tool's inputs so that the tool can make it
/// again.
/// </summary>
internal sealed record Link(
    Endpoint First,
    Endpoint Second,
    int Mode,
    Vector Point1,
    Vector Point2,
    Vector Normal1,
    Vector Normal2,
    Pose CreationPose1,
    Pose CreationPose2);

#endregion

#region Endpoint

/// <summary>
/// One end of a link: a scene address when SpawnId is null, else a path relative to that spawned
/// prop's root.
/// </summary>
internal sealed record Endpoint(int? SpawnId, string Address);

#endregion
