// Stand-in for SLZ Marrow, the game's framework (the Il2CppSLZ.Marrow namespaces, and the UniTask that
// its spawner returns): crates by barcode, pooled spawning, the Constrainer tool and level streaming.
// Only the members that MapMemory and the other stand-ins call are here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BoneLib;
using Il2CppCysharp.Threading.Tasks;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public sealed record Barcode(string ID);

    public class Crate : Object
    {
        public Barcode Barcode { get; init; } = null!;
        public string Title { get; init; } = "";
    }

    public sealed class SpawnableCrate : Crate { }

    /// <summary>Objects is what the level's scene holds: see SceneStreamer.</summary>
    public sealed class LevelCrate : Crate
    {
        public string[] Objects { get; init; } = Array.Empty<string>();
    }

    public sealed class SpawnableCrateReference
    {
        public SpawnableCrateReference(string barcode) => Barcode = new(barcode);
        public Barcode Barcode { get; }
    }

    public sealed record LevelCrateReference(Barcode Barcode);
}

namespace Il2CppSLZ.Marrow.Data
{
    public sealed class Spawnable
    {
        public SpawnableCrateReference crateRef = null!;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public sealed class MarrowBody : Component { }

    public sealed class ConstraintTracker : Component
    {
        public ConstraintTracker otherTracker = null!;
        public ConfigurableJoint? joint;
    }
}

namespace Il2CppSLZ.Marrow
{
    public sealed class RigManager : Component { }

    public sealed class Constrainer : Component
    {
        public enum ConstraintMode { Undefined, Weld }

        public ConstraintMode mode;
        public bool _raycastMissedOnDown;
        public GameObject? _gO1, _gO2;
        public Vector3 _point1, _point2, _normal1, _normal2;
        public MarrowBody? _mb1, _mb2;

        /// <summary>Joins the two objects the tool holds by a pair of trackers that share one joint.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PrimaryButtonUp()
        {
            if (mode == ConstraintMode.Undefined || _raycastMissedOnDown || !_gO1 || !_gO2) return;
            var first = _gO1!.AddComponent<ConstraintTracker>();
            var second = _gO2!.AddComponent<ConstraintTracker>();
            (first.otherTracker, second.otherTracker) = (second, first);
            first.joint = second.joint = _gO1.AddComponent<ConfigurableJoint>();
        }
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public sealed class Poolee : Component
    {
        public ulong ID { get; internal set; }
        public bool IsInPool { get; internal set; }
        public SpawnableCrate SpawnableCrate { get; internal set; } = null!;

        public void Despawn()
        {
            IsInPool = true;
            gameObject.SetActive(false);
        }
    }

    public static class AssetSpawner
    {
        private const string ConstrainerBarcode = "c1534c5a-3813-49d6-a98c-f595436f6e73";
        private static ulong _lastId;

        /// <summary>
        /// Takes an object of the crate back out of its pool, with a new ID, or makes one. The task is
        /// complete at once.
        /// </summary>
        public static UniTask<Poolee> SpawnAsync(Spawnable spawnable, Vector3 position, Quaternion rotation,
            Il2CppSystem.Nullable<Vector3>? scale = null, Transform? parent = null, bool ignorePolicy = false,
            Il2CppSystem.Nullable<int>? group = null, Action<GameObject>? spawned = null, Action<GameObject>? despawned = null, object? state = null)
        {
            string barcode = spawnable.crateRef.Barcode.ID;
            Poolee? pool = Object.FindObjectsOfType<Poolee>(true).FirstOrDefault(pool => pool.IsInPool && pool.SpawnableCrate.Barcode.ID == barcode);
            if (pool is null) pool = Make(barcode, barcode + "." + (_lastId + 1));
            else
            {
                pool.ID = ++_lastId;
                pool.IsInPool = false;
                pool.gameObject.SetActive(true);
            }
            pool.transform.SetPositionAndRotation(position, rotation);
            return new(pool);
        }

        /// <summary>The Constrainer crate holds a Constrainer; any other crate is a body with one child body.</summary>
        internal static Poolee Make(string barcode, string name)
        {
            var root = new GameObject(name);
            Poolee pool = root.AddComponent<Poolee>();
            pool.SpawnableCrate = new SpawnableCrate { Barcode = new(barcode), Title = barcode };
            pool.ID = ++_lastId;
            if (barcode == ConstrainerBarcode) root.AddComponent<Constrainer>();
            else
            {
                root.AddComponent<Rigidbody>();
                SceneStreaming.SceneStreamer.Child(root.transform, "Part").AddComponent<Rigidbody>();
            }
            return pool;
        }
    }
}

namespace Il2CppSLZ.Marrow.SceneStreaming
{
    public sealed class StreamSession
    {
        public LevelCrate? Level { get; internal set; }
    }

    /// <summary>
    /// A change unloads the current level, then builds the new one's scene: the player's rig (a
    /// RigManager holding a body and the Constrainer tool) and each of the crate's Objects, a path such
    /// as "Shelf/Box" whose last part gets a Rigidbody, or "NAME=CRATE" for a pooled scene prop.
    /// </summary>
    public static class SceneStreamer
    {
        internal static readonly Dictionary<string, LevelCrate> Levels = new();
        public static StreamSession Session { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load(Barcode level, Barcode loadLevel) => Change(Levels[level.ID]);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load(LevelCrateReference level, LevelCrateReference loadLevel) => Change(Levels[level.Barcode.ID]);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Reload() => Change(Session.Level!);

        private static void Change(LevelCrate level)
        {
            if (Session.Level is not null) Hooking.LevelUnloaded();
            foreach (Scene old in SceneManager.Scenes)
            {
                old.isLoaded = false;
                foreach (GameObject root in old.GetRootGameObjects()) Object.Destroy(root);
            }
            SceneManager.Scenes.Clear();
            SceneManager.CreateScene(level.Title, "Levels/" + level.Barcode.ID);
            Session.Level = level;
            GameObject rig = Child(null, "Player");
            rig.AddComponent<RigManager>();
            Child(rig.transform, "Body").AddComponent<Rigidbody>();
            Child(rig.transform, "Constrainer").AddComponent<Constrainer>();
            foreach (string item in level.Objects)
            {
                string[] pooled = item.Split('=');
                if (pooled.Length == 2)
                {
                    AssetSpawner.Make(pooled[1], pooled[0]);
                    continue;
                }
                Transform? at = null;
                foreach (string name in item.Split('/'))
                    at = (at?.Children ?? SceneManager.Scenes[0].Roots).FirstOrDefault(child => child.name == name) ?? Child(at, name).transform;
                at!.gameObject.AddComponent<Rigidbody>();
            }
            Hooking.LevelLoaded(level);
        }

        internal static GameObject Child(Transform? parent, string name)
        {
            var child = new GameObject(name);
            child.transform.parent = parent;
            return child;
        }
    }
}

namespace Il2CppCysharp.Threading.Tasks
{
    /// <summary>The stand-in spawner completes its tasks at once, so a continuation runs at once.</summary>
    public readonly record struct UniTask<T>(T Result)
    {
        public Awaiter GetAwaiter() => new(Result);

        public readonly record struct Awaiter(T Result)
        {
            public void OnCompleted(Action continuation) => continuation();
            public T GetResult() => Result;
        }
    }
}
