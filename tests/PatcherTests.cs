/*
 * Tests the PandoraCompatPatcher Patcher on the game assembly beside the test binaries. Each test
 * reads the assembly with Mono.Cecil and patches it, and most then load the patched image and call
 * its members by reflection. They check that the older overloads forward to the newer methods, and
 * that patching twice or without a target adds nothing. They also check that name-only AccessTools
 * lookups return the newer overload, while typed lookups and ordinary overloads behave as before.
 * The tests run one at a time because they share the Patcher's static setup and GameObject.All.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil;
using PandoraCompatPatcher;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PatcherTests
{
    private class Overloaded
    {
        public void KillPlayer(int cause)
        {
        }

        public void KillPlayer(int cause, bool keepItems)
        {
        }
    }

    /// <summary>
    /// Runs once, before any test in this class uses Patcher.
    /// </summary>
    static PatcherTests()
    {
        Patcher.Initialize();
    }

    private static AssemblyDefinition ReadGame()
    {
        return AssemblyDefinition.ReadAssembly(Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll"));
    }

    // The patched image goes into a context of its own, beside the unpatched game the tests compile against.
    private static Assembly PatchedGame()
    {
        using AssemblyDefinition game = ReadGame();
        Patcher.Patch(game);
        var image = new MemoryStream();
        game.Write(image);
        // Loading from bytes yields types distinct from the game compiled against, so members are
        // reached by name through Field and CallWith.
        return Assembly.Load(image.ToArray());
    }

    private static object Field(object target, string name) => target.GetType().GetField(name).GetValue(target);

    private static object CallWith(object target, string name, params object[] args)
    {
        // Parameter types come from the arguments' runtime types, so (Vector3, bool, int, int,
        // Vector3) selects the older KillPlayer exactly.
        return target.GetType().GetMethod(name, args.Select(a => a.GetType()).ToArray()).Invoke(target, args);
    }

    [Fact]
    public void OlderOverloadsForwardToTheNewerMethods()
    {
        Assembly game = PatchedGame();
        Component enemy = new GameObject("Enemy").AddComponent(game.GetType("EnemyAI"));
        CallWith(enemy, "EnableEnemyMesh", false, true);
        Assert.Equal(new object[] { false, true, false }, new[] { "meshesEnabled", "meshesOverrideDoNotSet", "meshesSkipScanNode" }.Select(f => Field(enemy, f)));

        Component player = new GameObject("Player").AddComponent(game.GetType("GameNetcodeStuff.PlayerControllerB"));
        player.transform.position = new Vector3(1f, 0f, 0f);
        CallWith(player, "KillPlayer", new Vector3(0f, 2f, 0f), true, 3, 1, new Vector3(0f, 0f, 2f));
        // Position (1, 0, 0) plus offset (0, 0, 2) gives (1.0, 0.0, 2.0), and keepItems is
        // forwarded as false.
        Assert.Equal(new object[] { true, 3, "(1.0, 0.0, 2.0)", false }, new[] { "isPlayerDead", "causeOfDeath", "placeOfDeath", "keptItems" }.Select(f => f == "placeOfDeath" ? Field(player, f).ToString() : Field(player, f)));

        // 10 m is within range 20 and 30 m is not; the True result also shows the forwarded mask
        // is nonzero.
        Assert.Equal(true, CallWith(player, "HasLineOfSightToPosition", new Vector3(10f, 0f, 0f), 45f, 20, 2f));
        Assert.Equal(false, CallWith(player, "HasLineOfSightToPosition", new Vector3(30f, 0f, 0f), 45f, 20, 2f));
    }

    [Fact]
    public void PatchAddsNothingTwiceAndNothingWithoutItsTarget()
    {
        using AssemblyDefinition game = ReadGame();
        // With KillPlayer removed, the patcher has no target, so no older KillPlayer may appear.
        game.MainModule.GetType("GameNetcodeStuff.PlayerControllerB").Methods.Remove(game.MainModule.GetType("GameNetcodeStuff.PlayerControllerB").Methods.Single(m => m.Name == "KillPlayer"));
        Patcher.Patch(game);
        Patcher.Patch(game);
        // Two means the newer method plus one older overload, even after the second Patch.
        Assert.Equal(2, game.MainModule.GetType("EnemyAI").Methods.Count(m => m.Name == "EnableEnemyMesh"));
        Assert.Equal(2, game.MainModule.GetType("GameNetcodeStuff.PlayerControllerB").Methods.Count(m => m.Name == "HasLineOfSightToPosition"));
        Assert.DoesNotContain(game.MainModule.GetType("GameNetcodeStuff.PlayerControllerB").Methods, m => m.Name == "KillPlayer");

        using AssemblyDefinition other = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("Other", new Version(1, 0)), "Other", ModuleKind.Dll);
        Patcher.Patch(other);
        // A new assembly holds only its module type, so Single shows that nothing was added.
        Assert.Single(other.MainModule.Types);
    }

    [Fact]
    public void NameOnlyLookupsReturnTheNewerOverload()
    {
        Assembly game = PatchedGame();
        Type player = game.GetType("GameNetcodeStuff.PlayerControllerB");
        Assert.Equal(3, AccessTools.Method(game.GetType("EnemyAI"), "EnableEnemyMesh").GetParameters().Length);
        Assert.Equal(6, AccessTools.DeclaredMethod(player, "KillPlayer").GetParameters().Length);
        Assert.Equal(5, AccessTools.Method(player, "HasLineOfSightToPosition").GetParameters().Length);
    }

    [Fact]
    public void OtherLookupsRunUnchanged()
    {
        Type player = PatchedGame().GetType("GameNetcodeStuff.PlayerControllerB");
        Type[] olderForm = { typeof(Vector3), typeof(bool), typeof(int), typeof(int), typeof(Vector3) };
        Assert.Equal(5, AccessTools.Method(player, "KillPlayer", olderForm).GetParameters().Length);
        Assert.Throws<AmbiguousMatchException>(() => AccessTools.Method(typeof(Overloaded), "KillPlayer"));
    }
}
