using UnityEngine;

namespace Lightless.Stalker;

/// <summary>
/// The form's own LateUpdate, ordered after the game's, so the form's pose is
/// the last one written each frame.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class StalkerFormDriver : MonoBehaviour
{
    /// <summary>
    /// Order 10000 runs this after LateUpdates of lower order, including the default of 0.
    /// </summary>
    private void LateUpdate() => StalkerForm.LateTick();
}
