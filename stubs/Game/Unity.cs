// Stand-in for the Unity engine as BONELAB runs it under Il2Cpp (UnityEngine, its scenes, Il2Cpp's
// arrays and Nullable): objects, a transform tree and scenes, with no physics or rendering. Only the
// members that MapMemory and the other stand-ins call are here.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;
        /// <summary>Destroyed objects leave the tree at the end of the frame, as in Unity, so sibling indexes hold until then.</summary>
        internal static readonly List<Transform> Doomed = new();

        public virtual string name { get; set; } = "";
        internal virtual bool Destroyed { get; set; }

        public int GetInstanceID() => _id;

        public static void Destroy(GameObject gameObject)
        {
            // The object and all its descendants count as destroyed at once, so bool tests and
            // GetComponentsInChildren treat them as gone within the same frame, unlike Unity,
            // where they still compare as live until the frame ends.
            foreach (Transform part in gameObject.GetComponentsInChildren<Transform>(true)) part.gameObject.Destroyed = true;
            Doomed.Add(gameObject.transform);
        }

        internal static void EndFrame()
        {
            foreach (Transform transform in Doomed) transform.Siblings.Remove(transform);
            Doomed.Clear();
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Component =>
            SceneManager.Scenes.SelectMany(scene => scene.GetRootGameObjects())
                .SelectMany(root => root.GetComponentsInChildren<T>(includeInactive)).ToArray();

        public static implicit operator bool(Object? target) => target is not null && !target.Destroyed;
        public static bool operator ==(Object? a, Object? b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();

        /// <summary>A new object is a root of the scene loaded last, as Unity puts it in the active scene.</summary>
        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.Scenes[^1];
            transform = AddComponent<Transform>();
            scene.Roots.Add(transform);
        }

        public Scene scene { get; }
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent?.gameObject.activeInHierarchy ?? true);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        public T? GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        public T? GetComponentInParent<T>(bool includeInactive = false) where T : Component
        {
            for (Transform? at = transform; at != null; at = at.parent)
                if ((includeInactive || at.gameObject.activeInHierarchy) && at.GetComponent<T>() is T found) return found;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
            Destroyed ? Array.Empty<T>() :
            (includeInactive || activeInHierarchy ? GetComponents<T>() : Array.Empty<T>())
                .Concat(transform.Children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal init; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool Destroyed => gameObject.Destroyed;

        public T? GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T? GetComponentInParent<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    /// <summary>Local scale does not reach the children: only position and rotation are composed.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform? _parent;
        private Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new(1, 1, 1);

        internal List<Transform> Siblings => _parent?.Children ?? gameObject.scene.Roots;

        public Transform? parent
        {
            get => _parent;
            // Setting parent keeps the local position and rotation, so the world position moves
            // with the new parent, unlike Unity, where assigning parent keeps the world pose.
            set
            {
                Siblings.Remove(this);
                _parent = value;
                Siblings.Add(this);
            }
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public int GetSiblingIndex() => Siblings.IndexOf(this);

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public RigidbodyConstraints constraints;
        /// <summary>
        /// Setting position moves the transform at once in this stub; Unity's Rigidbody moves its
        /// transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public enum RigidbodyConstraints { None }

    public sealed class ConfigurableJoint : Component { }

    /// <summary>
    /// Has no alpha channel, unlike Unity's Color.
    /// </summary>
    public readonly record struct Color(float r, float g, float b)
    {
        public static Color white => new(1, 1, 1);
        public static Color gray => new(.5f, .5f, .5f);
        public static Color red => new(1, 0, 0);
        public static Color green => new(0, 1, 0);
        public static Color cyan => new(0, 1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public static Vector3 zero => default;
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float b) => new(a.x * b, a.y * b, a.z * b);
        internal static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static float Angle(Quaternion a, Quaternion b) =>
            MathF.Acos(MathF.Min(MathF.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1)) * 360 / MathF.PI;

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            Vector3 twice = Vector3.Cross(axis, v) * 2;
            return v + twice * q.w + Vector3.Cross(axis, twice);
        }
    }

    /// <summary>Moved on by the host's frames.</summary>
    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public sealed class Scene
    {
        private static int _lastHandle;
        internal readonly List<Transform> Roots = new();

        public Scene(string name, string path) => (this.name, this.path) = (name, path);

        public int handle { get; } = ++_lastHandle;
        public string name { get; }
        public string path { get; }
        public bool isLoaded { get; internal set; } = true;
        /// <summary>
        /// Always true in this stub, unlike Unity, where an invalid or closed scene gives false.
        /// </summary>
        public bool IsValid() => true;
        public Il2CppReferenceArray<GameObject> GetRootGameObjects() => new(Roots.Select(root => root.gameObject));
    }

    public static class SceneManager
    {
        internal static readonly List<Scene> Scenes = new();
        public static int sceneCount => Scenes.Count;
        public static Scene GetSceneAt(int index) => Scenes[index];

        /// <summary>The new scene is loaded at once, and new objects go into it.</summary>
        public static Scene CreateScene(string name, string path)
        {
            // Unlike Unity, whose CreateScene leaves the active scene unchanged.
            var scene = new Scene(name, path);
            Scenes.Add(scene);
            return scene;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> : List<T>
    {
        public Il2CppReferenceArray(IEnumerable<T> items) : base(items) { }
    }
}

namespace Il2CppSystem
{
    public sealed class Nullable<T>
    {
        /// <summary>
        /// The value is dropped and only hasValue is set, unlike Il2CppSystem.Nullable, which keeps
        /// the value.
        /// </summary>
        public Nullable(T value) => hasValue = true;
        public bool hasValue;
    }
}
