// The example host: it loads the mod (with --fusion, the LabFusion stand-in too) through the MelonLoader
// stand-in, then plays the game and the player from commands on standard input, one a line, and prints
// what happened. See the README for the commands.
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SceneStreaming;
using LabFusion.Marrow.Messages;
using LabFusion.Network;
using LabFusion.RPC;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;

// Any argument equal to --fusion turns this on; without it the fusion command falls through to
// Unknown command, and list prints no sent messages.
bool fusion = args.Contains("--fusion");
// With fusion, the assembly that holds NetworkInfo is loaded alongside the mod's own.
Host.Start(fusion ? [typeof(MapMemory.MapMemoryMod).Assembly, typeof(NetworkInfo).Assembly] : [typeof(MapMemory.MapMemoryMod).Assembly]);
// Single and the cast throw, ending the host before any command is read, unless the mod added
// exactly one root element named Map Memory and that element is a Page.
Page menu = (Page)Page.Root.Elements.Single(element => element.ElementName == "Map Memory");
// Holds the last status printed; because it starts empty, the first non-empty status is printed
// after the first line is read.
string status = "";
// Lines are trimmed, so padded lines work; end of input or a quit line ends the loop.
for (string? line; (line = Console.ReadLine()?.Trim()) is not null && line != "quit";)
{
    // Empty entries are dropped, so runs of spaces make no empty words, and a blank line gives no
    // words at all, which FirstOrDefault turns into null.
    string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (word.FirstOrDefault())
        {
            case null:
                break;
            case "load":
                // Words from the fourth on become the rest array, so load a b X Y calls
                // Host.Load("a", "b", ["X", "Y"]); fewer than three words throw
                // IndexOutOfRangeException, which is reported below.
                Host.Load(word[1], word[2], word[3..]);
                Console.WriteLine($"Loaded {word[2]}");
                break;
            case "reload":
                if (SceneStreamer.Session.Level is null) throw new InvalidOperationException("No level is loaded");
                SceneStreamer.Reload();
                Console.WriteLine("Reloaded");
                break;
            case "move":
                // The three numbers set the world position, and a word that is not a number throws
                // FormatException; the printed line reads the position back through a second Find.
                Find(word[1]).position = new(float.Parse(word[2]), float.Parse(word[3]), float.Parse(word[4]));
                Console.WriteLine($"Moved {word[1]} to {Find(word[1]).position}");
                break;
            case "hide" or "unhide":
                // Only unhide passes true.
                Find(word[1]).gameObject.SetActive(word[0] == "unhide");
                Console.WriteLine($"{word[1]}: {word[0]}");
                break;
            case "destroy":
                Host.Destroy(Find(word[1]));
                Console.WriteLine($"Destroyed {word[1]}");
                break;
            case "spawn":
                Console.WriteLine("Spawned " + Host.Spawn(word[1], new(float.Parse(word[2]), float.Parse(word[3]), float.Parse(word[4]))).name);
                break;
            case "constrain":
                Host.Constrain(Find(word[1]), Find(word[2]));
                Console.WriteLine($"Constrained {word[1]} to {word[2]}");
                break;
            case "menu" when word.Length == 1:
                Console.WriteLine("Map Memory");
                PrintMenu(menu, "  ");
                break;
            case "menu":
                // Uses the raw line after the five characters of "menu " instead of the words, so
                // names keep their spaces: menu Saved Maps/x presses Map Memory/Saved Maps/x.
                Host.Press("Map Memory/" + line[5..].Trim());
                Console.WriteLine("Pressed " + line[5..].Trim());
                break;
            case "wait":
                Host.Wait(float.Parse(word[1]));
                Console.WriteLine($"Waited {word[1]} s");
                break;
            // Only with --fusion: host sets both flags, join sets only HasServer, leave clears
            // both, and any other word throws InvalidOperationException.
            case "fusion" when fusion:
                (NetworkInfo.HasServer, NetworkInfo.IsHost) = word[1] switch { "host" => (true, true), "join" => (true, false), "leave" => (false, false), _ => throw new InvalidOperationException("fusion takes host, join or leave") };
                Console.WriteLine($"Fusion: {word[1]}");
                break;
            case "list":
                // Prints every root of every scene, in scene order, together with all its
                // descendants.
                foreach (GameObject root in Enumerable.Range(0, SceneManager.sceneCount).SelectMany(index => SceneManager.GetSceneAt(index).GetRootGameObjects()))
                    PrintObject(root.transform);
                // Sent is not cleared here, so each list repeats every message sent so far.
                if (fusion) foreach (object sent in MessageRelay.Sent) Console.WriteLine("Sent to clients: " + Describe(sent));
                break;
            default:
                Console.WriteLine("Unknown command: " + line);
                break;
        }
    }
    catch (Exception error) when (error is FormatException or IndexOutOfRangeException or ArgumentException or InvalidOperationException or InvalidCastException or KeyNotFoundException)
    {
        // Only the exception types in the filter become a Can't line; any other leaves the loop
        // uncaught, so Host.Quit is not reached.
        Console.WriteLine("Can't: " + error.Message);
    }
    // The menu's first element is read as the status after every line, including failed ones, and
    // printed only when its name has changed.
    if (menu.Elements[0].ElementName != status) Console.WriteLine("Status: " + (status = menu.Elements[0].ElementName));
}
Host.Quit();

// Turns a missing object into InvalidOperationException, so the catch prints No object followed by
// the path.
static Transform Find(string path) => Host.Find(path) ?? throw new InvalidOperationException("No object " + path);

// Joins names from the root down with slashes, so Box under Shelf gives Shelf/Box; the parent is
// tested with Unity's bool, so a destroyed parent ends the path.
static string PathOf(Transform transform) => transform.parent ? PathOf(transform.parent!) + "/" + transform.name : transform.name;

static void PrintObject(Transform transform)
{
    // A destroyed object that is still in the tree is skipped together with its children.
    if (!transform) return;
    Poolee? pool = transform.GetComponent<Poolee>();
    // A pooled object reads pooled whatever its active flag; otherwise activeSelf is shown, so a
    // child under a hidden parent still reads active.
    string state = pool && pool!.IsInPool ? "pooled" : transform.gameObject.activeSelf ? "active" : "hidden";
    // Adds one joined-to note for each ConstraintTracker, naming the object its otherTracker sits
    // on.
    string partners = string.Concat(transform.GetComponents<ConstraintTracker>().Select(tracker => ", joined to " + PathOf(tracker.otherTracker.transform)));
    Console.WriteLine($"{PathOf(transform)} at {transform.position}, scale {transform.localScale}, {state}{partners}");
    for (int index = 0; index < transform.childCount; index++) PrintObject(transform.GetChild(index));
}

static void PrintMenu(Page page, string indent)
{
    foreach (Element element in page.Elements)
    {
        Console.WriteLine(indent + element.ElementName + (element is BoolElement toggle ? (toggle.Value ? ": on" : ": off") : ""));
        if (element is Page inner) PrintMenu(inner, indent + "  ");
    }
}

// Constraint and spawn messages are described by paths and barcode; any other message falls back
// to ToString.
static string Describe(object sent) => sent switch
{
    ConstraintCreateData link => $"constraint {PathOf(link.Points.go1.transform)} to {PathOf(link.Points.go2.transform)}",
    NetworkAssetSpawner.SpawnRequestInfo spawn => $"spawn {spawn.Spawnable.crateRef.Barcode.ID} at {spawn.Position}",
    _ => sent.ToString()!,
};
