// Stand-in for Photon.Pun: network views, their RPCs, and the MonoBehaviourPun base.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    // The game's global Player would otherwise win over the imported one.
    using Player = Photon.Realtime.Player;

    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer,
    }

    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        static int _lastId;

        // PhotonNetwork's set-up hooks the view registry to Engine.Reset.
        static PhotonView() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(PhotonNetwork).TypeHandle);

        int _viewId;
        // Not copied by Instantiate: a copy belongs to whoever made it.
        [NonSerialized] Player _owner;

        public int ViewID
        {
            get => _viewId;
            set
            {
                if (_viewId != 0 && Views.TryGetValue(_viewId, out var known) && ReferenceEquals(known, this)) Views.Remove(_viewId);
                _viewId = value;
                if (value != 0) Views[value] = this;
            }
        }

        // Stand-in: settable. Without an owner the view belongs to the room, i.e. the master client.
        public Player Owner
        {
            get => _owner ?? PhotonNetwork.CurrentRoom?.GetPlayer(PhotonNetwork.CurrentRoom.MasterClientId) ?? PhotonNetwork.LocalPlayer;
            set => _owner = value;
        }

        public bool IsMine => PhotonNetwork.OfflineMode
            || (_owner != null ? _owner.IsLocal : PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom);

        // A fresh id for every view, copies included.
        void Awake() => ViewID = ++_lastId;

        void OnDestroy()
        {
            if (_viewId != 0 && Views.TryGetValue(_viewId, out var known) && ReferenceEquals(known, this)) Views.Remove(_viewId);
        }

        public static PhotonView Find(int viewID)
            => Views.TryGetValue(viewID, out var view) && view != null ? view : null;

        // Runs the named method on this GameObject's components when the target includes this
        // client; records every call in SentRpcs.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            bool local = target == RpcTarget.All || target == RpcTarget.AllBuffered
                || target == RpcTarget.AllViaServer || target == RpcTarget.AllBufferedViaServer
                || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            // Nothing reaches other clients here: a call for Others, or for MasterClient when this
            // client is not master, is only recorded in SentRpcs, whereas PUN sends it over the
            // network to the clients it targets.
            SentRpcs.Add(new SentRpc(this, methodName, target, parameters));
            if (local) Execute(methodName, parameters);
        }

        void Execute(string methodName, object[] parameters)
        {
            bool found = false;
            foreach (var component in gameObject.GetComponents<MonoBehaviour>())
            {
                if (component == null) continue;
                MethodInfo method = FindMethod(component.GetType(), methodName, parameters);
                if (method == null) continue;
                found = true;
                try { method.Invoke(component, parameters); }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
            if (!found)
                Console.WriteLine($"[Error:Photon] PhotonView {ViewID} on {name} has no method {methodName} taking {parameters.Length} matching argument(s).");
        }

        /// <summary>
        /// Any method with a matching name and fitting argument types is taken, with no check for a
        /// [PunRPC] attribute, whereas PUN only calls methods marked with that attribute.
        /// </summary>
        static MethodInfo FindMethod(Type type, string name, object[] args)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var method in type.GetMethods(flags))
                {
                    if (method.Name != name) continue;
                    var ps = method.GetParameters();
                    if (ps.Length != args.Length) continue;
                    bool fits = true;
                    for (int i = 0; i < ps.Length && fits; i++)
                    {
                        Type p = ps[i].ParameterType;
                        fits = args[i] == null
                            ? !p.IsValueType || Nullable.GetUnderlyingType(p) != null
                            : p.IsInstanceOfType(args[i]);
                    }
                    if (fits) return method;
                }
            }
            return null;
        }

        // ---- Stand-in only ----

        public sealed class SentRpc
        {
            internal SentRpc(PhotonView view, string methodName, RpcTarget target, object[] parameters)
            {
                View = view;
                ViewID = view.ViewID;
                MethodName = methodName;
                Target = target;
                Parameters = parameters;
            }

            public PhotonView View { get; }
            public int ViewID { get; }
            public string MethodName { get; }
            public RpcTarget Target { get; }
            public object[] Parameters { get; }
        }

        // Every RPC call, whatever its target, in order (tests read the ones sent to others here).
        public static List<SentRpc> SentRpcs { get; } = new List<SentRpc>();

        // After Engine.Reset every view is gone; ids start again from 1.
        internal static void ResetViews()
        {
            SentRpcs.Clear();
            Views.Clear();
            _lastId = 0;
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView _view;

        public PhotonView photonView
        {
            get
            {
                // Only this GameObject is searched, whereas PUN's photonView finds the PhotonView
                // through PhotonView.Get, which also looks up through the parents.
                if (_view == null || _view.gameObject != gameObject) _view = GetComponent<PhotonView>();
                return _view;
            }
        }
    }
}
