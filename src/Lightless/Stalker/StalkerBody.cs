using UnityEngine;

namespace Lightless.Stalker;

/// <summary>
/// Pulls the reaching arm of a locally owned stalker towards its reach target each physics step.
/// </summary>
internal sealed class StalkerBody : MonoBehaviour
{
    private Character _character;

    private void Awake() => _character = GetComponent<Character>();

    private void FixedUpdate()
    {
        var character = _character;
        var target = StalkerBrain.ReachTarget;
        // Only the owning client pulls the arm, and only while reaching and not already holding
        // someone.
        if (character == null || target == null || !character.photonView.IsMine ||
            !character.data.isReaching || character.data.grabbedPlayer != null) return;

        // The arm's own rigidbody rather than the body's, the arm being the part pulled.
        var arm = character.GetBodypartRig(BodypartType.Arm_R);
        // Normalised so the pull does not grow with distance. Acceleration mode makes it
        // independent of the arm's mass.
        var toTarget = (target.Center - arm.transform.position).normalized;
        arm.AddForce(toTarget * StalkerBrain.ReachForce, ForceMode.Acceleration);
    }
}
