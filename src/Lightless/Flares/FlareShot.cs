/*
 * Component on a fired flare that keeps the shooter, start point, launch time and the rigidbody's
 * linear damping as they were at Setup. It hands each physics step and each collision to
 * FlareShots. Setup reads shooter.characterName and item.rig, so neither may be null.
 */
using UnityEngine;

namespace Lightless.Flares
{
    /// <summary>A fired flare: who fired it, from where and when.</summary>
    internal sealed class FlareShot : MonoBehaviour
    {
        public Item Item { get; private set; }
        public Character Shooter { get; private set; }
        public string ShooterName { get; private set; } = "";
        public Vector3 From { get; private set; }
        public float LaunchedAt { get; private set; }
        public bool HitStalker { get; set; }
        public float Damping { get; private set; }

        public void Setup(Item item, Character shooter, Vector3 from, float now)
        {
            Item = item;
            Shooter = shooter;
            ShooterName = shooter.characterName;
            From = from;
            LaunchedAt = now;
            Damping = item.rig.linearDamping;
        }

        private void FixedUpdate() => FlareShots.Fly(this);

        private void OnCollisionEnter(Collision collision) => FlareShots.OnCollision(this, collision);
    }
}
