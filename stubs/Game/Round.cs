// Stand-in for Lethal Company's round: the ship and its players, the level and its landing, the time of day,
// the local player's client. Plain game rules only where a job needs them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum LevelWeatherType
{
    None = -1,
    DustClouds,
    Rainy,
    Stormy,
    Foggy,
    Flooded,
    Eclipsed
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public bool levelIncludesSnowFootprints;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
}

[System.Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public bool inShipPhase = true;
    public bool allPlayersDead;
    public int randomMapSeed;
    public Transform shipLandingPosition;
    public Transform elevatorTransform;
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public DissonanceComms voiceChatModule;

    private void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public SelectableLevel currentLevel;
    public List<EnemyAINestSpawnObject> enemyNestSpawnObjects = new List<EnemyAINestSpawnObject>();
    public int numberOfEnemiesInScene;

    private void Awake() => Instance = this;

    // lands: the level is current, the ship phase over, and each outside enemy that may come has its nest spawned
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        StartOfRound.Instance.randomMapSeed = randomSeed;
        StartOfRound.Instance.inShipPhase = false;
        var random = new System.Random(randomSeed);
        GameObject[] nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        foreach (SpawnableEnemyWithRarity spawnable in newLevel.OutsideEnemies)
        {
            if (spawnable.rarity <= 0 || spawnable.enemyType.nestSpawnPrefab == null) continue;
            Vector3 position = nodes.Length > 0 ? nodes[random.Next(nodes.Length)].transform.position : Vector3.zero;
            Instantiate(spawnable.enemyType.nestSpawnPrefab, position, Quaternion.identity);
        }
    }

    public GameObject SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType)
    {
        return Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
    }

    // every enemy within range hears it
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        foreach (EnemyAI enemy in FindObjectsOfType<EnemyAI>().Where(e => Vector3.Distance(e.transform.position, noisePosition) <= noiseRange))
        {
            enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
        }
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;

    public float normalizedTimeOfDay;
    public int numberOfHours = 18;

    private void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
}
