using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MapMemory;

/// <summary>
/// A scene-object address: a scene key, the ordinal among loaded scenes sharing that key, and a sibling-indexed path to the transform.
/// </summary>
internal static class SceneAddress
{
    /// <summary>
    /// Build the address of a transform, or null when it lives outside a loaded scene.
    /// </summary>
    public static string Of(Transform transform)
    {
        Scene scene = transform.gameObject.scene;
        // An object in an invalid, unloaded or DontDestroyOnLoad scene gets no address.
        if (!scene.IsValid() || !scene.isLoaded || scene.name == "DontDestroyOnLoad")
        {
            return null;
        }

        // The ordinal counts earlier scenes with the same key, whether loaded or not, so it
        // matches the counting in Resolve. With scenes A, B, A, an object in the second A gets
        // ordinal 1.
        int index = 0;
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            Scene other = SceneManager.GetSceneAt(i);
            if (other.handle == scene.handle)
            {
                return $"{SceneKey(scene)}:{index}/{Relative(null, transform)}";
            }

            if (SceneKey(other) == SceneKey(scene))
            {
                index++;
            }
        }

        return null;
    }

    /// <summary>
    /// Walk the object relative to the starting point to where it resides within the scene.
    /// </summary>
    public static string Relative(Transform root, Transform child)
    {
        // Pushing while walking up and then joining gives the path root-first. With a null root,
        // the walk stops at the scene root.
        var parts = new Stack<string>();
        for (Transform t = child; t != null && t != root; t = t.parent)
        {
            parts.Push($"{t.GetSiblingIndex()}:{Encode(t.name)}");
        }

        return string.Join("/", parts);
    }

    /// <summary>
    /// Retrieve a transform based on its relative path within the scene, based on a provided context.
    /// </summary>
    public static Transform Resolve(string address)
    {
        // A scene key is Base64 with '/' turned into '_', so the first slash always ends the scene
        // context.
        int slash = address.IndexOf('/');
        if (slash < 0)
        {
            return null;
        }

        string context = address.Substring(0, slash);
        var index = new Dictionary<string, int>();
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            Scene scene = SceneManager.GetSceneAt(i);
            string key = SceneKey(scene);
            // Ordinals are counted before the load check, so they line up with those assigned in
            // Of. The first scene with a key gets 0.
            index.TryGetValue(key, out int ordinal);
            index[key] = ordinal + 1;
            if (!scene.isLoaded || context != $"{key}:{ordinal}")
            {
                continue;
            }

            string[] parts = address.Substring(slash + 1).Split('/');
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                // The first part is matched against the scene roots. Its sibling index is the
                // root's position among them.
                if (Matches(root.transform, parts[0]))
                {
                    return Walk(root.transform, parts.Skip(1));
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Empty entries are dropped, so an empty path, such as the one Relative(root, root) returns,
    /// resolves to root itself.
    /// </summary>
    public static Transform Resolve(Transform root, string address) =>
        Walk(root, address.Split('/', StringSplitOptions.RemoveEmptyEntries));

    private static Transform Walk(Transform current, IEnumerable<string> parts)
    {
        foreach (string part in parts)
        {
            // Base64 never contains ':', so the first colon separates the sibling index from the
            // encoded name.
            int colon = part.IndexOf(':');
            if (colon < 0 || !int.TryParse(part.Substring(0, colon), out int expected) ||
                expected < 0 || expected >= current.childCount)
            {
                return null;
            }

            current = current.GetChild(expected);
            // Both index and name must match, so a reordered or renamed child yields null rather
            // than a different object.
            if (!Matches(current, part))
            {
                return null;
            }
        }

        return current;
    }

    private static bool Matches(Transform t, string part) =>
        part == $"{t.GetSiblingIndex()}:{Encode(t.name)}";
    private static string SceneKey(Scene scene) => Encode($"{scene.path}|{scene.name}");
    private static string Encode(string name) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(name)).Replace('/', '_');
}
