/*
 * Saves a changed level, loads the same level again and checks that every kind of change comes
 * back. The second test checks that a save file that cannot be parsed is left as it is.
 */
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using StandIn;
using UnityEngine;
using Xunit;

namespace MapMemory.Tests;

public class RestoreTests
{
    [Fact]
    public void TheSameLevelGetsBackWhatThePlayerChanged()
    {
        string[] level = ["Shelf/Box", "Shelf/Ball", "Lamp", "Cart=Crate.Cart"];
        Game.Load("restore", level);
        Host.Find("Shelf/Box")!.position = new(1, 2, 3);
        Host.Find("Shelf/Ball")!.gameObject.SetActive(false);
        Host.Destroy(Host.Find("Lamp")!);
        Host.Destroy(Host.Find("Cart")!);
        Transform cube = Host.Spawn("Crate.Cube", new(0, 1, 0)).transform;
        cube.GetChild(0).position = new(5, 1, 0);
        Host.Constrain(Host.Find("Shelf/Box")!, cube);
        Host.Press("Map Memory/Save Now");

        // Loading the same map name with the same props starts the restore.
        Game.Load("restore", level);

        // The four scene props are the moved Box, the hidden Ball, and the destroyed Lamp and
        // Cart.
        Assert.Equal("Restored 4 scene props, 1 props and 1 links", Game.Status);
        Transform box = Host.Find("Shelf/Box")!;
        Assert.Equal("(1.00, 2.00, 3.00)", box.position.ToString());
        Assert.False(Host.Find("Shelf/Ball")!.gameObject.activeSelf);
        Assert.Null(Host.Find("Lamp"));
        // Cart, a pooled prop, is put back in its pool rather than destroyed.
        Assert.True(Host.Find("Cart")!.GetComponent<Poolee>()!.IsInPool);
        Poolee restored = Object.FindObjectsOfType<Poolee>().Single(pool => pool.SpawnableCrate.Barcode.ID == "Crate.Cube");
        Assert.Equal("(5.00, 1.00, 0.00)", restored.transform.GetChild(0).position.ToString());
        Assert.Same(restored.gameObject, box.GetComponent<ConstraintTracker>()!.otherTracker.gameObject);
        Assert.Single(Object.FindObjectsOfType<Constrainer>());
    }

    [Fact]
    public void ASaveThatCantBeReadIsKept()
    {
        // Save files are named map.mode.json under UserData/MapMemory.
        string file = Path.Combine("UserData", "MapMemory", "broken.Solo.json");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        File.WriteAllText(file, "{ broken");
        Game.Load("broken", "Box");
        Assert.Equal("Restore failed. Save kept.", Game.Status);

        Host.Find("Box")!.position = new(1, 0, 0);
        Host.Press("Map Memory/Save Now");
        // Saving over an unreadable file leaves its text unchanged.
        Assert.Equal("{ broken", File.ReadAllText(file));
    }
}
