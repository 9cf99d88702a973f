// Plain stand-in for the PandoraEnemy add-on: the enemy, its per-player data and the player
// reference its RPCs carry, with only the members this project reaches.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace PandoraEnemy
{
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
