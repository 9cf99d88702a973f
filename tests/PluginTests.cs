/*
 * Tests a plugin that adds voice lines, a looping theme, a darkening screen overlay and a spawn
 * boost to the Pandora enemy. The plugin is started once through a host, and the tests then drive
 * simulated rounds and config files against it. The static constructor stages config and extra WAV
 * files before that start. Helpers build WAV bytes in memory, write them to temp files, and reach
 * private static members of Plugin by reflection. State lasts for the whole process, so round
 * tests kill every Pandora they spawn and config tests restore any setting they flip.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using CodeRebirthLib.ContentManagement.Enemies;
using HarmonyLib;
using PandoraEnemy.Content.Enemies;
using PandoraEnemy.Patches;
using PandoraVoices;
using UnityEngine;
using Xunit;

public class PluginTests
{
    /// <summary>
    /// Resolved against the working directory, not the test binaries, so it must match where the
    /// host looks for config files.
    /// </summary>
    private static readonly string ConfigDir = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

    // The plugin's statics and Harmony patches last for the whole process, so it starts once, as
    // the chainloader starts it, after its config and extra voices are in place, and after the
    // PandoraEnemy add-on failed to start.
    static PluginTests()
    {
        // Wiping the folder makes sure the add-on's config file is absent, which
        // SpawnBoostWritesANewPandoraConfig relies on; only VoiceVolume is preset, so every other
        // key is written with its default.
        if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(Path.Combine(ConfigDir, "com.dalririo.pandoravoices.cfg"), "[Audio]\nVoiceVolume = 0.6\n");
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "voices", "chase"));
        // Two channels of 16 bits make 4 bytes a frame, so 64000 bytes are 16000 frames, or 2 s at
        // 8000 Hz; the chase folder should put it only in the attack pool.
        File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "voices", "chase", "stereo.wav"), Wav(channels: 2, dataBytes: 64000));
        // The 8-bit file is expected to be rejected, which is why AllClips counts four clips and
        // not five.
        File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "voices", "eight_bit.wav"), Wav(bits: 8));
        // Set before start so the recovery path runs during startup.
        PandoraEnemy.PandoraEnemy.FailStart = true;
        Host.StartPlugins("CodeRebirthLib", "PandoraEnemy", "PandoraVoices");
    }

    // A WAV at 8000 frames a second; a data chunk of dataBytes, declared as declaredBytes.
    private static byte[] Wav(short format = 1, short channels = 1, short bits = 16, int dataBytes = 16000, int? declaredBytes = null, string dataId = "data")
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts the WAVE tag (4), the fmt chunk (8 + 16) and the data header (8),
        // plus dataBytes, not declaredBytes.
        writer.Write(36 + dataBytes);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        // A fmt chunk of 16 bytes is the plain PCM layout; format 1 is integer PCM, and format 3,
        // float, is one of the rejected cases.
        writer.Write(16);
        writer.Write(format);
        writer.Write(channels);
        writer.Write(8000);
        // Byte rate, e.g. 8000 × 2 × 16 / 8 = 32000 for stereo 16-bit; the next field is the bytes
        // per frame.
        writer.Write(8000 * channels * bits / 8);
        writer.Write((short)(channels * bits / 8));
        writer.Write(bits);
        writer.Write(Encoding.ASCII.GetBytes(dataId));
        // A declared size larger than the bytes written models a truncated file; the default 16000
        // bytes of mono 16-bit give 8000 frames, or 1 s.
        writer.Write(declaredBytes ?? dataBytes);
        // All-zero samples, so every clip is silence of a known length.
        writer.Write(new byte[dataBytes]);
        return stream.ToArray();
    }

    /// <summary>
    /// The temp file is deleted in finally even if use throws, so use must finish with the file
    /// before returning.
    /// </summary>
    private static T WithFile<T>(byte[] content, Func<string, T> use)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, content);
        try
        {
            return use(path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static object CallPlugin(string method, params object[] args)
    {
        // Only non-public static methods are found; a wrong name gives a null MethodInfo and fails
        // on Invoke, and exceptions thrown inside come back wrapped in TargetInvocationException.
        return typeof(Plugin).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
    }

    private static AudioClip LoadWavFile(byte[] wav) => WithFile(wav, path => (AudioClip)CallPlugin("LoadWavFile", path));

    /// <summary>
    /// The data matches the untouched old config, so any change in the returned values comes from
    /// the spawn boost and not from the defaults.
    /// </summary>
    private static EnemyConfig CreateEnemyConfig(string existing, string enemyName = "Pandora")
    {
        var data = new EnemyData { spawnWeights = "Vanilla:15,Experimentation:0", weatherMultipliers = "None:1", powerLevel = 2f, maxSpawnCount = 1 };
        // The existing text is written first, so the ConfigFile reads it as a config left by an
        // earlier run.
        return WithFile(Encoding.ASCII.GetBytes(existing), path => new CREnemyDefinition(new ConfigFile(path)).CreateEnemyConfig(data, enemyName));
    }

    /// <summary>
    /// Reads the plugin's private default strings, so the tests follow them without hard-coding the
    /// boosted values.
    /// </summary>
    private static string Boosted(string name) => (string)typeof(Plugin).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    [Fact]
    public void SettingsComeFromTheConfigFile()
    {
        string config = File.ReadAllText(Path.Combine(ConfigDir, "com.dalririo.pandoravoices.cfg"));
        Assert.All(new[] { "BoostPandoraSpawns", "VoiceVolume", "EnableThemeMusic", "MusicVolume", "EnableScreenEffects", "AttackMaxDarkness" }, key => Assert.Contains(key + " = ", config));
        // At least one setting is declared with a range from 0.15 to 0.75, and that range is
        // written into the file.
        Assert.Contains("Acceptable value range: From 0.15 to 0.75", config);

        Round.Begin();
        PandoraEnemyAI pandora = Round.SpawnPandora(10f);
        Round.Frames(Round.FrameTime);
        // 0.6 is the value preset by the static constructor, which shows the setting is read from
        // the file.
        Assert.Equal(0.6f, Round.VoiceOf(pandora).volume);
        pandora.KillEnemy();
    }

    [Fact]
    public void VoiceClipsLoadIntoPoolsByTheirPath()
    {
        Assert.Equal(new[] { "voz_1" }, Plugin.SpawnClips.Select(c => c.name));
        Assert.Equal(new[] { "voz_3" }, Plugin.IdleClips.Select(c => c.name));
        // Sorted because the order of the attack pool isn't fixed; stereo appears here only.
        Assert.Equal(new[] { "stereo", "voz_1", "voz_2", "voz_3" }, Plugin.AttackClips.Select(c => c.name).OrderBy(n => n));
        Assert.Equal(4, Plugin.AllClips.Count);
        Assert.Equal(1f, Plugin.SpawnClips[0].length, 3);
        Assert.Equal(2f, Plugin.AllClips.Single(c => c.name == "stereo").length, 3);
    }

    [Fact]
    public void LoadWavFileRejectsWhatItCannotReadAndKeepsATruncatedTail()
    {
        byte[] notRiff = Wav();
        notRiff[0] = (byte)'X';
        byte[] notWave = Wav();
        notWave[8] = (byte)'X';
        // In order: a bad RIFF tag at byte 0, a bad WAVE tag at byte 8, float format, 8-bit
        // samples and no data chunk; each yields null rather than an exception.
        Assert.All(new[] { notRiff, notWave, Wav(format: 3), Wav(bits: 8), Wav(dataId: "junk") }, wav => Assert.Null(LoadWavFile(wav)));
        // 8000 bytes really present give 4000 frames, 0.5 s, although 16000 are declared.
        Assert.Equal(0.5f, LoadWavFile(Wav(dataBytes: 8000, declaredBytes: 16000)).length, 3);
    }

    [Fact]
    public void ThemeTrackLoadsAsTheThemeSourceClip()
    {
        Assert.Equal("PandoraTheme", Plugin.ThemeClip.name);
        Assert.Equal(1f, Plugin.ThemeClip.length, 3);
        Assert.Same(Plugin.ThemeClip, Round.Theme.clip);
        Assert.True(Round.Theme.loop);
    }

    [Fact]
    public void PandoraSpeaksOnItsCuesWithinItsCooldownsAndRange()
    {
        Round.Begin();
        // At 50 units this Pandora is out of voice range; the one at 10 units is in range.
        PandoraEnemyAI far = Round.SpawnPandora(50f);
        PandoraEnemyAI pandora = Round.SpawnPandora(10f);
        Round.Frames(Round.FrameTime);
        AudioSource voice = Round.VoiceOf(pandora);
        Assert.Equal("voz_1", voice.clip.name);
        Assert.True(voice.isPlaying);
        Assert.False(Round.VoiceOf(far).isPlaying);
        far.KillEnemy();

        // An attack cue while the 1 s spawn line plays neither cuts it nor queues a line.
        Round.Frames(0.5f);
        // Cue at 0.5 s into the 1 s spawn line.
        pandora.DoAttacking();
        Round.Frames(0.6f);
        // At 1.1 s the spawn line is over and no attack line followed it.
        Assert.False(voice.isPlaying);

        Round.Frames(14f);
        // About 15 s later an idle line plays from its one-clip pool.
        Assert.Equal("voz_3", voice.clip.name);
        Assert.True(voice.isPlaying);

        Round.Frames(5f);
        // State index 1 is the chase state, and entering it plays a line from the attack pool.
        pandora.currentBehaviourStateIndex = 1;
        Round.Frames(Round.FrameTime);
        Assert.True(voice.isPlaying);
        Assert.Contains(voice.clip, Plugin.AttackClips);

        pandora.KillEnemy();
        // Killing stops the voice in the same frame.
        Assert.False(voice.isPlaying);
    }

    [Fact]
    public void ThemeFollowsTheNearestPandoraAndItsChase()
    {
        Round.Begin();
        // Three seconds with no Pandora leave the theme silent before the spawn.
        Round.Frames(3f);
        PandoraEnemyAI pandora = Round.SpawnPandora(10f);
        Round.Frames(0.5f);
        // Half a second after the spawn, the volume is 0.7 of the settled level 0.42 × 0.55.
        Assert.Equal(0.42f * 0.55f * 0.7f, Round.Theme.volume, 3);
        Round.Frames(1.5f);
        Assert.Equal(0.42f * 0.55f, Round.Theme.volume, 3);

        // At 35 units the theme fades out; the chase state then brings it back at 0.42 × 0.45
        // despite the distance.
        pandora.transform.position = new Vector3(0f, 0f, 35f);
        Round.Frames(3f);
        Assert.False(Round.Theme.isPlaying);
        pandora.currentBehaviourStateIndex = 1;
        Round.Frames(3f);
        Assert.Equal(0.42f * 0.45f, Round.Theme.volume, 3);

        pandora.KillEnemy();
        Round.Frames(3f);
        Assert.False(Round.Theme.isPlaying);

        Plugin.EnableThemeMusic.Value = false;
        pandora = Round.SpawnPandora(10f);
        Round.Frames(1f);
        Plugin.EnableThemeMusic.Value = true;
        // No frame has passed since the setting was turned back on, so a Pandora spawned while
        // music was off hasn't started it.
        Assert.False(Round.Theme.isPlaying);
        pandora.KillEnemy();
    }

    [Fact]
    public void OverlayDarkensForTheLocalPlayerOnly()
    {
        (var local, var other) = Round.Begin();
        Round.Frames(3f);
        PandoraEnemyAI pandora = Round.SpawnPandora(10f);
        // Sinking, trapping and teleport events aimed at the other player leave the local overlay
        // off.
        pandora.BeginSinkingClientRPC(other);
        pandora.SetTeleportTrappedClientRPC(other, true);
        pandora.TeleportPlayerClientRPC(other);
        Round.Frames(1f);
        Assert.False(Round.Overlay.enabled);

        pandora.BeginSinkingClientRPC(local);
        Round.Frames(1.5f);
        // Sinking alone darkens to about 0.4, drawn behind at sorting order -5.
        Assert.InRange(Round.Overlay.color.a, 0.35f, 0.45f);
        Assert.Equal(-5, Round.OverlayCanvas.sortingOrder);
        pandora.SetTeleportTrappedClientRPC(local, true);
        Round.Frames(1.5f);
        Assert.Equal(0.44f, Round.Overlay.color.a, 3);
        pandora.TeleportPlayerClientRPC(local);
        Round.Frames(0.5f);
        // A teleport flashes to 0.97 and moves the overlay in front at order 500, then fades out
        // and returns to -5 within 2 s.
        Assert.Equal(0.97f, Round.Overlay.color.a, 3);
        Assert.Equal(500, Round.OverlayCanvas.sortingOrder);
        Round.Frames(2f);
        Assert.False(Round.Overlay.enabled);
        Assert.Equal(-5, Round.OverlayCanvas.sortingOrder);

        pandora.BeginSinkingClientRPC(local);
        // Turning effects off hides the overlay; turning them back on while still sinking shows it
        // again, and a dead local player hides it.
        Plugin.EnableScreenEffects.Value = false;
        Round.Frames(1f);
        Assert.False(Round.Overlay.enabled);
        Plugin.EnableScreenEffects.Value = true;
        Round.Frames(1f);
        Assert.True(Round.Overlay.enabled);
        local.isPlayerDead = true;
        Round.Frames(1f);
        Assert.False(Round.Overlay.enabled);
        pandora.KillEnemy();
    }

    [Fact]
    public void SpawnBoostWritesANewPandoraConfig()
    {
        // The add-on's registration, run by the recovery at start, met no config file.
        string config = File.ReadAllText(Path.Combine(ConfigDir, "com.github.xuuxiaolan.pandoraenemy.cfg"));
        // The trailing newline makes each check match the whole value and not a prefix.
        Assert.Contains("SpawnWeights = " + Boosted("DefaultBoostedSpawnWeights") + Environment.NewLine, config);
        Assert.Contains("WeatherMultipliers = " + Boosted("DefaultBoostedWeatherMultipliers") + Environment.NewLine, config);
        Assert.Contains("PowerLevel = 1.5" + Environment.NewLine, config);
        Assert.Contains("MaxSpawnCount = 2" + Environment.NewLine, config);
    }

    [Fact]
    public void SpawnBoostUpgradesOnlyAnUntouchedOldConfig()
    {
        // Same values as the EnemyData defaults, with PowerLevel left open for each case.
        const string old = "[Pandora]\nSpawnWeights = Vanilla:15,Experimentation:0\nWeatherMultipliers = None:1\nMaxSpawnCount = 1\nPowerLevel = ";
        EnemyConfig upgraded = CreateEnemyConfig(old + "2");
        Assert.Equal((Boosted("DefaultBoostedSpawnWeights"), Boosted("DefaultBoostedWeatherMultipliers"), 1.5f, 2), (upgraded.SpawnWeights.Value, upgraded.WeatherMultipliers.Value, upgraded.PowerLevel.Value, upgraded.MaxSpawnCount.Value));
        // A power level raised by hand is kept at 3, while the spawn weights and max count are
        // still boosted.
        EnemyConfig stronger = CreateEnemyConfig(old + "3");
        Assert.Equal((Boosted("DefaultBoostedSpawnWeights"), 3f, 2), (stronger.SpawnWeights.Value, stronger.PowerLevel.Value, stronger.MaxSpawnCount.Value));
        // A hand change to the max count or to a weight stops the whole upgrade, seen in the
        // weather and power values staying as they were.
        foreach (string changedByHand in new[] { old.Replace("MaxSpawnCount = 1", "MaxSpawnCount = 3"), old.Replace("Experimentation:0", "Experimentation:10") })
        {
            EnemyConfig kept = CreateEnemyConfig(changedByHand + "2");
            Assert.Equal(("None:1", 2f), (kept.WeatherMultipliers.Value, kept.PowerLevel.Value));
        }
    }

    [Fact]
    public void SpawnBoostLeavesOtherEnemiesAndAnOffSettingAlone()
    {
        // An empty file under another enemy name gets the plain data values.
        EnemyConfig other = CreateEnemyConfig("", "Other");
        Assert.Equal(("Vanilla:15,Experimentation:0", 2f, 1), (other.SpawnWeights.Value, other.PowerLevel.Value, other.MaxSpawnCount.Value));
        Plugin.BoostPandoraSpawns.Value = false;
        EnemyConfig unboosted = CreateEnemyConfig("[Pandora]\nSpawnWeights = Experimentation:0\nMaxSpawnCount = 1\n");
        // Restored before the assert so a failure can't leave the boost off for later tests.
        Plugin.BoostPandoraSpawns.Value = true;
        Assert.Equal(("Experimentation:0", 2f, 1), (unboosted.SpawnWeights.Value, unboosted.PowerLevel.Value, unboosted.MaxSpawnCount.Value));
    }

    [Fact]
    public void FailedAddOnStartIsRecoveredAndANormalOneLeftAlone()
    {
        // Despite the failed start, one enemy is registered and the minigame patches are in place.
        Assert.Single(PandoraEnemy.PandoraEnemy.Mod.AllEnemies());
        Assert.True(SpacebarMinigamePatches.Initialized);
        (var local, var other) = Round.Begin();
        PandoraEnemyAI pandora = Round.SpawnPandora(10f);
        pandora.BeginSinkingClientRPC(other);
        // A sinking player can't be targeted by Pandora, and a plain EnemyAI also reports false
        // for that player, while the local player stays targetable.
        Assert.False(pandora.PlayerIsTargetable(other));
        Assert.False(new GameObject("Enemy").AddComponent<EnemyAI>().PlayerIsTargetable(other));
        Assert.True(pandora.PlayerIsTargetable(local));
        pandora.KillEnemy();

        // Running recovery again with a fresh Harmony instance doesn't register a second enemy.
        CallPlugin("TryRecoverPandoraStartup", new Harmony("tests.recovery"));
        Assert.Single(PandoraEnemy.PandoraEnemy.Mod.AllEnemies());
    }
}
