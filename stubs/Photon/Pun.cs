// Stand-in for Photon.Pun (PhotonNetwork, PhotonView, the prefab pool): one room in memory. Offline
// (the default) this machine is alone in an offline room and is its master client; JoinRoomOnline
// makes the room networked, and AddPlayer / RemovePlayer let other players in and out. Events and
// RPCs reach this machine through the same paths whichever the mode.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    /// <summary>Prefabs from the cache, else from Resources (then cached); copies are handed out
    /// inactive so their views can be set up first.</summary>
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out var prefab) || prefab == null)
            {
                prefab = Resources.Load<GameObject>(prefabId);
                if (prefab == null)
                {
                    Debug.LogError($"DefaultPool failed to load \"{prefabId}\": no such prefab in Resources.");
                    return null;
                }
                ResourceCache[prefabId] = prefab;
            }
            bool wasActive = prefab.activeSelf;
            if (wasActive) prefab.SetActive(false);
            var copy = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (wasActive) prefab.SetActive(true);
            return copy;
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public static class PhotonNetwork
    {
        private static bool _offlineMode = true;
        private static IPunPrefabPool _prefabPool;
        private static int _lastViewId = 100000;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        static PhotonNetwork() { NetworkingClient.CurrentRoom = new Room("offline room", NetworkingClient.LocalPlayer); }

        /// <summary>true: a fresh offline room with only this machine; false: out of it.</summary>
        public static bool OfflineMode
        {
            get => _offlineMode;
            set
            {
                _offlineMode = value;
                NetworkingClient.CurrentRoom = value ? new Room("offline room", LocalPlayer) : null;
            }
        }

        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => LocalPlayer.IsMasterClient;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static Player[] PlayerList => CurrentRoom?.Players.Values.OrderBy(p => p.ActorNumber).ToArray() ?? new Player[0];
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();
        public static double Time => UnityEngine.Time.timeAsDouble;

        public static IPunPrefabPool PrefabPool
        {
            get => _prefabPool ?? (_prefabPool = new DefaultPool());
            set => _prefabPool = value;
        }

        /// <summary>A new networked room with this machine in it as master client.</summary>
        public static void JoinRoomOnline()
        {
            _offlineMode = false;
            NetworkingClient.CurrentRoom = new Room("room", LocalPlayer);
        }

        /// <summary>Another player joins the room (an offline room holds nobody else, so this goes
        /// online first).</summary>
        public static Player AddPlayer(string nickName, Hashtable props)
        {
            if (!InRoom || OfflineMode) JoinRoomOnline();
            var p = new Player(0, nickName, false);
            if (props != null) p.SetCustomProperties(props);
            CurrentRoom.Join(p);
            return p;
        }

        /// <summary>Another player leaves; when he was master, the lowest actor number takes over.</summary>
        public static bool RemovePlayer(Player player)
        {
            if (player == null || player.IsLocal || CurrentRoom == null || !CurrentRoom.Players.Remove(player.ActorNumber)) return false;
            if (CurrentRoom.MasterClientId == player.ActorNumber) CurrentRoom.MasterClientId = CurrentRoom.Players.Keys.Min();
            return true;
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (CurrentRoom == null || masterClientPlayer == null || !CurrentRoom.Players.ContainsKey(masterClientPlayer.ActorNumber)) return false;
            CurrentRoom.MasterClientId = masterClientPlayer.ActorNumber;
            return true;
        }

        /// <summary>Sends an event to the room; this machine gets it when it is among the receivers.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var to = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            if (to == ReceiverGroup.All || (to == ReceiverGroup.MasterClient && IsMasterClient))
                NetworkingClient.Receive(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            return true;
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            InRoom ? Spawn(prefabName, position, rotation, data, LocalPlayer.ActorNumber) : null;

        /// <summary>An object of the room (owned by whoever is master); only the master client makes them.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient)
            {
                Debug.LogError($"Only the master client can instantiate room objects ({prefabName}).");
                return null;
            }
            return Spawn(prefabName, position, rotation, data, 0);
        }

        /// <summary>An item of the room, from the game's item prefabs (Resources "0_Items/NAME");
        /// a kinematic one stays where it is put.</summary>
        public static GameObject InstantiateItemRoom(string itemName, Vector3 position, Quaternion rotation, bool isKinematic = false)
        {
            var go = InstantiateRoomObject("0_Items/" + itemName, position, rotation);
            var body = go != null ? go.GetComponent<Rigidbody>() : null;
            if (body != null && isKinematic) body.isKinematic = true;
            return go;
        }

        public static void Destroy(GameObject targetGo)
        {
            if (targetGo != null) PrefabPool.Destroy(targetGo);
        }

        private static GameObject Spawn(string prefabId, Vector3 position, Quaternion rotation, object[] data, int owner)
        {
            var go = PrefabPool.Instantiate(prefabId, position, rotation);
            if (go == null) return null;
            foreach (var view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = ++_lastViewId;
                view.OwnerActorNr = owner;
                view.InstantiationData = data;
            }
            go.SetActive(true);
            return go;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        /// <summary>The number a scene object is given in the scene; it is its ViewID until one
        /// is allocated.</summary>
        public int sceneViewId;
        private int _viewId;

        public int ViewID { get => _viewId != 0 ? _viewId : sceneViewId; set => _viewId = value; }
        /// <summary>0 for a scene or room object, which the master client controls.</summary>
        public int OwnerActorNr { get; set; }
        public object[] InstantiationData { get; set; }

        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr != 0 ? OwnerActorNr : PhotonNetwork.CurrentRoom.MasterClientId);
        public bool IsMine => !PhotonNetwork.InRoom || (Owner != null && Owner.IsLocal);

        /// <summary>Runs the named method on every component of this object that has one taking
        /// these arguments, when the target includes this machine.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool here = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer
                        || target == RpcTarget.AllBufferedViaServer || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (!here) return;
            var args = parameters ?? new object[0];
            int ran = 0;
            foreach (var c in GetComponents<MonoBehaviour>())
                for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == methodName && Fits(x.GetParameters(), args));
                    if (m == null) continue;
                    m.Invoke(c, args);
                    ran++;
                    break;
                }
            if (ran == 0) Debug.LogError($"PhotonView {ViewID} ({name}): no method {methodName} taking {args.Length} arguments.");
        }

        private static bool Fits(ParameterInfo[] ps, object[] args)
        {
            if (ps.Length != args.Length) return false;
            for (int i = 0; i < ps.Length; i++)
                if (args[i] == null ? ps[i].ParameterType.IsValueType : !ps[i].ParameterType.IsInstanceOfType(args[i])) return false;
            return true;
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView _photonView;
        public PhotonView photonView => _photonView != null ? _photonView : (_photonView = GetComponent<PhotonView>());
    }
}
