// Plain stand-in for the PandoraEnemy add-on: its plugin and content, the enemy, its per-player
// data and the player reference its RPCs carry, with only the members this project reaches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using CodeRebirthLib.ContentManagement.Enemies;
using GameNetcodeStuff;
using PandoraEnemy.Patches;
using UnityEngine;

namespace PandoraEnemy
{
    [BepInPlugin("com.github.xuuxiaolan.pandoraenemy", "PandoraEnemy", "1.0.0")]
    public class PandoraEnemy : BaseUnityPlugin
    {
        // Set by the host to stand in for a start that throws before the content is registered.
        public static bool FailStart;

        public static PandoraContent Mod { get; private set; }

        private void Awake()
        {
            Mod = new PandoraContent(Config);
            if (FailStart) throw new InvalidOperationException("PandoraEnemy failed to start before registering its content.");
            Mod.RegisterContentHandlers();
            SpacebarMinigamePatches.Init();
        }
    }

    public class PandoraContent
    {
        private readonly ConfigFile _config;
        private readonly List<CREnemyDefinition> _enemies = new List<CREnemyDefinition>();

        public PandoraContent(ConfigFile config)
        {
            _config = config;
        }

        public IEnumerable<CREnemyDefinition> AllEnemies() => _enemies;

        public void RegisterContentHandlers()
        {
            var pandora = new CREnemyDefinition(_config);
            pandora.CreateEnemyConfig(new EnemyData
            {
                spawnWeights = "Vanilla:15,Custom:15,Experimentation:0,Assurance:10,Vow:15,Rend:25,Dine:25,Titan:20,Artifice:25",
                weatherMultipliers = "None:1,Rainy:1.1,Stormy:1.2,Foggy:1.2,Eclipsed:1.3",
                powerLevel = 2f,
                maxSpawnCount = 1,
            }, "Pandora");
            _enemies.Add(pandora);
        }
    }

    public class PandoraAdditionalPlayerData
    {
        private static readonly ConditionalWeakTable<PlayerControllerB, PandoraAdditionalPlayerData> _playerData = new ConditionalWeakTable<PlayerControllerB, PandoraAdditionalPlayerData>();

        public UnityEngine.Object inAnimationWithPandora;
        public float OverrideSinkingValue;

        public static PandoraAdditionalPlayerData GetOrCreate(PlayerControllerB player)
        {
            return _playerData.GetOrCreateValue(player);
        }
    }

    /// <summary>
    /// A player as an RPC carries it: the index into StartOfRound.allPlayerScripts.
    /// </summary>
    public struct PlayerControllerReference
    {
        private int _playerID;

        public static implicit operator PlayerControllerReference(PlayerControllerB player)
        {
            return new PlayerControllerReference { _playerID = Array.IndexOf(StartOfRound.Instance.allPlayerScripts, player) };
        }

        public static implicit operator PlayerControllerB(PlayerControllerReference reference)
        {
            return StartOfRound.Instance.allPlayerScripts[reference._playerID];
        }
    }
}

namespace PandoraEnemy.Patches
{
    public static class SpacebarMinigamePatches
    {
        public static bool Initialized { get; private set; }

        public static void Init()
        {
            Initialized = true;
        }
    }
}

namespace PandoraEnemy.Content.Enemies
{
    /// <summary>
    /// States: 0 idle, 1 chasing, 2 attacking. The sinking attack drags its player down until the
    /// beat-mash starts; a trap holds the player until the teleport, which sends Pandora back to
    /// searching.
    /// </summary>
    public class PandoraEnemyAI : EnemyAI
    {
        private PlayerControllerB _sinkingPlayer;

        public override void Start()
        {
            base.Start();
        }

        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;
            if (currentBehaviourStateIndex == 0) DoIdle();
            else if (currentBehaviourStateIndex == 1) DoChasing();
            else DoAttacking();

            if (_sinkingPlayer != null)
            {
                PandoraAdditionalPlayerData data = PandoraAdditionalPlayerData.GetOrCreate(_sinkingPlayer);
                data.OverrideSinkingValue = Mathf.Min(1f, data.OverrideSinkingValue + Time.deltaTime * 0.4f);
            }
        }

        public void DoIdle()
        {
        }

        public void DoChasing()
        {
        }

        public void ChooseNextAttack()
        {
            currentBehaviourStateIndex = 2;
        }

        public void DoAttacking()
        {
        }

        public void BeginSinkingClientRPC(PlayerControllerReference playerRef)
        {
            _sinkingPlayer = playerRef;
            PandoraAdditionalPlayerData data = PandoraAdditionalPlayerData.GetOrCreate(playerRef);
            data.inAnimationWithPandora = this;
            data.OverrideSinkingValue = 0f;
        }

        public void PlayerBeatMashMinigameClientRPC(PlayerControllerReference playerRef)
        {
            _sinkingPlayer = null;
        }

        public void SetTeleportTrappedClientRPC(PlayerControllerReference playerRef, bool trapped)
        {
            Release(playerRef);
            if (trapped) PandoraAdditionalPlayerData.GetOrCreate(playerRef).inAnimationWithPandora = this;
        }

        public void TeleportPlayerClientRPC(PlayerControllerReference playerRef)
        {
            PlayerControllerB player = playerRef;
            Release(player);
            player.transform.position = player.transform.position + new Vector3(0f, 0f, -8f);
            TeleportAndResetSearchRoutine();
        }

        public void TeleportAndResetSearchRoutine()
        {
            currentBehaviourStateIndex = 0;
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            if (_sinkingPlayer != null) Release(_sinkingPlayer);
        }

        private void Release(PlayerControllerB player)
        {
            if (player == _sinkingPlayer) _sinkingPlayer = null;
            PandoraAdditionalPlayerData data = PandoraAdditionalPlayerData.GetOrCreate(player);
            data.inAnimationWithPandora = null;
            data.OverrideSinkingValue = 0f;
        }
    }
}
