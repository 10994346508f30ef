// Stand-in for Lethal Company's enemy base: states switched through its Rpcs, the AI interval on its owner,
// its agent moved to the destination it set, a touching player handed on, hits relayed to the owner,
// stun heard and counted down, death.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public GameObject nestSpawnPrefab;
    public bool useMinEnemyThresholdForNest;
    public int minEnemiesToSpawnNest;
    public AudioClip stunSFX;
}

[System.Serializable]
public class EnemyBehaviourState
{
}

public class AISearchRoutine
{
    public bool inProgress;
}

public class EnemyAINestSpawnObject : MonoBehaviour
{
    public EnemyType enemyType;
    public Transform[] nestPositions;

    private void Awake() => RoundManager.Instance?.enemyNestSpawnObjects.Add(this);

    private void OnDestroy() => RoundManager.Instance?.enemyNestSpawnObjects.Remove(this);
}

// the enemy's touch trigger: a player's collider inside it is handed to the enemy
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    private void OnTriggerStay(Collider other)
    {
        if (other.gameObject.tag == "Player") mainScript.OnCollideWithPlayer(other);
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange;
    public int minRange;
    public string headerText;
    public string subText;
    public int scrapValue;
}

public abstract class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureVoice;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public int thisEnemyIndex;
    public bool isOutside = true;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public float stunNormalizedTimer;
    public PlayerControllerB stunnedByPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public AISearchRoutine currentSearch;
    public float AIIntervalTime = 0.2f;
    private float nextInterval;

    public virtual void Awake()
    {
    }

    public virtual void Start()
    {
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        thisEnemyIndex = RoundManager.Instance.numberOfEnemiesInScene++;
    }

    public virtual void Update()
    {
        stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
        if (isEnemyDead || !IsOwner) return;
        if (moveTowardsDestination) agent.SetDestination(destination);
        nextInterval -= Time.deltaTime;
        if (nextInterval <= 0f)
        {
            nextInterval = AIIntervalTime;
            DoAIInterval();
        }
    }

    public virtual void DoAIInterval()
    {
    }

    /// <summary>
    /// checkForPath is ignored and the result is always true here, unlike the game, which with
    /// checkForPath set returns false when no path to the point exists.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        moveTowardsDestination = true;
        destination = NavMesh.SamplePosition(position, out NavMeshHit hit, 2.7f, NavMesh.AllAreas) ? hit.position : position;
        return true;
    }

    public void SwitchToBehaviourServerRpc(int stateIndex) => SwitchToBehaviourClientRpc(stateIndex);

    public void SwitchToBehaviourClientRpc(int stateIndex)
    {
        if (currentBehaviourStateIndex == stateIndex) return;
        currentBehaviourStateIndex = stateIndex;
        currentBehaviourState = stateIndex < enemyBehaviourStates.Length ? enemyBehaviourStates[stateIndex] : null;
    }

    /// <summary>
    /// This only marks the routine in progress; the game's StartSearch also starts a search that
    /// sends the enemy from node to node.
    /// </summary>
    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.inProgress = true;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search != null) search.inProgress = false;
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    // the local player, alive and on the same side of the building, touching an enemy that can hurt
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (player == null || player != GameNetworkManager.Instance.localPlayerController || isEnemyDead || inKillAnimation || stunNormalizedTimer > 0f) return null;
        if (player.isPlayerDead || !player.isPlayerControlled || !overrideIsInsideFactoryCheck && player.isInsideFactory == isOutside) return null;
        return player;
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    // runs HitEnemy on every client; the one instance here plays the owner's part
    public void HitEnemyServerRpc(int force, int playerWhoHit, bool playHitSFX, int hitID = -1)
    {
        PlayerControllerB player = playerWhoHit >= 0 && playerWhoHit < StartOfRound.Instance.allPlayerScripts.Length ? StartOfRound.Instance.allPlayerScripts[playerWhoHit] : null;
        NetworkManager network = NetworkManager.Singleton;
        ulong client = network.LocalClientId;
        network.LocalClientId = NetworkObject != null ? NetworkObject.OwnerClientId : client;
        try
        {
            HitEnemy(force, player, playHitSFX, hitID);
        }
        finally
        {
            network.LocalClientId = client;
        }
    }

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
        stunnedByPlayer = setToStunned ? setStunnedByPlayer : null;
        if (setToStunned && enemyType.stunSFX != null) creatureVoice.PlayOneShot(enemyType.stunSFX);
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead) return;
        isEnemyDead = true;
        agent.enabled = false;
        if (destroy) Destroy(gameObject);
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (IsOwner) KillEnemy(overrideDestroy);
    }
}
