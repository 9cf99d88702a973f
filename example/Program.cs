/*
 * Runs the PandoraEnemy add-on in a console host. After Host.Preload, ShowCompatibility calls the
 * older, shorter signatures of three game methods by reflection and shows what name-only
 * AccessTools lookups return. Main then starts the plugins, prints the registered enemy count and
 * the config's key lines, and passes the spawn distance to PlayRound. PlayRound steps the engine
 * frame by frame, runs each scripted action at its time and prints a status line every simulated
 * second.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using PandoraEnemy.Content.Enemies;
using UnityEngine;

public static class Program
{
    // Arguments: the distance in metres at which Pandora spawns (10 by default), and
    // --fail-addon-start to have the PandoraEnemy add-on fail before it registers its content.
    public static void Main(string[] args)
    {
        // Main names no game type, so the game assembly is first loaded after the preloader.
        Host.Preload(Path.Combine(AppContext.BaseDirectory, "Managed"));
        ShowCompatibility();
        // Set this before StartPlugins, because the add-on's Awake reads it; when Awake throws,
        // Mod exists but nothing is registered, so the count below prints 0.
        PandoraEnemy.PandoraEnemy.FailStart = args.Contains("--fail-addon-start");
        Host.StartPlugins("CodeRebirthLib", "PandoraEnemy", "PandoraVoices");
        Console.WriteLine($"PandoraEnemy has {PandoraEnemy.PandoraEnemy.Mod.AllEnemies().Count()} enemies registered; its Pandora config:");
        // Only lines containing " = " are printed, which are the key lines ConfigFile.Set writes;
        // section headers and ## description lines are skipped.
        foreach (string line in File.ReadLines(Path.Combine("BepInEx", "config", "com.github.xuuxiaolan.pandoraenemy.cfg")).Where(l => l.Contains(" = ")))
        {
            Console.WriteLine("  " + line);
        }
        // Only the first argument not starting with -- is used, parsed invariantly so "12.5" is
        // 12.5 m; a non-number throws FormatException.
        PlayRound(args.Where(a => !a.StartsWith("--")).Select(a => float.Parse(a, CultureInfo.InvariantCulture)).DefaultIfEmpty(10f).First());
    }

    /// <summary>
    /// NoInlining keeps this method's game types out of Main's compiled body, so they are resolved
    /// only after Host.Preload; PlayRound needs it for the same reason.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowCompatibility()
    {
        Console.WriteLine("A mod built against the older game calls:");
        var enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
        // EnemyAI declares only the three-parameter form, so this finds the added older overload;
        // as the tests check, it passes skipScanNode as false.
        CallOlderForm(enemy, "EnableEnemyMesh", false, true);
        Console.WriteLine($"  EnableEnemyMesh(false, true): meshes enabled {enemy.meshesEnabled}, overrideDoNotSet {enemy.meshesOverrideDoNotSet}, skipScanNode {enemy.meshesSkipScanNode}");

        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        CallOlderForm(player, "KillPlayer", new Vector3(0f, 1f, 0f), true, 3, 0, new Vector3(0f, 0f, 2f));
        Console.WriteLine($"  KillPlayer(velocity, true, 3, 0, (0, 0, 2)): dead {player.isPlayerDead}, cause {player.causeOfDeath}, at {player.placeOfDeath}, items kept {player.keptItems}");

        // The player stands at the origin, 10 m from the point and within range 20, so this prints
        // True.
        object seen = CallOlderForm(player, "HasLineOfSightToPosition", new Vector3(10f, 0f, 0f), 45f, 20, 2f);
        Console.WriteLine($"  HasLineOfSightToPosition((10, 0, 0), 45, 20, 2): {seen} (every layer)");

        Console.WriteLine("Name-only lookups:");
        // After patching, each name has two overloads; the tests check that these lookups return
        // the newer one instead of throwing AmbiguousMatchException.
        foreach ((Type type, string name) in new[] { (typeof(EnemyAI), "EnableEnemyMesh"), (typeof(PlayerControllerB), "KillPlayer"), (typeof(PlayerControllerB), "HasLineOfSightToPosition") })
        {
            Console.WriteLine($"  AccessTools.Method({type.Name}, \"{name}\") -> {AccessTools.Method(type, name)}");
        }
    }

    // Reflection stands in for a call site compiled against the older signature.
    private static object CallOlderForm(object target, string name, params object[] args)
    {
        // Single throws unless exactly one public method has this name and argument count.
        return target.GetType().GetMethods().Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void PlayRound(float distance)
    {
        (PlayerControllerB local, PlayerControllerB other) = Round.Begin();
        Console.WriteLine($"Round: Pandora spawns {distance} m from the local player.");
        PandoraEnemyAI pandora = Round.SpawnPandora(distance);
        var script = new (float At, string What, Action Act)[]
        {
            (6f, "Pandora turns to chase", () => pandora.currentBehaviourStateIndex = 1),
            (8f, "Pandora sinks the local player", () => { pandora.ChooseNextAttack(); pandora.BeginSinkingClientRPC(local); }),
            (10f, "the beat-mash starts", () => pandora.PlayerBeatMashMinigameClientRPC(local)),
            (12f, "Pandora traps the local player", () => pandora.SetTeleportTrappedClientRPC(local, true)),
            (14f, "Pandora teleports the local player 8 m away", () => pandora.TeleportPlayerClientRPC(local)),
            (17f, "Pandora sinks the other player", () => { pandora.ChooseNextAttack(); pandora.BeginSinkingClientRPC(other); }),
            (18f, "is the other player, in an animation with Pandora, targetable?", () => Console.WriteLine($"  PlayerIsTargetable(other player): {pandora.PlayerIsTargetable(other)}")),
            (20f, "Pandora is killed", () => pandora.KillEnemy()),
        };
        // 24 / 0.05 gives 480 frames, which is 24 s of game time.
        for (int frame = 1; frame <= 24 / Round.FrameTime; frame++)
        {
            Round.Frames(Round.FrameTime);
            float now = frame * Round.FrameTime;
            // now can miss At by a float rounding error, so a step fires on the one frame within
            // half a frame of its time, for example frame 120 for At 6.
            foreach (var step in script.Where(s => Math.Abs(s.At - now) < Round.FrameTime / 2))
            {
                Console.WriteLine($"t={now,5:0.0}s  >> {step.What}");
                step.Act();
            }
            if (frame % 20 == 0)
            {
                AudioSource voice = Round.VoiceOf(pandora);
                string speaking = voice != null && voice.isPlaying ? voice.clip.name : "-";
                Console.WriteLine(FormattableString.Invariant($"t={now,5:0.0}s  state {pandora.currentBehaviourStateIndex} dead {pandora.isEnemyDead,-5} dist {Vector3.Distance(pandora.transform.position, local.transform.position),4:0.0} m | voice {speaking,-6} | theme vol {Round.Theme.volume:0.00} playing {Round.Theme.isPlaying,-5} | overlay enabled {Round.Overlay.enabled,-5} alpha {(Round.Overlay.enabled ? Round.Overlay.color.a : 0f):0.00} order {Round.OverlayCanvas.sortingOrder}"));
            }
        }
    }
}
