// Stand-in for Unity.Netcode: one host, which is the server and owns every object unless a test says otherwise.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton;

        public bool IsServer = true;
        public ulong LocalClientId;
        public readonly List<GameObject> NetworkPrefabs = new List<GameObject>();

        public void AddNetworkPrefab(GameObject prefab) => NetworkPrefabs.Add(prefab);

        private void Awake() => Singleton = this;
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong OwnerClientId;

        public bool IsOwner => NetworkManager.Singleton == null || NetworkManager.Singleton.LocalClientId == OwnerClientId;
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsOwner => NetworkObject == null || NetworkObject.IsOwner;

        public virtual void OnDestroy()
        {
        }
    }
}
