using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace MapMemory;

public sealed partial class MapMemoryMod
{
    /// <summary>
    /// Puts a save back into the map that was just identified: scene props first, then spawned props,
    /// then the links between them, which need both. It yields while it waits, so BeginLevel stops it
    /// when the level or mode changes.
    /// </summary>
    private IEnumerator Restore(Snapshot save, int generation)
    {
        int scene = 0;
        foreach (SceneProp prop in save.Scene)
        {
            // An address that no longer resolves is skipped, as the map may have changed since.
            Transform? target = SceneAddress.Resolve(prop.Address);
            if (target is null) continue;
            scene++;
            if (prop.Removed)
            {
                Poolee? pool = target.GetComponent<Poolee>();
                if (pool && IsScenePool(pool!)) pool!.Despawn();
                else UnityEngine.Object.Destroy(target.gameObject);
                continue;
            }
            if (prop.State is not null) prop.State.Apply(target.GetComponent<Rigidbody>()!);
            prop.Pose?.Apply(target);
            if (prop.Scale is not null) target.localScale = prop.Scale.Value;
            target.gameObject.SetActive(prop.Active);
        }

        bool fusion = _mode == PlayMode.Fusion;
        var restored = new Dictionary<int, Transform?>();
        foreach (SpawnedProp prop in save.Spawned)
        {
            while (fusion && !FusionBridge.Ready(false)) yield return null;
            GameObject? root = null;
            bool done = false;
            Action<GameObject?> spawned = result => (root, done) = (result, true);
            if (fusion) FusionBridge.Spawn(Crate(prop.Barcode), prop.Pose, spawned);
            else SpawnLocal(Crate(prop.Barcode), prop.Pose, spawned);
            while (!done) yield return null;
            if (!root) continue;
            root!.transform.localScale = prop.Scale.Value;
            foreach (Body body in prop.Bodies)
            {
                Rigidbody? part = SceneAddress.Resolve(root.transform, body.Path)?.GetComponent<Rigidbody>();
                if (part) body.Apply(part!);
            }
            restored[prop.Id] = root.transform;
        }

        int links = 0;
        if (save.Constraints.Count > 0)
        {
            while (fusion && !FusionBridge.Ready(true)) yield return null;
            GameObject? tool = null;
            bool done = false;
            SpawnLocal(Crate(ConstrainerBarcode), save.Constraints[0].CreationPose1, result => (tool, done) = (result, true));
            while (!done) yield return null;
            try
            {
                foreach (Link link in save.Constraints)
                {
                    Transform? first = ResolveEndpoint(link.First, restored);
                    Transform? second = ResolveEndpoint(link.Second, restored);
                    if (first is null || second is null) continue;
                    ConstraintCapture.Restore(tool!.GetComponent<Constrainer>()!, first, second, link);
                    if (fusion) FusionBridge.CreateLink(first, second, link);
                    links++;
                }
            }
            finally
            {
                // The tool goes back to its pool, so that it is never saved as a spawned prop.
                if (tool) tool!.GetComponent<Poolee>()!.Despawn();
            }
        }
        Complete(false, $"Restored {scene} scene props, {restored.Count} props and {links} links");
    }

    private static Spawnable Crate(string barcode) => new() { crateRef = new SpawnableCrateReference(barcode) };
}
