using System;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        // Main names no game type, so the game assembly is first loaded after the preloader.
        Host.Preload(System.IO.Path.Combine(AppContext.BaseDirectory, "Managed"));
        ShowCompatibility();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowCompatibility()
    {
        Console.WriteLine("A mod built against the older game calls:");
        var enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
        CallOlderForm(enemy, "EnableEnemyMesh", false, true);
        Console.WriteLine($"  EnableEnemyMesh(false, true): meshes enabled {enemy.meshesEnabled}, overrideDoNotSet {enemy.meshesOverrideDoNotSet}, skipScanNode {enemy.meshesSkipScanNode}");

        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        CallOlderForm(player, "KillPlayer", new Vector3(0f, 1f, 0f), true, 3, 0, new Vector3(0f, 0f, 2f));
        Console.WriteLine($"  KillPlayer(velocity, true, 3, 0, (0, 0, 2)): dead {player.isPlayerDead}, cause {player.causeOfDeath}, at {player.placeOfDeath}, items kept {player.keptItems}");

        object seen = CallOlderForm(player, "HasLineOfSightToPosition", new Vector3(10f, 0f, 0f), 45f, 20, 2f);
        Console.WriteLine($"  HasLineOfSightToPosition((10, 0, 0), 45, 20, 2): {seen} (every layer)");

        Console.WriteLine("Name-only lookups:");
        foreach ((Type type, string name) in new[] { (typeof(EnemyAI), "EnableEnemyMesh"), (typeof(PlayerControllerB), "KillPlayer"), (typeof(PlayerControllerB), "HasLineOfSightToPosition") })
        {
            Console.WriteLine($"  AccessTools.Method({type.Name}, \"{name}\") -> {AccessTools.Method(type, name)}");
        }
    }

    // Reflection stands in for a call site compiled against the older signature.
    private static object CallOlderForm(object target, string name, params object[] args)
    {
        return target.GetType().GetMethods().Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);
    }
}
