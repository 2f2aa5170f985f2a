// The running game's own part, which the tests and the example play: MelonLoader loading the melons,
// the frames, level loads, the menu and the player's hands. It stands in for the game itself and is no
// real API.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace StandIn;

public static class Host
{
    /// <summary>One frame at 30 frames a second.</summary>
    public const float Frame = 1 / 30f;

    /// <summary>
    /// Loads each melon by its MelonInfo, patches its assembly and initializes it, as MelonLoader does,
    /// then late-initializes them all.
    /// </summary>
    public static void Start(params Assembly[] assemblies)
    {
        foreach (Assembly assembly in assemblies)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>()!;
            var melon = (MelonBase)Activator.CreateInstance(info.SystemType)!;
            melon.MelonAssembly = new(assembly);
            melon.LoggerInstance = new(info.Name);
            melon.HarmonyInstance = new(info.Name);
            melon.HarmonyInstance.PatchAll(assembly);
            MelonBase.RegisteredMelons.Add(melon);
            melon.OnInitializeMelon();
        }
        foreach (MelonBase melon in MelonBase.RegisteredMelons) melon.OnLateInitializeMelon();
    }

    /// <summary>Runs that many seconds of frames: time, each melon's OnUpdate, the coroutines, the end of the frame.</summary>
    public static void Wait(float seconds)
    {
        for (int frame = 0; frame < seconds / Frame; frame++)
        {
            Time.realtimeSinceStartup += Frame;
            foreach (MelonBase melon in MelonBase.RegisteredMelons) melon.OnUpdate();
            foreach (IEnumerator routine in MelonCoroutines.Running.ToArray())
                if (!routine.MoveNext()) MelonCoroutines.Running.Remove(routine);
            Object.EndFrame();
        }
    }

    public static void Quit()
    {
        foreach (MelonBase melon in MelonBase.RegisteredMelons) melon.OnApplicationQuit();
    }

    /// <summary>The game loads a level through SceneStreamer: see it for what the objects may be.</summary>
    public static void Load(string barcode, string title, params string[] objects)
    {
        SceneStreamer.Levels[barcode] = new LevelCrate { Barcode = new(barcode), Title = title, Objects = objects };
        SceneStreamer.Load(new Barcode(barcode), new Barcode(""));
    }

    /// <summary>The object at a path of names from a scene root, or null.</summary>
    public static Transform? Find(string path)
    {
        string[] names = path.Split('/');
        foreach (Scene scene in SceneManager.Scenes)
        {
            Transform? at = scene.Roots.FirstOrDefault(root => root && root.name == names[0]);
            foreach (string name in names.Skip(1)) at = at?.Children.FirstOrDefault(child => child && child.name == name);
            if (at) return at;
        }
        return null;
    }

    public static GameObject Spawn(string crate, Vector3 position) =>
        AssetSpawner.SpawnAsync(new Spawnable { crateRef = new(crate) }, position, Quaternion.identity).Result.gameObject;

    /// <summary>A pooled prop goes back to its pool; anything else is destroyed.</summary>
    public static void Destroy(Transform target)
    {
        if (target.GetComponent<Poolee>() is Poolee pool) pool.Despawn();
        else Object.Destroy(target.gameObject);
    }

    /// <summary>The Constrainer on the player's rig joins two objects.</summary>
    public static void Constrain(Transform first, Transform second)
    {
        Constrainer tool = Object.FindObjectsOfType<RigManager>()[0].GetComponentsInChildren<Constrainer>()[0];
        tool.mode = Constrainer.ConstraintMode.Weld;
        (tool._gO1, tool._gO2, tool._point1, tool._point2) = (first.gameObject, second.gameObject, first.position, second.position);
        tool.PrimaryButtonUp();
    }

    /// <summary>Presses the menu element at a path of names from the root page: a function runs, a toggle flips.</summary>
    public static void Press(string path)
    {
        Element element = Page.Root;
        foreach (string name in path.Split('/')) element = ((Page)element).Elements.First(child => child.ElementName == name);
        if (element is FunctionElement function) function.Action();
        if (element is BoolElement toggle) toggle.Changed(toggle.Value = !toggle.Value);
    }
}
