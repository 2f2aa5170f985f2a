/*
 * Checks each job of the Map Memory mod end to end. A test loads a level through Game or Host;
 * moves, hides, spawns, destroys or joins objects; presses menu paths; and waits seconds. It then
 * reads the result back from Game.Status, Game.Store, the menu and the log. The menu, Harmony
 * patches, preferences file, MessageRelay.Sent and NetworkInfo flags are static and shared by all
 * tests, so a test that turns a setting or flag off puts it back in a finally block. Saves are
 * looked up by map name (the first argument of Game.Load) and by a mode, Solo or Fusion.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using LabFusion.Marrow.Messages;
using LabFusion.Network;
using LabFusion.RPC;
using MelonLoader;
using StandIn;
using UnityEngine;
using Xunit;

namespace MapMemory.Tests;

/// <summary>One test a job, each through the mod as the stand-in host loaded it.</summary>
public class JobTests
{
    [Fact]
    public void LoadingPatchesTheLevelChangesAndTheConstrainerAndBuildsThePage()
    {
        // The first element is the status line, so it is skipped.
        Assert.Equal(["Autosave", "Save Now", "Refresh Saved Maps", "Saved Maps"], Game.Menu.Elements.Skip(1).Select(element => element.ElementName));
        // Names are sorted so that patch order does not matter; Load appears twice because two
        // SceneStreamer methods of that name are patched.
        Assert.Equal(["Constrainer.PrimaryButtonUp", "SceneStreamer.Load", "SceneStreamer.Load", "SceneStreamer.Reload"],
            Harmony.GetAllPatchedMethods().Select(method => $"{method.DeclaringType!.Name}.{method.Name}").Order());
    }

    [Fact]
    public void SaveNowWritesWhatChangedButNotJitterOrThePlayer()
    {
        Game.Load("save", "Shelf/Box", "Shelf/Ball", "Cart=Crate.Cart");
        Transform box = Host.Find("Shelf/Box")!, cart = Host.Find("Cart")!, ball = Host.Find("Shelf/Ball")!;
        box.position = new(0, 1, 0);
        cart.localScale = new(2, 2, 2);
        // A turn of 0.0008 rad about y (y = sin 0.0004, w = cos 0.0004) and a shift of 0.0009 are
        // small enough that the ball is left out of the save, as the moved player is.
        ball.SetPositionAndRotation(new(.0009f, 0, 0), new(0, MathF.Sin(.0008f / 2), 0, MathF.Cos(.0008f / 2)));
        Host.Find("Player/Body")!.position = new(3, 0, 0);
        Transform cube = Host.Spawn("Crate.Cube", new(0, 1, 0)).transform;
        cube.GetChild(0).position = new(1, 1, 0);
        Host.Constrain(box, cube);
        Host.Press("Map Memory/Save Now");

        // Counts one spawned prop (the cube) and one link; the changes to box and cart are not
        // part of this count.
        Assert.Equal("Saved 1 props and 1 links", Game.Status);
        Snapshot save = Game.Store.Read("save", "Solo")!;
        Assert.Equal([box, cart], save.Scene.Select(prop => SceneAddress.Resolve(prop.Address)));
        Assert.Equal([true, false], save.Scene.Select(prop => prop.State is not null));
        // The cube's root body has the empty path and its child has the other path.
        Assert.Equal(["", "0:UGFydA=="], Assert.Single(save.Spawned).Bodies.Select(body => body.Path));
        // The second end of the link is spawned prop 1 at its root body.
        Assert.Equal(new Endpoint(1, ""), Assert.Single(save.Constraints).Second);
    }

    [Fact]
    public void AutosaveEvery25SecondsWhileOnAndBeforeALevelChange()
    {
        Game.Load("autosave", "Box");
        Host.Find("Box")!.position = new(1, 0, 0);
        Host.Wait(24);
        // The first autosave comes between 24 and 26 seconds after the change.
        Assert.False(Game.Store.Exists("autosave", "Solo"));
        Host.Wait(2);
        Assert.True(Game.Store.Exists("autosave", "Solo"));

        Host.Press("Map Memory/Autosave");
        try
        {
            // Pressing the toggle writes the preference to the file at once.
            Assert.Contains("MapMemory.AutoSave = False", File.ReadAllText(Path.Combine("UserData", "MelonPreferences.cfg")));
            Game.Store.Delete("autosave", "Solo");
            Host.Wait(26);
            Game.Load("elsewhere");
            // With autosave off, neither waiting nor leaving the level writes a save.
            Assert.False(Game.Store.Exists("autosave", "Solo"));
        }
        finally
        {
            // Turns autosave back on even if an assertion failed, because the preference is shared
            // with other tests.
            Host.Press("Map Memory/Autosave");
        }

        Game.Load("next");
        // With autosave on again, leaving elsewhere for next saves elsewhere first.
        Assert.True(Game.Store.Exists("elsewhere", "Solo"));
    }

    [Fact]
    public void AConstrainerPressIsRecordedOnceAndDroppedWithAnEnd()
    {
        Game.Load("capture", "Box", "Ball");
        Host.Constrain(Host.Find("Box")!, Host.Find("Ball")!);
        Assert.Single(ConstraintCapture.Links);
        Host.Press("Map Memory/Save Now");
        Assert.Single(Game.Store.Read("capture", "Solo")!.Constraints);

        Host.Destroy(Host.Find("Ball")!);
        Host.Press("Map Memory/Save Now");
        Assert.Empty(Game.Store.Read("capture", "Solo")!.Constraints);
        // Once the ball is gone, the next save drops the link both from the file and from
        // ConstraintCapture.Links.
        Assert.Empty(ConstraintCapture.Links);
    }

    [Fact]
    public void SavedMapsListNewestFirstAndDeleteOnConfirm()
    {
        Game.Load("older", "Box");
        Host.Press("Map Memory/Save Now");
        Game.Load("newer", "Box");
        Host.Press("Map Memory/Save Now");
        string[] saves = Game.Saves.Select(element => element.ElementName).ToArray();
        Assert.True(Array.IndexOf(saves, "newer (Solo)") is int newer and >= 0 && newer < Array.IndexOf(saves, "older (Solo)"));

        // Loading a map that has a save starts a restore, and a delete pressed while it runs is
        // refused, so the file stays.
        Host.Load("older", "older", "Box");
        Host.Press("Map Memory/Saved Maps/older (Solo)/Delete Save/Confirm Delete");
        Assert.Equal("Wait for the current restore to finish", Game.Status);
        Assert.True(Game.Store.Exists("older", "Solo"));

        // After two seconds the restore is over, so the delete goes through.
        Host.Wait(2);
        Host.Press("Map Memory/Saved Maps/older (Solo)/Delete Save/Confirm Delete");
        Assert.DoesNotContain(Game.Saves, element => element.ElementName == "older (Solo)");
        Host.Wait(26);
        // Autosave does not bring the deleted save back, but Save Now does.
        Assert.False(Game.Store.Exists("older", "Solo"));
        Host.Press("Map Memory/Save Now");
        Assert.True(Game.Store.Exists("older", "Solo"));
    }

    [Fact]
    public void PressingTheStatusLogsIt()
    {
        Game.Load("status");
        Host.Press("Map Memory/Ready to save");
        // Pressing the status element logs its text under the mod's name.
        Assert.Equal("[Map Memory] Ready to save", MelonLogger.Lines[^1]);
    }

    [Fact]
    public void FusionGuestsNeverSaveAndTheHostRestoresOverTheNetwork()
    {
        try
        {
            (NetworkInfo.HasServer, NetworkInfo.IsHost) = (true, false);
            Game.Load("guest", "Box");
            Assert.Equal("Only the Fusion host saves", Game.Status);
            Host.Press("Map Memory/Save Now");
            Host.Wait(26);
            // For a guest, neither Save Now nor 26 seconds of autosave writes anything for this
            // map.
            Assert.DoesNotContain(Game.Store.List(), save => save.Map == "guest");

            NetworkInfo.IsHost = true;
            Game.Load("host", "Box");
            Host.Constrain(Host.Find("Box")!, Host.Spawn("Crate.Cube", new(0, 1, 0)).transform);
            Host.Press("Map Memory/Save Now");
            // Cleared so that the two messages read below come from this restore.
            MessageRelay.Sent.Clear();
            Game.Load("host", "Box");
            Assert.Equal("Restored 0 scene props, 1 props and 1 links", Game.Status);
            // The spawn request is sent before the constraint that uses the spawned cube.
            Assert.IsType<NetworkAssetSpawner.SpawnRequestInfo>(MessageRelay.Sent[0]);
            Assert.Same(Host.Find("Box")!.gameObject, Assert.IsType<ConstraintCreateData>(MessageRelay.Sent[1]).Points.go1);

            NetworkInfo.HasServer = false;
            Host.Wait(1);
            NetworkInfo.HasServer = true;
            Game.Store.Delete("host", "Fusion");
            Host.Wait(26);
            // After the server drops and comes back, the mod asks for a reload and autosave writes
            // nothing.
            Assert.Equal("Reload the map for this session", Game.Status);
            Assert.False(Game.Store.Exists("host", "Fusion"));
        }
        finally
        {
            (NetworkInfo.HasServer, NetworkInfo.IsHost) = (false, false);
        }
    }
}
