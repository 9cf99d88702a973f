// Plain stand-in for the game's Assembly-CSharp: the types and members this project reaches,
// each doing a small real thing, with the newer signatures the compatibility patcher forwards to.
using GameNetcodeStuff;
using UnityEngine;

public class EnemyAI : MonoBehaviour
{
    public bool isEnemyDead;
    public int currentBehaviourStateIndex;
    public bool meshesEnabled = true;
    public bool meshesOverrideDoNotSet;
    public bool meshesSkipScanNode;

    public virtual void Start()
    {
    }

    public virtual void Update()
    {
    }

    public void EnableEnemyMesh(bool enable, bool overrideDoNotSet, bool skipScanNode)
    {
        meshesEnabled = enable;
        meshesOverrideDoNotSet = overrideDoNotSet;
        meshesSkipScanNode = skipScanNode;
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript)
    {
        return playerScript != null && !playerScript.isPlayerDead;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts;

    private void Awake()
    {
        Instance = this;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerDead;
        public int causeOfDeath;
        public Vector3 placeOfDeath;
        public bool keptItems;

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody, int causeOfDeath, int deathAnimation, Vector3 positionOffset, bool keepItems)
        {
            isPlayerDead = true;
            this.causeOfDeath = causeOfDeath;
            placeOfDeath = transform.position + positionOffset;
            keptItems = keepItems;
        }

        // A layer mask of 0 sees through nothing; -1 takes every layer.
        public bool HasLineOfSightToPosition(Vector3 pos, float width, int range, float proximityAwareness, int layerMask)
        {
            // This stub checks distance alone and ignores width and proximityAwareness; the game's
            // method also tests the view angle and casts a line against the layer mask.
            return layerMask != 0 && Vector3.Distance(transform.position, pos) <= range;
        }
    }
}
