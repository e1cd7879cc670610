// Stand-in for the game: the Peak namespace (safe zones against the gloom) and its networking helper.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Peak
{
    // Enabled zones list themselves.
    public class GloomSafeZone : MonoBehaviour
    {
        public static List<GloomSafeZone> ALL_GLOOM_SAFE_ZONES = new List<GloomSafeZone>();

        static GloomSafeZone() => Engine.AfterReset += ALL_GLOOM_SAFE_ZONES.Clear;

        public bool isLit = true;
        public float statusProtectionRadius = 8f;
        public float visualRadius = 6f;
        public float falloff = 2f;

        private void OnEnable()
        {
            if (!ALL_GLOOM_SAFE_ZONES.Contains(this)) ALL_GLOOM_SAFE_ZONES.Add(this);
        }

        private void OnDisable() => ALL_GLOOM_SAFE_ZONES.Remove(this);

        private void OnDestroy() => ALL_GLOOM_SAFE_ZONES.Remove(this);
    }
}

namespace Peak.Network
{
    public static class NetworkingUtilities
    {
        // The view's owner has authority; without a view, the master client.
        public static bool HasAuthority(this MonoBehaviourPun behaviour)
        {
            var view = behaviour != null ? behaviour.photonView : null;
            return view != null ? view.IsMine : PhotonNetwork.IsMasterClient;
        }
    }
}
