using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapMemory.Tests;

/// <summary>
/// The mod and the LabFusion stand-in, loaded once for all tests as the game loads them, with
/// UserData in a folder of their own.
/// </summary>
internal static class Game
{
    static Game()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("mapmemory").FullName);
        Host.Start(typeof(MapMemoryMod).Assembly, typeof(LabFusion.Network.NetworkInfo).Assembly);
    }

    public static SaveStore Store { get; } = new(Path.Combine("UserData", "MapMemory"));
    public static Page Menu => (Page)Page.Root.Elements.Single(element => element.ElementName == "Map Memory");
    public static string Status => Menu.Elements[0].ElementName;
    public static List<Element> Saves => ((Page)Menu.Elements[^1]).Elements;

    /// <summary>Loads a level, with its title the same as its barcode, and waits until the mod is done with it.</summary>
    public static void Load(string barcode, params string[] objects)
    {
        Host.Load(barcode, barcode, objects);
        Host.Wait(2);
    }
}
