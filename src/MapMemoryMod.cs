/*
 * Saves and restores each BONELAB map's state between visits. It records moved, hidden or removed
 * scene bodies, moved or returned scene pools, props spawned from crates, and recorded constraint
 * links, keeping one save per map and play mode. A level load waits a moment, records a baseline
 * of the untouched scene, then steps through a stored snapshot's restore. Saves diff the live
 * scene against that baseline, and run on a 25-second timer, from the menu, on quit and before a
 * level change. A generation counter, bumped on every unload and load, makes coroutines from an
 * earlier level stop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppCysharp.Threading.Tasks;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

[assembly: MelonInfo(typeof(MapMemory.MapMemoryMod), "Map Memory", "1.0.0")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace MapMemory;

public sealed partial class MapMemoryMod : MelonMod
{
    /// <summary>
    /// Seconds of real time between autosave attempts, measured against Time.realtimeSinceStartup.
    /// </summary>
    private const float SaveInterval = 25f;
    private const string ConstrainerBarcode = "c1534c5a-3813-49d6-a98c-f595436f6e73";
    /// <summary>
    /// Lets the static Harmony prefix reach the running mod instance.
    /// </summary>
    private static MapMemoryMod _mod = null!;
    private SaveStore _store = null!;
    private Page _saves = null!;
    private FunctionElement _status = null!;
    private MelonPreferences_Entry<bool> _autosave = null!;
    private string? _map;
    private string _title = "";
    private PlayMode _mode;
    private float _nextSave;
    /// <summary>
    /// Each coroutine keeps the value it started with; Current compares it, so a coroutine from a
    /// previous load stops at its next step.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True from LevelReady until Complete runs; Save refuses while it is set.
    /// </summary>
    private bool _restoring;
    /// <summary>
    /// Set after a failed restore so this level cannot overwrite the stored save; cleared on the
    /// next level or by deleting the save.
    /// </summary>
    private bool _blocked;
    /// <summary>
    /// Set when the current map's save is deleted, so autosave stops writing it again until a
    /// manual save succeeds.
    /// </summary>
    private bool _deleted;
    private bool _loading;
    /// <summary>
    /// Set when the Fusion mode changes mid-level, because the baseline and save belong to the old
    /// mode; only the next LevelReady clears it.
    /// </summary>
    private bool _switchingMode;
    /// <summary>
    /// Keyed by the Rigidbody's instance ID.
    /// </summary>
    private readonly Dictionary<int, Baseline> _baseline = new();
    /// <summary>
    /// Keyed by the Poolee's instance ID.
    /// </summary>
    private readonly Dictionary<int, ScenePool> _scenePools = new();

    /// <summary>
    /// PoolId holds the Poolee.ID seen at baseline time, so Capture can tell when the same pool
    /// object was reused for something else.
    /// </summary>
    private sealed record Baseline(string Address, Rigidbody? Body, Poolee? Pool, ulong PoolId, Body State, bool Active);

    private sealed record ScenePool(string Address, Poolee Pool, ulong Id, Pose Pose, Vector Scale, bool Active);

    public override void OnInitializeMelon()
    {
        _mod = this;
        _store = new SaveStore(Path.Combine(MelonEnvironment.UserDataDirectory, "MapMemory"));
        _autosave = MelonPreferences.CreateCategory("MapMemory")
            .CreateEntry("AutoSave", true);
        Hooking.OnLevelLoaded += _ => LevelReady();
        Hooking.OnLevelUnloaded += LevelUnloaded;
        // Both SceneStreamer.Load overloads get the same prefix, so either way of changing level
        // saves first.
        foreach (Type[] parameters in new[] { new[] { typeof(Barcode), typeof(Barcode) }, new[] { typeof(LevelCrateReference), typeof(LevelCrateReference) } })
        {
            MethodInfo method = AccessTools.Method(typeof(SceneStreamer), nameof(SceneStreamer.Load), parameters)!;
            HarmonyInstance.Patch(method, prefix: new HarmonyMethod(typeof(MapMemoryMod), nameof(BeforeLevelChange)));
        }
        HarmonyInstance.Patch(AccessTools.Method(typeof(SceneStreamer), nameof(SceneStreamer.Reload), Type.EmptyTypes)!,
            new HarmonyMethod(typeof(MapMemoryMod), nameof(BeforeLevelChange)));
    }

    public override void OnLateInitializeMelon()
    {
        // Fusion support is switched on only when a melon whose assembly is named LabFusion is
        // loaded.
        FusionBridge.Installed = RegisteredMelons.Any(mod => mod.MelonAssembly.Assembly.GetName().Name == "LabFusion");
        Page root = Page.Root.CreatePage("Map Memory", Color.cyan);
        _status = root.CreateFunction("Waiting for a map", Color.white,
            () => LoggerInstance.Msg(_status.ElementName));
        // The toggle writes the preference and saves preferences at once, so the choice outlasts a
        // restart.
        root.CreateBool("Autosave", Color.cyan, _autosave.Value, value =>
        {
            _autosave.Value = value;
            MelonPreferences.Save();
        });
        root.CreateFunction("Save Now", Color.green, () => Save(true));
        root.CreateFunction("Refresh Saved Maps", Color.cyan, RefreshSaves);
        _saves = root.CreatePage("Saved Maps", Color.cyan, 9);
        RefreshSaves();
    }

    public override void OnUpdate()
    {
        if (_map is null || _loading || _switchingMode) return;
        // The mode check runs before the autosave check, so a session change stops saving until
        // the map is reloaded.
        if (_mode != FusionBridge.Mode)
        {
            _switchingMode = true;
            SetStatus("Reload the map for this session");
            return;
        }
        // Save moves _nextSave forward even when it refuses, so there is at most one attempt every
        // 25 seconds.
        if (!_restoring && _autosave.Value && Time.realtimeSinceStartup >= _nextSave) Save();
    }

    public override void OnApplicationQuit()
    {
        if (_autosave.Value) Save();
    }

    /// <summary>
    /// Runs before Load or Reload and returns nothing, so the level change always goes ahead;
    /// guests and levels already unloading are skipped.
    /// </summary>
    private static void BeforeLevelChange()
    {
        if (_mod._loading || FusionBridge.Mode == PlayMode.Guest) return;
        if (_mod._autosave.Value) _mod.Save();
    }

    /// <summary>
    /// Bumping the generation and setting _loading makes every running coroutine fail its next
    /// Current check; tracked objects and links are dropped because they belong to the old scene.
    /// </summary>
    private void LevelUnloaded()
    {
        _generation++;
        _loading = true;
        _restoring = false;
        _map = null;
        _baseline.Clear();
        _scenePools.Clear();
        ConstraintCapture.Links.Clear();
        SetStatus("Waiting for a map");
    }

    private void LevelReady()
    {
        LevelCrate? level = SceneStreamer.Session.Level;
        // With no level or an empty barcode, _map stays null, so saving stays off for this scene.
        if (!level || string.IsNullOrEmpty(level.Barcode.ID)) return;
        _map = level.Barcode.ID;
        _title = level.Title;
        _mode = FusionBridge.Mode;
        _loading = false;
        _restoring = true;
        _blocked = false;
        _deleted = false;
        _switchingMode = false;
        MelonCoroutines.Start(BeginLevel(++_generation));
    }

    /// <summary>
    /// The 1.5-second real-time wait lets the scene settle before the baseline is taken; it ends
    /// early if the level is replaced.
    /// </summary>
    private IEnumerator BeginLevel(int generation)
    {
        float readyAt = Time.realtimeSinceStartup + 1.5f;
        while (Current(generation) && Time.realtimeSinceStartup < readyAt) yield return null;
        if (!Current(generation)) yield break;
        if (_mode == PlayMode.Guest)
        {
            Complete(false, "Only the Fusion host saves");
            yield break;
        }
        IEnumerator restore;
        try
        {
            // The baseline has to be taken before restoring, or restored changes would count as
            // the scene's original state.
            IdentifySceneProps();
            Snapshot? save = _store.Read(_map!, _mode.ToString());
            if (save is null)
            {
                Complete(false, "Ready to save");
                yield break;
            }
            restore = Restore(save, generation);
        }
        catch (Exception error)
        {
            Failed(error);
            yield break;
        }
        // The restore enumerator is stepped by hand because a yield cannot sit inside a try with a
        // catch; each MoveNext is guarded, and the loop stops when the level or mode changes.
        while (Current(generation))
        {
            object current;
            try
            {
                if (!restore.MoveNext()) break;
                current = restore.Current;
            }
            catch (Exception error)
            {
                Failed(error);
                break;
            }
            yield return current;
        }
        (restore as IDisposable)?.Dispose();
    }

    private bool Current(int generation) => generation == _generation && !_loading && _mode == FusionBridge.Mode;

    /// <summary>
    /// Only active, unpooled Poolees outside the player rig that have a scene address count as
    /// scene pools. Rigidbodies, inactive ones included, are kept if they are outside any Poolee or
    /// under one of those scene pools.
    /// </summary>
    private void IdentifySceneProps()
    {
        _baseline.Clear();
        _scenePools.Clear();
        foreach (Poolee pool in UnityEngine.Object.FindObjectsOfType<Poolee>())
        {
            if (!pool || pool.IsInPool || IsPlayer(pool.transform)) continue;
            string? address = SceneAddress.Of(pool.transform);
            if (address is not null) _scenePools[pool.GetInstanceID()] = new(address, pool, pool.ID, Pose.Capture(pool.transform), Vector.Capture(pool.transform.localScale), pool.gameObject.activeSelf);
        }
        foreach (Rigidbody body in UnityEngine.Object.FindObjectsOfType<Rigidbody>(true))
        {
            if (!body || IsPlayer(body.transform)) continue;
            string? address = SceneAddress.Of(body.transform);
            if (address is null) continue;
            Poolee? pool = body.GetComponentInParent<Poolee>(true);
            if (!pool || (!pool.IsInPool && _scenePools.ContainsKey(pool.GetInstanceID())))
                _baseline[body.GetInstanceID()] = new(address, body, pool, pool ? pool!.ID : 0, Body.Capture("", body), body.gameObject.activeSelf);
        }
    }

    /// <summary>
    /// The ID check makes a scene pool that was despawned and reused count as a spawned prop
    /// instead.
    /// </summary>
    private bool IsScenePool(Poolee pool) =>
        _scenePools.TryGetValue(pool.GetInstanceID(), out ScenePool? scene) && scene.Id == pool.ID;

    private static bool IsPlayer(Transform transform) => transform.GetComponentInParent<RigManager>(true) != null;

    /// <summary>
    /// The timer is reset first, so a refused or failed save also waits a full interval. After a
    /// deletion only a manual save writes again.
    /// </summary>
    private void Save(bool manual = false)
    {
        _nextSave = Time.realtimeSinceStartup + SaveInterval;
        if (_map is null || _loading || _restoring || _blocked || _switchingMode ||
            _mode == PlayMode.Guest || _mode != FusionBridge.Mode || (_deleted && !manual))
        {
            if (manual) LoggerInstance.Warning("The current map is unavailable for saving. See the Map Memory status.");
            return;
        }
        try
        {
            Snapshot save = Capture();
            // Checked before the write, so the menu list is rebuilt when a new save file appears.
            bool created = !_store.Exists(save.Map, save.Mode);
            _store.Write(save);
            _deleted = false;
            SetStatus($"Saved {save.Spawned.Count} props and {save.Constraints.Count} links");
            if (manual || created) RefreshSaves();
        }
        catch (Exception error)
        {
            LoggerInstance.Error(error);
            SetStatus("Save failed. See MelonLoader log.");
        }
    }

    private Snapshot Capture()
    {
        var props = new List<SceneProp>();
        foreach (Baseline original in _baseline.Values)
        {
            // A body is missing if it was destroyed or its pool was returned or reused since the
            // baseline.
            if (!original.Body || (original.Pool != null && (original.Pool.IsInPool || original.Pool.ID != original.PoolId)))
            {
                // Bodies under a returned or reused scene pool are skipped here because the scene pool
                // loop below already records the whole pool as removed.
                if (!original.Pool || !_scenePools.ContainsKey(original.Pool!.GetInstanceID()) ||
                    (!original.Pool.IsInPool && original.Pool.ID == original.PoolId))
                    props.Add(new(original.Address, null, false, true, null, null));
                continue;
            }
            Body state = Body.Capture("", original.Body!);
            bool active = original.Body!.gameObject.activeSelf;
            // The thresholds are a squared distance of 0.000001 (1 mm) and 0.1 degrees; a body
            // moved 0.002 gives 0.000004 and counts as changed. Unchanged bodies are not written
            // at all.
            bool changed = active != original.Active ||
                (state.Pose.Position.Value - original.State.Pose.Position.Value).sqrMagnitude > .000001f ||
                Quaternion.Angle(state.Pose.Rotation.Value, original.State.Pose.Rotation.Value) > .1f ||
                state.Kinematic != original.State.Kinematic ||
                state.Constraints != original.State.Constraints;
            if (changed) props.Add(new(original.Address, state, active, false, null, null));
        }
        foreach (ScenePool original in _scenePools.Values)
        {
            Poolee pool = original.Pool;
            // A scene pool counts as removed if destroyed, back in its pool or carrying a
            // different ID.
            if (pool is null || !pool || pool.IsInPool || pool.ID != original.Id)
            {
                props.Add(new(original.Address, null, false, true, null, null));
                continue;
            }
            Pose pose = Pose.Capture(pool.transform);
            Vector scale = Vector.Capture(pool.transform.localScale);
            bool active = pool.gameObject.activeSelf;
            if (active != original.Active || pose != original.Pose || scale != original.Scale)
                props.Add(new(original.Address, null, active, false, pose, scale));
        }
        var spawned = new List<SpawnedProp>();
        var ids = new Dictionary<int, int>();
        foreach (Poolee pool in UnityEngine.Object.FindObjectsOfType<Poolee>())
        {
            // Scene pools, player parts, unaddressable objects and pools with no crate are left
            // out here.
            if (!pool || pool.IsInPool || !pool.SpawnableCrate || IsScenePool(pool) || IsPlayer(pool.transform) ||
                SceneAddress.Of(pool.transform) is null) continue;
            // A prop nested under another Poolee is skipped; its bodies are stored with the outer
            // prop's bodies.
            if (pool.transform.parent != null && pool.transform.parent.GetComponentInParent<Poolee>(true) != null) continue;
            string barcode = pool.SpawnableCrate.Barcode.ID;
            if (string.IsNullOrEmpty(barcode)) continue;
            // Spawn IDs count up from 1 in capture order; the ids map lets link endpoints refer to
            // a prop by that number.
            int id = spawned.Count + 1;
            ids.Add(pool.GetInstanceID(), id);
            var bodies = new List<Body>();
            foreach (Rigidbody body in pool.GetComponentsInChildren<Rigidbody>(true))
                bodies.Add(Body.Capture(SceneAddress.Relative(pool.transform, body.transform), body));
            spawned.Add(new(id, barcode, Pose.Capture(pool.transform), Vector.Capture(pool.transform.localScale), bodies));
        }
        var links = new List<Link>();
        // Iterates over a copy because stale entries are removed from Links inside the loop.
        foreach (var (key, saved) in ConstraintCapture.Links.ToArray())
        {
            // A link is dropped for good when its tracker, other side, joint (if it had one) or
            // either endpoint is gone or inactive.
            if (saved.Tracker == null || saved.Other == null || (saved.HadJoint && saved.Tracker.joint == null) ||
                saved.First == null || saved.Second == null || !saved.First.gameObject.activeInHierarchy || !saved.Second.gameObject.activeInHierarchy)
            {
                ConstraintCapture.Links.Remove(key);
                continue;
            }
            Endpoint? first = CaptureEndpoint(saved.First, ids);
            Endpoint? second = CaptureEndpoint(saved.Second, ids);
            if (first is not null && second is not null) links.Add(saved.Describe(first, second));
        }
        return new(_map!, _title, _mode.ToString(), DateTimeOffset.UtcNow, props, spawned, links, 1);
    }

    /// <summary>
    /// The nearest Poolee above the transform decides the form: a captured spawned prop gives its
    /// spawn ID plus a relative path. A pooled-away or uncaptured spawned prop gives null, as does
    /// the player. Anything else gives its scene address, or null if it has none.
    /// </summary>
    private Endpoint? CaptureEndpoint(Transform transform, Dictionary<int, int> ids)
    {
        if (IsPlayer(transform)) return null;
        Poolee? pool = transform.GetComponentInParent<Poolee>(true);
        if (pool != null && ids.TryGetValue(pool.GetInstanceID(), out int id))
            return new(id, SceneAddress.Relative(pool.transform, transform));
        if (pool != null && (pool.IsInPool || (pool.SpawnableCrate != null && !IsScenePool(pool)))) return null;
        string? address = SceneAddress.Of(transform);
        return address is null ? null : new(null, address);
    }

    /// <summary>
    /// Spawn-ID endpoints resolve against the restored root for that ID, and give null if that prop
    /// was not restored; other endpoints resolve from the scene address.
    /// </summary>
    private static Transform? ResolveEndpoint(Endpoint endpoint, Dictionary<int, Transform?> restored) =>
        endpoint.SpawnId is int id
            ? restored.TryGetValue(id, out Transform? root) && root != null ? SceneAddress.Resolve(root, endpoint.Address) : null
            : SceneAddress.Resolve(endpoint.Address);

    /// <summary>
    /// The spawn runs asynchronously; done is called on completion with the spawned object, or null
    /// if no Poolee came back.
    /// </summary>
    private static void SpawnLocal(Spawnable crate, Pose pose, Action<GameObject?> done)
    {
        UniTask<Poolee> task = AssetSpawner.SpawnAsync(
            crate,
            pose.Position.Value,
            pose.Rotation.Value,
            new Il2CppSystem.Nullable<Vector3>(Vector3.zero) { hasValue = false },
            null,
            false,
            new Il2CppSystem.Nullable<int>(0) { hasValue = false },
            null,
            null,
            null);
        UniTask<Poolee>.Awaiter awaiter = task.GetAwaiter();
        awaiter.OnCompleted(() =>
        {
            Poolee pool = awaiter.GetResult();
            done(pool ? pool.gameObject : null);
        });
    }

    /// <summary>
    /// Ends the restore phase and pushes the next autosave a full interval away, so no save happens
    /// right after loading.
    /// </summary>
    private void Complete(bool blocked, string status)
    {
        _restoring = false;
        _blocked = blocked;
        _nextSave = Time.realtimeSinceStartup + SaveInterval;
        SetStatus(status);
    }

    private void Failed(Exception error)
    {
        LoggerInstance.Error(error);
        // Blocking keeps a partly restored scene from overwriting the save on disk.
        Complete(true, "Restore failed. Save kept.");
    }

    private void SetStatus(string status)
    {
        // The status element is created in OnLateInitializeMelon, so earlier calls are ignored.
        if (_status is not null) _status.ElementName = status;
    }

    private void RefreshSaves()
    {
        if (_saves is null) return;
        // Subpages are emptied before the page itself, and the list is rebuilt newest first.
        foreach (Page page in _saves.IndexPages) page.RemoveAll();
        _saves.RemoveAll();
        foreach (Snapshot save in _store.List().OrderByDescending(save => save.SavedAt))
        {
            Page page = _saves.CreatePage($"{save.Title} ({save.Mode})", Color.white);
            page.CreateFunction(save.SavedAt.LocalDateTime.ToString("g"), Color.gray, delegate { });
            page.CreatePage("Delete Save", Color.red).CreateFunction("Confirm Delete", Color.red,
                () => Delete(save));
        }
    }

    private void Delete(Snapshot save)
    {
        // Deleting the save for the map and mode being restored is refused until the restore is
        // finished.
        if (_restoring && _map == save.Map && _mode.ToString() == save.Mode)
        {
            SetStatus("Wait for the current restore to finish");
            return;
        }
        try
        {
            if (!_store.Delete(save.Map, save.Mode)) return;
            // For the current map, _deleted stops autosave from writing it again, and clearing
            // _blocked lets a manual save work after a failed restore.
            if (_map == save.Map && _mode.ToString() == save.Mode)
            {
                _deleted = true;
                _blocked = false;
            }
            SetStatus("Deleted " + save.Title);
            RefreshSaves();
            // Reopens the rebuilt list, since the page the delete came from has been removed.
            Menu.OpenPage(_saves);
        }
        catch (Exception error)
        {
            LoggerInstance.Error(error);
            SetStatus("Delete failed. See MelonLoader log.");
        }
    }
}
