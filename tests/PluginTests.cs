using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using PandoraEnemy.Content.Enemies;
using PandoraVoices;
using UnityEngine;
using Xunit;

public class PluginTests
{
    private static readonly string ConfigDir = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

    // The plugin's statics and Harmony patches last for the whole process, so it starts once, as
    // the chainloader starts it, after its config and an extra voice are in place.
    static PluginTests()
    {
        if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(Path.Combine(ConfigDir, "com.dalririo.pandoravoices.cfg"), "[Audio]\nVoiceVolume = 0.6\n");
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "voices", "chase"));
        File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "voices", "chase", "stereo.wav"), Wav(channels: 2, dataBytes: 64000));
        File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "voices", "eight_bit.wav"), Wav(bits: 8));
        Host.StartPlugins("PandoraEnemy", "PandoraVoices");
    }

    // A WAV at 8000 frames a second; a data chunk of dataBytes, declared as declaredBytes.
    private static byte[] Wav(short format = 1, short channels = 1, short bits = 16, int dataBytes = 16000, int? declaredBytes = null, string dataId = "data")
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + dataBytes);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write(format);
        writer.Write(channels);
        writer.Write(8000);
        writer.Write(8000 * channels * bits / 8);
        writer.Write((short)(channels * bits / 8));
        writer.Write(bits);
        writer.Write(Encoding.ASCII.GetBytes(dataId));
        writer.Write(declaredBytes ?? dataBytes);
        writer.Write(new byte[dataBytes]);
        return stream.ToArray();
    }

    private static AudioClip LoadWavFile(byte[] wav)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, wav);
        try
        {
            return (AudioClip)typeof(Plugin).GetMethod("LoadWavFile", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { path });
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void SettingsComeFromTheConfigFile()
    {
        string config = File.ReadAllText(Path.Combine(ConfigDir, "com.dalririo.pandoravoices.cfg"));
        Assert.All(new[] { "BoostPandoraSpawns", "VoiceVolume", "EnableThemeMusic", "MusicVolume", "EnableScreenEffects", "AttackMaxDarkness" }, key => Assert.Contains(key + " = ", config));
        Assert.Contains("Acceptable value range: From 0.15 to 0.75", config);

        Round.Begin();
        PandoraEnemyAI pandora = Round.SpawnPandora(10f);
        Round.Frames(Round.FrameTime);
        Assert.Equal(0.6f, Round.VoiceOf(pandora).volume);
        pandora.KillEnemy();
    }

    [Fact]
    public void VoiceClipsLoadIntoPoolsByTheirPath()
    {
        Assert.Equal(new[] { "voz_1" }, Plugin.SpawnClips.Select(c => c.name));
        Assert.Equal(new[] { "voz_3" }, Plugin.IdleClips.Select(c => c.name));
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
        Assert.All(new[] { notRiff, notWave, Wav(format: 3), Wav(bits: 8), Wav(dataId: "junk") }, wav => Assert.Null(LoadWavFile(wav)));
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
        pandora.DoAttacking();
        Round.Frames(0.6f);
        Assert.False(voice.isPlaying);

        Round.Frames(14f);
        Assert.Equal("voz_3", voice.clip.name);
        Assert.True(voice.isPlaying);

        Round.Frames(5f);
        pandora.currentBehaviourStateIndex = 1;
        Round.Frames(Round.FrameTime);
        Assert.True(voice.isPlaying);
        Assert.Contains(voice.clip, Plugin.AttackClips);

        pandora.KillEnemy();
        Assert.False(voice.isPlaying);
    }

    [Fact]
    public void ThemeFollowsTheNearestPandoraAndItsChase()
    {
        Round.Begin();
        Round.Frames(3f);
        PandoraEnemyAI pandora = Round.SpawnPandora(10f);
        Round.Frames(0.5f);
        Assert.Equal(0.42f * 0.55f * 0.7f, Round.Theme.volume, 3);
        Round.Frames(1.5f);
        Assert.Equal(0.42f * 0.55f, Round.Theme.volume, 3);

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
        Assert.False(Round.Theme.isPlaying);
        pandora.KillEnemy();
    }

    [Fact]
    public void OverlayDarkensForTheLocalPlayerOnly()
    {
        (var local, var other) = Round.Begin();
        Round.Frames(3f);
        PandoraEnemyAI pandora = Round.SpawnPandora(10f);
        pandora.BeginSinkingClientRPC(other);
        pandora.SetTeleportTrappedClientRPC(other, true);
        pandora.TeleportPlayerClientRPC(other);
        Round.Frames(1f);
        Assert.False(Round.Overlay.enabled);

        pandora.BeginSinkingClientRPC(local);
        Round.Frames(1.5f);
        Assert.InRange(Round.Overlay.color.a, 0.35f, 0.45f);
        Assert.Equal(-5, Round.OverlayCanvas.sortingOrder);
        pandora.SetTeleportTrappedClientRPC(local, true);
        Round.Frames(1.5f);
        Assert.Equal(0.44f, Round.Overlay.color.a, 3);
        pandora.TeleportPlayerClientRPC(local);
        Round.Frames(0.5f);
        Assert.Equal(0.97f, Round.Overlay.color.a, 3);
        Assert.Equal(500, Round.OverlayCanvas.sortingOrder);
        Round.Frames(2f);
        Assert.False(Round.Overlay.enabled);
        Assert.Equal(-5, Round.OverlayCanvas.sortingOrder);

        pandora.BeginSinkingClientRPC(local);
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
}
