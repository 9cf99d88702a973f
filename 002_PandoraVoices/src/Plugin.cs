/*
 * The plugin loads WAV voice clips and a looping theme from folders next to its assembly. It uses
 * Harmony postfixes on the Pandora enemy type so that each instance speaks through its own 3D
 * AudioSource, with cooldowns kept per instance. The same postfixes set shared static timers and
 * flags. A persistent PandoraThemeController reads these every frame to fade a 2D theme by
 * distance to the tracked Pandoras and to darken a full-screen overlay during sinking and teleport
 * attacks. Awake must run first: it binds config, resolves reflection handles, patches the
 * spawn-config factory, tries to restart the Pandora mod's setup, and patches the voice hooks only
 * when clips exist and the AI type is found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PandoraVoices
{
    [BepInPlugin("com.dalririo.pandoravoices", "PandoraVoicesAndFix", "1.0.7")]
    [BepInDependency("com.github.xuuxiaolan.pandoraenemy", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Comma-separated Name:weight pairs, written unchanged into the Pandora config by both
        /// CreateEnemyConfig patches; nothing in this class parses them.
        /// </summary>
        private const string DefaultBoostedSpawnWeights = "Vanilla:45,Custom:45,Valley:40,Canyon:35,Tundra:55,Marsh:45,Military:40,Rocky:30,Amythest:30,Experimentation:45,Assurance:45,Vow:50,Offense:40,March:50,Adamance:50,Rend:65,Dine:55,Titan:45,Artifice:65,Embrion:30,Oxyde:35";
        /// <summary>
        /// Same Name:value format, holding weather multipliers; written by the same two patches
        /// together with the spawn weights.
        /// </summary>
        private const string DefaultBoostedWeatherMultipliers = "None:1.2,DustClouds:1.5,Rainy:1.7,Stormy:1.7,Foggy:1.6,Flooded:1.2,Eclipsed:1.4,Meteor Shower:1.2,Tornado:1.2,Night Shift:100,Snowfall:1.7,Blizzard:1.7,Heatwave:1.4,Solar Flare:1.3,Toxic Smog:1.3,Cloudy:1.5,Blackout:100";

        /// <summary>
        /// Assigned first in Awake; every static helper and patch logs through it, so all of them
        /// rely on Awake having run.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Gates both CreateEnemyConfig patches; a null entry, as before Awake binds it, is treated
        /// as disabled.
        /// </summary>
        internal static ConfigEntry<bool> BoostPandoraSpawns;
        /// <summary>
        /// Clamped to 0.1..1.0 by its AcceptableValueRange; applied when a voice source is created
        /// and again before every play, so a change takes effect on the next line spoken.
        /// </summary>
        internal static ConfigEntry<float> VoiceVolume;
        internal static ConfigEntry<bool> EnableThemeMusic;
        internal static ConfigEntry<float> MusicVolume;
        internal static ConfigEntry<bool> EnableScreenEffects;
        /// <summary>
        /// Upper bound for overlay alpha during the sinking attack; the teleport-trap state is
        /// further capped at 0.44 whatever this is set to.
        /// </summary>
        internal static ConfigEntry<float> AttackMaxDarkness;

        // PandoraEnemy clips probados y clasificados
        internal static readonly List<AudioClip> SpawnClips = new List<AudioClip>();
        /// <summary>
        /// Filled by LoadAllWavFiles from file paths; one clip can sit in several lists, and this
        /// one also receives every spawn and idle clip.
        /// </summary>
        internal static readonly List<AudioClip> AttackClips = new List<AudioClip>();
        internal static readonly List<AudioClip> IdleClips = new List<AudioClip>();
        /// <summary>
        /// Every decoded clip; TryPlay falls back to it when the preferred pool is empty, and Awake
        /// skips all voice patching when it is empty.
        /// </summary>
        internal static readonly List<AudioClip> AllClips = new List<AudioClip>();

        /// <summary>
        /// One shared generator, used only to pick a clip index in TryPlay.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Per-enemy voice state keyed by the AI object; ConditionalWeakTable drops an entry once
        /// its key is collected, so the entry needs no manual removal.
        /// </summary>
        private static readonly ConditionalWeakTable<object, VoiceState> States = new ConditionalWeakTable<object, VoiceState>();

        /// <summary>
        /// Added to the end time of the clip that just started. Example: a 3 s clip started at t=10
        /// blocks action lines until 17 and ambient lines until 27.
        /// </summary>
        private const float AmbientCooldownSeconds = 14f;
        private const float ActionCooldownSeconds = 4f;
        /// <summary>
        /// Serves both as the voice source's linear-rolloff maxDistance and as the cutoff in
        /// IsLocalPlayerNear, so no line starts beyond the range where it would be heard.
        /// </summary>
        private const float MaxAudibleDistance = 45f;

        /// <summary>
        /// Theme zones: a Pandora in state 0 starts the theme inside 28 m and reaches full zone
        /// intensity at 14 m; one in any higher state uses 42 m and 24 m.
        /// </summary>
        private const float ThemeMaxDistance = 28f;
        private const float ThemeChaseDistance = 42f;
        private const float ThemeFullVolumeDistance = 14f;
        private const float ThemeChaseFullDistance = 24f;

        /// <summary>
        /// Filled by TrackPandora from the Start and Update hooks; null or dead entries are pruned
        /// in UpdateThemeAudio, and OnKill removes entries as well.
        /// </summary>
        internal static readonly List<EnemyAI> ActivePandoras = new List<EnemyAI>();
        /// <summary>
        /// Reflection handles into the Pandora player-data type; any of them can stay null when a
        /// member is not found, and every reader checks for null first.
        /// </summary>
        private static MethodInfo _getOrCreatePlayerDataMethod;
        private static FieldInfo _inAnimationWithPandoraField;
        private static FieldInfo _overrideSinkingValueField;
        /// <summary>
        /// Resolved on the first IsLocalPlayerRef call from that argument's runtime type, then
        /// reused for every later argument.
        /// </summary>
        private static FieldInfo _playerRefIdField;

        /// <summary>
        /// Stays null when the music file is missing or cannot be decoded; the theme then never
        /// plays, though the overlay still works.
        /// </summary>
        internal static AudioClip ThemeClip;
        private static AudioSource _themeSource;
        private static Canvas _darkCanvas;
        private static Image _darkImage;
        /// <summary>
        /// Seconds of teleport blackout left; OnTeleportImmediate sets it to 1.65 and
        /// UpdateDarknessOverlay counts it down to 0.
        /// </summary>
        private static float _teleportBlackoutTimer;
        /// <summary>
        /// Seconds of sinking darkness left; OnAttackImmediate sets it to 1.2, and
        /// OnBeatMashMinigame clears it for the local player.
        /// </summary>
        private static float _sinkingAttackTimer;
        /// <summary>
        /// Set from the trapped argument for the local player; OnTeleportImmediate clears it, and
        /// so does the overlay whenever effects are off or the player is gone.
        /// </summary>
        private static bool _teleportTrapActive;

        /// <summary>
        /// LastBehaviourState starts at -1, but GetOrCreateState overwrites it with the current
        /// index, so the first OnUpdate sees no state change.
        /// </summary>
        private class VoiceState
        {
            public AudioSource Source;
            public float NextAmbientTime;
            public float NextActionTime;
            public int LastBehaviourState = -1;
        }

        /// <summary>
        /// Config is bound before any patching because the spawn-config patches read
        /// BoostPandoraSpawns. The reflection handles, spawn patch and startup recovery run before
        /// the clips load, so they still apply when Awake returns early below.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            BoostPandoraSpawns = Config.Bind("Spawns", "BoostPandoraSpawns", true,
                "Aumenta la frecuencia de aparicion de Pandora en lunas basicas, climas y permite hasta 2 Pandoras por partida.");
            VoiceVolume = Config.Bind("Audio", "VoiceVolume", 1.0f,
                new ConfigDescription("Volumen de las voces de Pandora (0.1 a 1.0).", new AcceptableValueRange<float>(0.1f, 1.0f)));
            EnableThemeMusic = Config.Bind("Audio", "EnableThemeMusic", true,
                "Reproduce musica ambiental de suspenso (Ender Ember intro) cuando Pandora esta cerca o persiguiendo.");
            MusicVolume = Config.Bind("Audio", "MusicVolume", 0.42f,
                new ConfigDescription("Volumen de la musica ambiental de Pandora (0.05 a 1.0).", new AcceptableValueRange<float>(0.05f, 1.0f)));
            EnableScreenEffects = Config.Bind("Visual", "EnableScreenEffects", true,
                "Oscurece parcialmente la pantalla cuando Pandora te ataca y totalmente cuando te teletransporta.");
            AttackMaxDarkness = Config.Bind("Visual", "AttackMaxDarkness", 0.52f,
                new ConfigDescription("Oscuridad maxima durante el ataque para seguir viendo el boton de saltar (0.15 a 0.75).", new AcceptableValueRange<float>(0.15f, 0.75f)));

            Harmony harmony = new Harmony("com.dalririo.pandoravoices");
            ResolvePandoraPlayerDataReflection();
            PatchCreateEnemyConfig(harmony);
            TryRecoverPandoraStartup(harmony);
            string pluginDir = Path.GetDirectoryName(Info.Location);
            string voicesDir = Path.Combine(pluginDir, "voices");

            // Creates the folder when it is absent and loads nothing, which leaves AllClips empty
            // and triggers the early return below.
            LoadAllWavFiles(voicesDir);

            // Cargar tema ambiental (Ender Ember intro)
            string musicPath = Path.Combine(Path.Combine(pluginDir, "music"), "ender_ember_intro.wav");
            if (File.Exists(musicPath))
            {
                try
                {
                    // Decoded with the same 16-bit PCM reader as the voices; any other encoding
                    // yields null and the warning below.
                    ThemeClip = LoadWavFile(musicPath);
                    if (ThemeClip != null)
                    {
                        ThemeClip.name = "PandoraTheme";
                        Log.LogInfo("Tema ambiental de Pandora cargado (" + ThemeClip.length.ToString("0.0") + "s).");
                    }
                    else
                        Log.LogWarning("No se pudo decodificar el tema ambiental: " + musicPath);
                }
                catch (Exception ex) { Log.LogError("Error cargando tema ambiental (" + musicPath + "): " + ex.Message); }
            }
            else
                Log.LogWarning("Archivo de musica no encontrado: " + musicPath);

            // Created before the early returns, so the overlay object exists even with no voice
            // clips; a later TrackPandora call returns at once.
            EnsureThemeController();

            // Without clips none of the Pandora hooks get patched, so ActivePandoras stays empty
            // and the attack timers are never set; the spawn patches and the targeting postfix
            // remain.
            if (AllClips.Count == 0)
            {
                Log.LogWarning("No se encontraron archivos .wav en: " + voicesDir);
                return;
            }

            // Looked up by name across loaded assemblies because the dependency is soft; a missing
            // assembly gives null, not a load error.
            Type pandoraAi = FindTypeSafe("PandoraEnemy.Content.Enemies.PandoraEnemyAI");
            if (pandoraAi == null)
            {
                Log.LogWarning("PandoraEnemyAI no encontrado; asegurate de tener instalado Professor_Poof-PandoraEnemy.");
                return;
            }

            // Nombres exactos del mod PandoraEnemy
            PatchIfPresent(harmony, pandoraAi, "Start", "OnStart");
            PatchIfPresent(harmony, pandoraAi, "Update", "OnUpdate");
            PatchIfPresent(harmony, pandoraAi, "DoIdle", "OnIdle");
            PatchIfPresent(harmony, pandoraAi, "DoChasing", "OnAttackOrChase");
            PatchIfPresent(harmony, pandoraAi, "ChooseNextAttack", "OnAttackOrChase");
            PatchIfPresent(harmony, pandoraAi, "DoAttacking", "OnAttackOrChase");
            PatchIfPresent(harmony, pandoraAi, "BeginSinkingClientRPC", "OnAttackImmediate");
            PatchIfPresent(harmony, pandoraAi, "PlayerBeatMashMinigameClientRPC", "OnBeatMashMinigame");
            PatchIfPresent(harmony, pandoraAi, "SetTeleportTrappedClientRPC", "OnSetTeleportTrapped");
            PatchIfPresent(harmony, pandoraAi, "TeleportPlayerClientRPC", "OnTeleportImmediate");
            PatchIfPresent(harmony, pandoraAi, "TeleportAndResetSearchRoutine", "OnTeleportSearchReset");
            PatchIfPresent(harmony, pandoraAi, "KillEnemy", "OnKill");

            Log.LogInfo("PandoraVoicesAndFix v1.0.7 cargado con " + AllClips.Count + " clips de voz.");
        }

        /// <summary>
        /// GetOrCreate is looked up with exactly one PlayerControllerB parameter and is later
        /// invoked with a null target, so it has to be static.
        /// </summary>
        private static void ResolvePandoraPlayerDataReflection()
        {
            Type dataType = FindTypeSafe("PandoraEnemy.PandoraAdditionalPlayerData");
            if (dataType != null)
            {
                _getOrCreatePlayerDataMethod = AccessTools.Method(dataType, "GetOrCreate", new Type[] { typeof(PlayerControllerB) });
                _inAnimationWithPandoraField = AccessTools.Field(dataType, "inAnimationWithPandora");
                _overrideSinkingValueField = AccessTools.Field(dataType, "OverrideSinkingValue");
            }
        }

        /// <summary>
        /// The first call builds a hidden object that survives scene loads, with a looping theme
        /// source and the darkness canvas; every later call returns at the first check.
        /// </summary>
        private static void EnsureThemeController()
        {
            if (_themeSource != null) return;
            var host = new GameObject("PandoraThemeAudio");
            host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(host);
            _themeSource = host.AddComponent<AudioSource>();
            _themeSource.loop = true;
            // spatialBlend 0 makes the theme 2D; all distance falloff comes from the volume that
            // UpdateThemeAudio computes.
            _themeSource.spatialBlend = 0f;
            _themeSource.priority = 160;
            _themeSource.volume = 0f;
            _themeSource.playOnAwake = false;
            if (ThemeClip != null) _themeSource.clip = ThemeClip;

            var canvasHost = new GameObject("PandoraDarknessCanvas");
            canvasHost.transform.SetParent(host.transform, false);
            _darkCanvas = canvasHost.AddComponent<Canvas>();
            _darkCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order -5 keeps the overlay beneath overlay canvases with higher order;
            // UpdateDarknessOverlay raises it to 500 for heavy darkness.
            _darkCanvas.sortingOrder = -5;

            var imgHost = new GameObject("DarknessOverlay");
            imgHost.transform.SetParent(canvasHost.transform, false);
            _darkImage = imgHost.AddComponent<Image>();
            _darkImage.color = new Color(0f, 0f, 0f, 0f);
            // With raycasting off, the overlay never takes clicks away from UI below it.
            _darkImage.raycastTarget = false;
            _darkImage.enabled = false;

            // Stretched anchors with zero offsets make the image cover the whole canvas at any
            // resolution.
            RectTransform rt = _darkImage.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            // Added last, so its first Update finds the source, canvas and image already assigned.
            host.AddComponent<PandoraThemeController>();
        }

        /// <summary>
        /// Called every frame from OnUpdate as well as OnStart; Contains keeps each Pandora in the
        /// list once.
        /// </summary>
        private static void TrackPandora(EnemyAI enemy)
        {
            EnsureThemeController();
            if (enemy != null && !enemy.isEnemyDead && !ActivePandoras.Contains(enemy))
                ActivePandoras.Add(enemy);
        }

        private class PandoraThemeController : MonoBehaviour
        {
            private bool _loggedPlaying;
            private float _currentDarkAlpha;

            /// <summary>
            /// Runs each frame on the persistent host: theme volume first, then overlay alpha.
            /// </summary>
            private void Update()
            {
                UpdateThemeAudio();
                UpdateDarknessOverlay();
            }

            /// <summary>
            /// Target volume is MusicVolume times the strongest intensity among Pandoras in range,
            /// reduced when one of them is talking; the actual volume then eases toward it.
            /// </summary>
            private void UpdateThemeAudio()
            {
                if (_themeSource == null) return;

                // Stays 0 when music is off, no clip is loaded, or the local player is missing or
                // dead, which fades the theme out and stops it.
                float targetVol = 0f;
                float closestDist = float.MaxValue;

                if (ThemeClip != null && EnableThemeMusic != null && EnableThemeMusic.Value)
                {
                    GameNetworkManager nm = GameNetworkManager.Instance;
                    PlayerControllerB localPlayer = nm != null ? nm.localPlayerController : null;
                    if (localPlayer != null && !localPlayer.isPlayerDead)
                    {
                        Vector3 listenerPos = localPlayer.transform.position;
                        float maxIntensity = 0f;
                        bool anyVoicePlaying = false;

                        // Walks backwards so RemoveAt on a dead or destroyed entry does not skip
                        // the next one.
                        for (int i = ActivePandoras.Count - 1; i >= 0; i--)
                        {
                            EnemyAI ai = ActivePandoras[i];
                            if (ai == null || ai.isEnemyDead)
                            {
                                ActivePandoras.RemoveAt(i);
                                continue;
                            }

                            float dist = Vector3.Distance(ai.transform.position, listenerPos);
                            if (dist < closestDist) closestDist = dist;

                            // Any behaviour state above 0 counts as chasing.
                            bool isChasing = ai.currentBehaviourStateIndex > 0;
                            float maxZoneDist = isChasing ? ThemeChaseDistance : ThemeMaxDistance;
                            float fullZoneDist = isChasing ? ThemeChaseFullDistance : ThemeFullVolumeDistance;

                            if (dist < maxZoneDist)
                            {
                                // Linear ramp from 1 at fullZoneDist to 0 at maxZoneDist;
                                // Mathf.Max(1, ...) guards the divisor. Example: an idle Pandora
                                // at 21 m gives 1 - (21-14)/14 = 0.5.
                                float intensity = 1f - Mathf.Clamp01((dist - fullZoneDist) / Mathf.Max(1f, maxZoneDist - fullZoneDist));
                                
                                // Cuando persigue el tema aumenta su fuerza y tapa mas
                                if (isChasing)
                                    intensity = Mathf.Max(intensity, 0.45f);
                                else
                                    intensity = Mathf.Max(intensity * 0.55f, 0.12f);

                                // Only the loudest Pandora counts. After the floors, idle 0.5
                                // becomes max(0.275, 0.12) = 0.275, and a chasing one at 40 m
                                // gives 1 - 16/18 ≈ 0.11, raised to 0.45.
                                if (intensity > maxIntensity) maxIntensity = intensity;

                                // A playing voice line lowers the music to 70% so the music
                                // doesn't cover it.
                                if (States.TryGetValue(ai, out VoiceState vs) && vs.Source != null && vs.Source.isPlaying)
                                    anyVoicePlaying = true;
                            }
                        }

                        // Example with the default 0.42 and intensity 0.275: the target is about
                        // 0.116, or about 0.081 while a voice line plays.
                        if (maxIntensity > 0.001f)
                        {
                            float baseVol = MusicVolume != null ? MusicVolume.Value : 0.42f;
                            targetVol = baseVol * maxIntensity;
                            
                            if (anyVoicePlaying)
                                targetVol *= 0.70f; // Al lado del grito persecutorio, se apaga para no tapar la voz
                        }
                    }
                }

                // Fade rates are volume units per second: rising 0.65, falling 0.35. Going from
                // 0.42 to silence therefore takes about 1.2 s.
                float speed = targetVol > _themeSource.volume ? 0.65f : 0.35f;
                _themeSource.volume = Mathf.MoveTowards(_themeSource.volume, targetVol, Time.deltaTime * speed);

                // The looping source is restarted only when stopped. It is stopped only after the
                // volume has faded to near zero, so the fade-out stays audible, and the log flag
                // resets so the next start is logged.
                if (targetVol > 0.001f && ThemeClip != null)
                {
                    if (_themeSource.clip != ThemeClip) _themeSource.clip = ThemeClip;
                    if (!_themeSource.isPlaying)
                    {
                        _themeSource.Play();
                        if (!_loggedPlaying)
                        {
                            _loggedPlaying = true;
                            Plugin.Log.LogInfo("Reproduciendo tema ambiental de Pandora (dist=" + closestDist.ToString("0.0") + "m, objVol=" + targetVol.ToString("0.00") + ").");
                        }
                    }
                }
                else if (_themeSource.volume <= 0.001f && _themeSource.isPlaying)
                {
                    _themeSource.Stop();
                    _loggedPlaying = false;
                }
            }

            /// <summary>
            /// Darkness target in priority order: teleport blackout, then teleport trap, then
            /// sinking animation or timer. Each state sets its own fade speed, and the alpha then
            /// eases toward the target.
            /// </summary>
            private void UpdateDarknessOverlay()
            {
                if (_darkImage == null || _darkCanvas == null) return;

                float targetAlpha = 0f;
                float speed = 1.2f;

                GameNetworkManager nm = GameNetworkManager.Instance;
                PlayerControllerB localPlayer = nm != null ? nm.localPlayerController : null;

                if (EnableScreenEffects != null && EnableScreenEffects.Value && localPlayer != null && !localPlayer.isPlayerDead)
                {
                    bool inAnimation = false;
                    float overrideSinking = 0f;

                    if (_getOrCreatePlayerDataMethod != null)
                    {
                        // Invoked by reflection every frame for the local player; a non-null
                        // inAnimationWithPandora reference counts as being in an animation with
                        // Pandora.
                        object data = _getOrCreatePlayerDataMethod.Invoke(null, new object[] { localPlayer });
                        if (data != null)
                        {
                            if (_inAnimationWithPandoraField != null)
                            {
                                var val = _inAnimationWithPandoraField.GetValue(data) as UnityEngine.Object;
                                inAnimation = val != null;
                            }
                            if (_overrideSinkingValueField != null)
                            {
                                // Unboxed directly to float, so the field is expected to hold a
                                // float.
                                overrideSinking = (float)_overrideSinkingValueField.GetValue(data);
                            }
                        }
                    }

                    // Counts down even while the blackout takes priority, so a 1.2 s sinking
                    // window can expire under it unseen.
                    if (_sinkingAttackTimer > 0f)
                        _sinkingAttackTimer = Mathf.Max(0f, _sinkingAttackTimer - Time.deltaTime);

                    if (_teleportBlackoutTimer > 0f)
                    {
                        _teleportBlackoutTimer = Mathf.Max(0f, _teleportBlackoutTimer - Time.deltaTime);
                        // Of the 1.65 s blackout, the first 0.95 s target 0.97 and fade in at 5
                        // per second; in the last 0.7 s the target falls linearly. Example: 0.35 s
                        // left gives 0.485.
                        if (_teleportBlackoutTimer > 0.7f)
                        {
                            targetAlpha = 0.97f;
                            speed = 5.0f;
                        }
                        else
                        {
                            targetAlpha = (_teleportBlackoutTimer / 0.7f) * 0.97f;
                            speed = 1.6f;
                        }
                    }
                    else if (_teleportTrapActive)
                    {
                        float maxA = AttackMaxDarkness != null ? AttackMaxDarkness.Value : 0.52f;
                        // With the default 0.52 this gives 0.44; setting a lower AttackMaxDarkness
                        // lowers it.
                        targetAlpha = Mathf.Min(maxA, 0.44f);
                        speed = 1.4f;
                    }
                    else if (inAnimation || _sinkingAttackTimer > 0f)
                    {
                        float maxA = AttackMaxDarkness != null ? AttackMaxDarkness.Value : 0.52f;
                        // Sinking progress above 0.01 is clamped to 0..1; otherwise 0.5 is used.
                        // Example with default 0.52 and drive 0.5: Lerp(0.24, 0.52, 0.5) = 0.38.
                        float sinkingDrive = overrideSinking > 0.01f ? Mathf.Clamp01(overrideSinking) : 0.5f;
                        targetAlpha = Mathf.Lerp(0.24f, maxA, sinkingDrive);
                        speed = 1.5f;
                    }
                }
                else
                {
                    // Disabled effects, a missing player or a dead player clear every timer and
                    // the trap flag so none of them resume later, and the overlay fades out at 3
                    // per second.
                    _teleportBlackoutTimer = 0f;
                    _sinkingAttackTimer = 0f;
                    _teleportTrapActive = false;
                    speed = 3.0f;
                }

                // Moves at most speed × deltaTime per frame; at 5 per second, 0 to 0.97 takes
                // about 0.19 s.
                _currentDarkAlpha = Mathf.MoveTowards(_currentDarkAlpha, targetAlpha, Time.deltaTime * speed);

                // During a blackout, or above 0.68 alpha, order 500 draws the overlay over other
                // overlay canvases; otherwise -5 keeps them visible above it.
                _darkCanvas.sortingOrder = (_teleportBlackoutTimer > 0f || _currentDarkAlpha > 0.68f) ? 500 : -5;
                // Hidden near zero alpha; the color is written only while the image is shown.
                _darkImage.enabled = _currentDarkAlpha > 0.002f;

                if (_darkImage.enabled)
                {
                    _darkImage.color = new Color(0f, 0f, 0f, _currentDarkAlpha);
                }
            }
        }

        /// <summary>
        /// Returns the first match across all loaded assemblies, or null; exceptions thrown by
        /// individual assemblies are swallowed so the search continues.
        /// </summary>
        private static Type FindTypeSafe(string fullName)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type t = asm.GetType(fullName, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Patches CREnemyDefinition.CreateEnemyConfig only when that type is loaded; any
        /// exception, including a failed lookup or patch, is logged as a warning.
        /// </summary>
        private static void PatchCreateEnemyConfig(Harmony harmony)
        {
            try
            {
                Type crType = FindTypeSafe("CodeRebirthLib.ContentManagement.Enemies.CREnemyDefinition");
                if (crType == null) return;

                MethodInfo createEnemyConfig = crType.GetMethod("CreateEnemyConfig", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (createEnemyConfig == null)
                {
                    Log.LogWarning("No se encontro CREnemyDefinition.CreateEnemyConfig.");
                    return;
                }

                // Looked up by exact name as private statics, so renaming either method breaks
                // this patch.
                MethodInfo pre = typeof(Plugin).GetMethod("CreateEnemyConfigPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo post = typeof(Plugin).GetMethod("CreateEnemyConfigPostfix", BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(createEnemyConfig, prefix: new HarmonyMethod(pre), postfix: new HarmonyMethod(post));
            }
            catch (Exception ex)
            {
                Log.LogWarning("No se pudo parchear CreateEnemyConfig: " + ex.Message);
            }
        }

        /// <summary>
        /// The prefix runs before the original, and Harmony binds data and enemyName to its
        /// arguments by name. For "Pandora" (case-insensitive) it overwrites the public fields it
        /// finds with the boosted strings, powerLevel 1.5 and maxSpawnCount 2; absent fields are
        /// skipped.
        /// </summary>
        private static void CreateEnemyConfigPrefix(object data, string enemyName)
        {
            if (BoostPandoraSpawns == null || !BoostPandoraSpawns.Value) return;
            if (data == null || !string.Equals(enemyName, "Pandora", StringComparison.OrdinalIgnoreCase)) return;

            Type t = data.GetType();
            FieldInfo spawnWeights = t.GetField("spawnWeights");
            FieldInfo weatherMultipliers = t.GetField("weatherMultipliers");
            FieldInfo powerLevel = t.GetField("powerLevel");
            FieldInfo maxSpawnCount = t.GetField("maxSpawnCount");

            if (spawnWeights != null) spawnWeights.SetValue(data, DefaultBoostedSpawnWeights);
            if (weatherMultipliers != null) weatherMultipliers.SetValue(data, DefaultBoostedWeatherMultipliers);
            if (powerLevel != null) powerLevel.SetValue(data, 1.5f);
            if (maxSpawnCount != null) maxSpawnCount.SetValue(data, 2);

            Log.LogInfo("Ajustados valores de spawn por defecto para Pandora (lunas basicas, climas y MaxSpawnCount=2).");
        }

        /// <summary>
        /// The postfix edits the returned config entries only when all of these hold: MaxSpawnCount
        /// is 1, SpawnWeights contains "Experimentation:0", and both entries exist. Once rewritten,
        /// MaxSpawnCount is 2, so those entries no longer match.
        /// </summary>
        private static void CreateEnemyConfigPostfix(string enemyName, object __result)
        {
            if (BoostPandoraSpawns == null || !BoostPandoraSpawns.Value) return;
            if (__result == null || !string.Equals(enemyName, "Pandora", StringComparison.OrdinalIgnoreCase)) return;

            Type t = __result.GetType();
            // Each field is read as a public field; `as` yields null on a type mismatch, so
            // mismatched entries are treated as absent.
            ConfigEntry<string> spawnWeights = t.GetField("SpawnWeights") != null ? t.GetField("SpawnWeights").GetValue(__result) as ConfigEntry<string> : null;
            ConfigEntry<string> weatherMultipliers = t.GetField("WeatherMultipliers") != null ? t.GetField("WeatherMultipliers").GetValue(__result) as ConfigEntry<string> : null;
            ConfigEntry<float> powerLevel = t.GetField("PowerLevel") != null ? t.GetField("PowerLevel").GetValue(__result) as ConfigEntry<float> : null;
            ConfigEntry<int> maxSpawnCount = t.GetField("MaxSpawnCount") != null ? t.GetField("MaxSpawnCount").GetValue(__result) as ConfigEntry<int> : null;

            if (maxSpawnCount != null && maxSpawnCount.Value == 1 &&
                spawnWeights != null && spawnWeights.Value != null &&
                spawnWeights.Value.Contains("Experimentation:0"))
            {
                spawnWeights.Value = DefaultBoostedSpawnWeights;
                if (weatherMultipliers != null) weatherMultipliers.Value = DefaultBoostedWeatherMultipliers;
                // Power level is changed only when it is within 0.01 of 2.0; any other value is
                // left as it stands.
                if (powerLevel != null && Math.Abs(powerLevel.Value - 2.0f) < 0.01f) powerLevel.Value = 1.5f;
                maxSpawnCount.Value = 2;
                Log.LogInfo("Actualizada configuracion existente de Pandora a spawns mas habituales (MaxSpawnCount=2).");
            }
        }

        /// <summary>
        /// Reads the Pandora mod's static Mod instance and asks AllEnemies for a first item. If one
        /// exists, nothing is done. Otherwise it patches targeting and invokes the mod's minigame
        /// Init and RegisterContentHandlers itself; any exception is logged as an error.
        /// </summary>
        private static void TryRecoverPandoraStartup(Harmony harmony)
        {
            try
            {
                Type pandoraEnemyType = FindTypeSafe("PandoraEnemy.PandoraEnemy");
                if (pandoraEnemyType == null) return;

                PropertyInfo modProp = AccessTools.Property(pandoraEnemyType, "Mod");
                object modInstance = modProp != null ? modProp.GetValue(null, null) : null;
                if (modInstance == null) return;

                MethodInfo allEnemies = AccessTools.Method(modInstance.GetType(), "AllEnemies");
                if (allEnemies == null) return;

                // Only the first element is read, and the enumerator is disposed when it supports
                // that.
                var enumerable = allEnemies.Invoke(modInstance, null) as System.Collections.IEnumerable;
                bool hasAnyEnemy = false;
                if (enumerable != null)
                {
                    var it = enumerable.GetEnumerator();
                    hasAnyEnemy = it.MoveNext();
                    if (it is System.IDisposable d) d.Dispose();
                }
                if (hasAnyEnemy)
                {
                    Log.LogInfo("PandoraEnemy ya inicializo correctamente sus contenidos.");
                    return;
                }

                // Same lookups as ResolvePandoraPlayerDataReflection; the targeting postfix below
                // is patched only if both handles resolve.
                Type dataType = FindTypeSafe("PandoraEnemy.PandoraAdditionalPlayerData");
                if (dataType != null)
                {
                    _getOrCreatePlayerDataMethod = AccessTools.Method(dataType, "GetOrCreate", new Type[] { typeof(PlayerControllerB) });
                    _inAnimationWithPandoraField = AccessTools.Field(dataType, "inAnimationWithPandora");
                }

                // This is the base EnemyAI method, so the postfix affects every enemy type, not
                // just Pandora.
                MethodInfo playerTargetable = typeof(EnemyAI).GetMethod("PlayerIsTargetable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (playerTargetable != null && _getOrCreatePlayerDataMethod != null && _inAnimationWithPandoraField != null)
                {
                    MethodInfo postfix = AccessTools.Method(typeof(Plugin), "PlayerIsTargetablePostfix");
                    harmony.Patch(playerTargetable, postfix: new HarmonyMethod(postfix));
                }

                // Init is invoked statically with a null target, and RegisterContentHandlers on
                // the mod instance, in that order; either is skipped when not found.
                Type spacebarType = FindTypeSafe("PandoraEnemy.Patches.SpacebarMinigamePatches");
                MethodInfo spacebarInit = spacebarType != null ? AccessTools.Method(spacebarType, "Init") : null;
                if (spacebarInit != null) spacebarInit.Invoke(null, null);

                MethodInfo registerHandlers = AccessTools.Method(modInstance.GetType(), "RegisterContentHandlers");
                if (registerHandlers != null) registerHandlers.Invoke(modInstance, null);

                Log.LogInfo("Parche de compatibilidad aplicado: PandoraEnemy recuperado e inicializado correctamente.");
            }
            catch (Exception ex)
            {
                Log.LogError("Error aplicando recuperacion de compatibilidad para PandoraEnemy: " + ex);
            }
        }

        /// <summary>
        /// This postfix only turns true into false: a player whose inAnimationWithPandora reference
        /// is set is reported untargetable to any enemy. False results are never changed, and each
        /// call invokes GetOrCreate by reflection.
        /// </summary>
        private static void PlayerIsTargetablePostfix(PlayerControllerB playerScript, ref bool __result)
        {
            if (!__result || playerScript == null || _getOrCreatePlayerDataMethod == null || _inAnimationWithPandoraField == null)
                return;

            object data = _getOrCreatePlayerDataMethod.Invoke(null, new object[] { playerScript });
            if (data == null) return;

            UnityEngine.Object animationPandora = _inAnimationWithPandoraField.GetValue(data) as UnityEngine.Object;
            if (animationPandora != null)
            {
                __result = false;
            }
        }

        /// <summary>
        /// The postfix is named by string and resolved on Plugin, which also finds private statics;
        /// a missing target method logs a warning and is skipped.
        /// </summary>
        private static void PatchIfPresent(Harmony harmony, Type targetType, string methodName, string postfix)
        {
            MethodInfo original = AccessTools.Method(targetType, methodName);
            if (original == null)
            {
                Log.LogWarning("Metodo no encontrado: " + targetType.Name + "." + methodName);
                return;
            }
            MethodInfo method = AccessTools.Method(typeof(Plugin), postfix);
            harmony.Patch(original, postfix: new HarmonyMethod(method));
        }

        /// <summary>
        /// Searches subfolders too and matches on the full lowercased path, including folder names,
        /// and the first rule that matches wins. Example: "idle_attack.wav" matches the attack rule
        /// before the idle rule, so it goes to AttackClips only; unmatched files stay only in
        /// AllClips.
        /// </summary>
        private static void LoadAllWavFiles(string voicesDir)
        {
            if (!Directory.Exists(voicesDir)) { Directory.CreateDirectory(voicesDir); return; }

            string[] files = Directory.GetFiles(voicesDir, "*.wav", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                try
                {
                    AudioClip clip = LoadWavFile(file);
                    if (clip == null) continue;
                    AllClips.Add(clip);

                    string lower = file.ToLowerInvariant();
                    if (lower.Contains("spawn") || lower.Contains("voz_1"))
                    {
                        SpawnClips.Add(clip);
                        AttackClips.Add(clip);
                    }
                    else if (lower.Contains("chase") || lower.Contains("attack") || lower.Contains("voz_2"))
                    {
                        AttackClips.Add(clip);
                    }
                    else if (lower.Contains("idle") || lower.Contains("voz_3"))
                    {
                        IdleClips.Add(clip);
                        AttackClips.Add(clip);
                    }
                }
                catch (Exception ex) { Log.LogError("Error cargando wav " + file + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Small RIFF/WAVE reader that checks the magic bytes and walks chunks from offset 12. It
        /// takes channels, rate and bits from a PCM "fmt " chunk and stops at the first "data"
        /// chunk. Without a fmt chunk it assumes 1 channel, 44100 Hz and 16 bits; only 16-bit data
        /// is accepted.
        /// </summary>
        private static AudioClip LoadWavFile(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // 44 bytes is the smallest canonical PCM header; shorter files return null.
            if (bytes.Length < 44) return null;
            if (bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F') return null;
            if (bytes[8] != 'W' || bytes[9] != 'A' || bytes[10] != 'V' || bytes[11] != 'E') return null;

            int channels = 1, sampleRate = 44100, bitsPerSample = 16;
            int dataOffset = -1, dataLen = 0;
            int pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                string chunkId = Encoding.ASCII.GetString(bytes, pos, 4);
                int chunkSize = BitConverter.ToInt32(bytes, pos + 4);
                pos += 8;
                // Clamps the chunk size to the bytes remaining, so a truncated data chunk still
                // loads what is present.
                if (pos + chunkSize > bytes.Length) chunkSize = bytes.Length - pos;

                if (chunkId == "fmt " && chunkSize >= 16)
                {
                    short audioFmt = BitConverter.ToInt16(bytes, pos);
                    if (audioFmt != 1) { Log.LogWarning("WAV no es PCM sin comprimir (" + path + ")"); return null; }
                    channels = BitConverter.ToInt16(bytes, pos + 2);
                    sampleRate = BitConverter.ToInt32(bytes, pos + 4);
                    bitsPerSample = BitConverter.ToInt16(bytes, pos + 14);
                }
                else if (chunkId == "data") { dataOffset = pos; dataLen = chunkSize; break; }
                pos += chunkSize;
                // RIFF chunks are padded to an even size, so an odd size skips one pad byte.
                if ((chunkSize & 1) == 1) pos++;
            }

            if (dataOffset < 0 || dataLen <= 0 || bitsPerSample != 16) return null;

            // Two bytes per sample, and an odd trailing byte is dropped; dividing by 32768 maps
            // -32768..32767 into -1.0..about 0.99997.
            int sampleCount = dataLen / 2;
            float[] floats = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                short sample = BitConverter.ToInt16(bytes, dataOffset + i * 2);
                floats[i] = sample / 32768.0f;
            }
            // Samples are interleaved, so frames = samples / channels. Example: 88200 data bytes
            // in stereo give 44100 samples and 22050 frames, which is 0.5 s at 44100 Hz.
            int frameCount = sampleCount / channels;
            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frameCount, channels, sampleRate, false);
            clip.SetData(floats, 0);
            return clip;
        }

        /// <summary>
        /// Lazily adds a child object with a 3D source that is at full volume up to 12 m and falls
        /// linearly to silence at 45 m. The first ambient line is allowed after 2 s and the first
        /// action line after 0.5 s.
        /// </summary>
        private static VoiceState GetOrCreateState(EnemyAI enemy)
        {
            VoiceState state;
            if (!States.TryGetValue(enemy, out state))
            {
                GameObject host = new GameObject("PandoraVoiceAudio");
                host.transform.SetParent(enemy.transform, false);
                AudioSource source = host.AddComponent<AudioSource>();
                source.spatialBlend = 1.0f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 12.0f;
                source.maxDistance = MaxAudibleDistance;
                source.dopplerLevel = 0.0f;
                source.priority = 64;
                source.volume = VoiceVolume != null ? VoiceVolume.Value : 1.0f;
                source.playOnAwake = false;
                state = new VoiceState { Source = source, NextAmbientTime = Time.time + 2.0f, NextActionTime = Time.time + 0.5f, LastBehaviourState = enemy.currentBehaviourStateIndex };
                States.Add(enemy, state);
            }
            return state;
        }

        /// <summary>
        /// Returns true when no local player is known, so lines can still play; otherwise the check
        /// is within 45 m.
        /// </summary>
        private static bool IsLocalPlayerNear(EnemyAI enemy)
        {
            GameNetworkManager nm = GameNetworkManager.Instance;
            if (nm == null || nm.localPlayerController == null) return true;
            float dist = Vector3.Distance(enemy.transform.position, nm.localPlayerController.transform.position);
            return dist <= MaxAudibleDistance;
        }

        /// <summary>
        /// The gates run in order: alive, near, source idle, cooldown, non-empty pool. That allows
        /// one line at a time per Pandora. isAction picks which cooldown to check, but both are
        /// pushed back after any play.
        /// </summary>
        private static void TryPlay(EnemyAI enemy, List<AudioClip> preferred, bool isAction)
        {
            if (enemy == null || enemy.isEnemyDead) return;
            if (!IsLocalPlayerNear(enemy)) return;

            VoiceState st = GetOrCreateState(enemy);
            if (st.Source == null || st.Source.isPlaying) return;

            float cooldown = isAction ? st.NextActionTime : st.NextAmbientTime;
            if (Time.time < cooldown) return;

            // An empty preferred pool falls back to AllClips; for example, with only voz_2 files,
            // the idle hooks draw from the attack clips.
            List<AudioClip> pool = (preferred != null && preferred.Count > 0) ? preferred : AllClips;
            if (pool.Count == 0) return;

            AudioClip clip = pool[Rng.Next(pool.Count)];
            if (clip == null) return;

            st.Source.volume = VoiceVolume != null ? VoiceVolume.Value : 1.0f;
            st.Source.clip = clip;
            st.Source.Play();

            float end = Time.time + clip.length;
            st.NextActionTime = end + ActionCooldownSeconds;
            st.NextAmbientTime = end + AmbientCooldownSeconds;
            Log.LogDebug("Pandora hablando: " + clip.name);
        }

        /// <summary>
        /// Clears the 2 s ambient delay set at creation, so the spawn line can play at once.
        /// </summary>
        private static void OnStart(EnemyAI __instance)
        {
            TrackPandora(__instance);
            VoiceState st = GetOrCreateState(__instance);
            st.NextAmbientTime = 0f;
            TryPlay(__instance, SpawnClips, false);
        }

        /// <summary>
        /// Runs every frame for each Pandora. A change from state 0 to a higher state tries an
        /// attack line and returns, which skips the idle attempt that frame; every other frame
        /// tries an idle line, limited by the ambient cooldown even while chasing.
        /// </summary>
        private static void OnUpdate(EnemyAI __instance)
        {
            if (__instance == null || __instance.isEnemyDead) return;
            TrackPandora(__instance);

            VoiceState st = GetOrCreateState(__instance);
            if (__instance.currentBehaviourStateIndex != st.LastBehaviourState)
            {
                bool wasIdle = (st.LastBehaviourState == 0);
                st.LastBehaviourState = __instance.currentBehaviourStateIndex;
                if (wasIdle && st.LastBehaviourState > 0)
                {
                    TryPlay(__instance, AttackClips, true);
                    return;
                }
            }
            TryPlay(__instance, IdleClips, false);
        }

        /// <summary>
        /// DoIdle uses the ambient cooldown; the chase and attack hooks below use the shorter
        /// action cooldown.
        /// </summary>
        private static void OnIdle(EnemyAI __instance) { TryPlay(__instance, IdleClips, false); }
        private static void OnAttackOrChase(EnemyAI __instance) { TryPlay(__instance, AttackClips, true); }

        /// <summary>
        /// Reads the reference's "_playerID" and returns true only when it indexes allPlayerScripts
        /// in range and that slot is the local player.
        /// </summary>
        private static bool IsLocalPlayerRef(object playerRefObj)
        {
            GameNetworkManager nm = GameNetworkManager.Instance;
            PlayerControllerB localPlayer = nm != null ? nm.localPlayerController : null;
            if (localPlayer == null || playerRefObj == null) return false;

            if (_playerRefIdField == null) _playerRefIdField = AccessTools.Field(playerRefObj.GetType(), "_playerID");
            if (_playerRefIdField == null || StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
                return false;

            int pid = (int)_playerRefIdField.GetValue(playerRefObj);
            var players = StartOfRound.Instance.allPlayerScripts;
            return pid >= 0 && pid < players.Length && players[pid] == localPlayer;
        }

        /// <summary>
        /// Darkness is applied only when the target is the local player; the voice line is tried
        /// for any target.
        /// </summary>
        private static void OnAttackImmediate(EnemyAI __instance, object playerRef)
        {
            if (IsLocalPlayerRef(playerRef)) _sinkingAttackTimer = 1.2f;
            TryPlay(__instance, AttackClips, true);
        }

        /// <summary>
        /// Clearing the timer leaves the overlay to the inAnimationWithPandora reading while the
        /// minigame runs.
        /// </summary>
        private static void OnBeatMashMinigame(EnemyAI __instance, object playerRef)
        {
            if (IsLocalPlayerRef(playerRef)) _sinkingAttackTimer = 0f;
        }

        /// <summary>
        /// The trap darkness follows the flag for the local player, and a voice line is tried only
        /// when trapping starts.
        /// </summary>
        private static void OnSetTeleportTrapped(EnemyAI __instance, object playerRef, bool trapped)
        {
            if (IsLocalPlayerRef(playerRef)) _teleportTrapActive = trapped;
            if (trapped) TryPlay(__instance, AttackClips, true);
        }

        /// <summary>
        /// The teleport ends the trap state and starts the 1.65 s blackout, which takes priority
        /// over the trap and sinking states.
        /// </summary>
        private static void OnTeleportImmediate(EnemyAI __instance, object playerRef)
        {
            if (IsLocalPlayerRef(playerRef))
            {
                _teleportTrapActive = false;
                _teleportBlackoutTimer = 1.65f;
            }
            TryPlay(__instance, AttackClips, true);
        }

        private static void OnTeleportSearchReset(EnemyAI __instance) { TryPlay(__instance, AttackClips, true); }
        /// <summary>
        /// Stops tracking and silences the voice; the state entry stays in the weak table until its
        /// key is collected.
        /// </summary>
        private static void OnKill(EnemyAI __instance)
        {
            if (__instance != null) ActivePandoras.Remove(__instance);
            if (__instance != null && States.TryGetValue(__instance, out VoiceState st) && st.Source != null) st.Source.Stop();
        }
    }
}
