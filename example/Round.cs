// Plays the game's part in a round: two players, a spawned Pandora, and the engine's frames.
using System.Linq;
using GameNetcodeStuff;
using PandoraEnemy.Content.Enemies;
using UnityEngine;
using UnityEngine.UI;

public static class Round
{
    /// <summary>
    /// At 0.05 s a frame, 20 frames make one second, which is the interval of Program's status
    /// lines.
    /// </summary>
    public const float FrameTime = 0.05f;

    // The local player stands at the origin, the other one 4 m beside it.
    public static (PlayerControllerB Local, PlayerControllerB Other) Begin()
    {
        var local = new GameObject("Local player").AddComponent<PlayerControllerB>();
        var other = new GameObject("Other player").AddComponent<PlayerControllerB>();
        other.transform.position = new Vector3(4f, 0f, 0f);
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = local;
        // Adding these components runs their Awake, which sets Instance; the array order makes the
        // local player index 0 and the other player 1 for PlayerControllerReference.
        new GameObject("StartOfRound").AddComponent<StartOfRound>().allPlayerScripts = new[] { local, other };
        return (local, other);
    }

    public static PandoraEnemyAI SpawnPandora(float distance)
    {
        var host = new GameObject("Pandora");
        host.transform.position = new Vector3(0f, 0f, distance);
        return host.AddComponent<PandoraEnemyAI>();
    }

    public static void Frames(float seconds)
    {
        // The step count is seconds / FrameTime rounded, so 0.05 gives one step and 0.12 gives two
        // (2.4 rounds to 2).
        for (int i = 0; i < (int)System.Math.Round(seconds / FrameTime); i++) Engine.Step(FrameTime);
    }

    public static AudioSource VoiceOf(EnemyAI enemy) => Resources.FindObjectsOfTypeAll<AudioSource>().FirstOrDefault(s => s.transform.parent == enemy.transform);
    /// <summary>
    /// Single throws unless exactly one such object exists when the property is read.
    /// </summary>
    public static AudioSource Theme => Resources.FindObjectsOfTypeAll<AudioSource>().Single(s => s.name == "PandoraThemeAudio");
    public static Image Overlay => Resources.FindObjectsOfTypeAll<Image>().Single();
    public static Canvas OverlayCanvas => Resources.FindObjectsOfTypeAll<Canvas>().Single();
}
