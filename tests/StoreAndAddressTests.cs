/*
 * Unit tests that call SaveStore and SceneAddress directly, without the host: the store works on a
 * fresh temporary directory, and the addresses on scenes and objects made directly through
 * SceneManager and GameObject.
 */
using System;
using System.IO;
using System.Text.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MapMemory.Tests;

public class SaveStoreTests
{
    [Fact]
    public void KeepsOneFilePerMapAndMode()
    {
        // A fresh temporary directory, so List sees only the saves written here.
        var store = new SaveStore(Directory.CreateTempSubdirectory().FullName);
        var pose = new Pose(new Vector(1, 2, 3), new Rotation(0, 0, 0, 1));
        var save = new Snapshot("Park", "Park", "Solo", DateTimeOffset.UtcNow,
            [new SceneProp("a", null, false, true, null, null)],
            [new SpawnedProp(1, "Crate", pose, new Vector(1, 1, 1), [new Body("", pose, pose.Position, pose.Position, true, 2)])],
            [new Link(new Endpoint(null, "a"), new Endpoint(1, ""), 1, pose.Position, pose.Position, pose.Position, pose.Position, pose, pose)]);
        store.Write(save);
        // Same map but another mode gives a second file, so List counts two.
        store.Write(save with { Mode = "Fusion" });

        Assert.Null(store.Read("Lab", "Solo"));
        // Compared as JSON because record equality compares the arrays inside by reference.
        Assert.Equal(JsonSerializer.Serialize(save), JsonSerializer.Serialize(store.Read("Park", "Solo")));
        Assert.Equal(2, store.List().Count);
        Assert.True(store.Delete("Park", "Solo"));
        // A second delete of the same save returns false.
        Assert.False(store.Delete("Park", "Solo"));
        Assert.Equal("Fusion", Assert.Single(store.List()).Mode);
    }
}

public class SceneAddressTests
{
    [Fact]
    public void ResolvesBackAlsoWhenTwoScenesShareAKey()
    {
        SceneManager.CreateScene("Park", "Levels/Park");
        Transform first = Box();
        // Same name and path as the first scene; only the scene object differs, yet each address
        // resolves to its own box.
        SceneManager.CreateScene("Park", "Levels/Park");
        Transform second = Box();

        Assert.NotEqual(SceneAddress.Of(first), SceneAddress.Of(second));
        Assert.Same(first, SceneAddress.Resolve(SceneAddress.Of(first)));
        Assert.Same(second, SceneAddress.Resolve(SceneAddress.Of(second)));
    }

    [Fact]
    public void ARenamedOrMovedChildNoLongerResolves()
    {
        SceneManager.CreateScene("Lab", "Levels/Lab");
        Transform box = Box();
        string address = SceneAddress.Of(box);
        // A rename makes the address fail, and naming the box back makes it resolve again.
        box.name = "Crate";
        Assert.Null(SceneAddress.Resolve(address));

        box.name = "Box";
        Assert.Same(box, SceneAddress.Resolve(address));
        Transform shelf = box.parent!;
        new GameObject("Ball").transform.parent = shelf;
        // Detaching and reattaching appends the box after Ball, so its index under Shelf goes from
        // 0 to 1 and the old address no longer resolves.
        box.parent = null;
        box.parent = shelf;
        Assert.Null(SceneAddress.Resolve(address));
    }

    /// <summary>
    /// Makes Box, then Shelf, and puts Box under Shelf, all in the scene created last.
    /// </summary>
    private static Transform Box()
    {
        var box = new GameObject("Box");
        box.transform.parent = new GameObject("Shelf").transform;
        return box.transform;
    }
}
