// Stand-in for the game: status hazards (emitters, fields, triggers, area effects).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Adds its status to the local character within radius, fading over outerFade.
public class StatusEmitter : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Spores;
    public float radius = 3f;
    public float outerFade = 1f;
    public float amount = 0.05f;
    public bool started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        started = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var local = Character.localCharacter;
        if (local == null || local.refs.afflictions == null) return;
        float distance = Vector3.Distance(local.Center, transform.position);
        if (distance > radius + outerFade) return;
        float share = distance <= radius || outerFade <= 0f ? 1f : 1f - (distance - radius) / outerFade;
        local.refs.afflictions.AddStatus(statusType, amount * share * Time.deltaTime, false);
    }
}

public class StatusFieldBase : MonoBehaviour
{
    public class SubStatus
    {
        public CharacterAfflictions.STATUSTYPE statusType;
        public float amount;
    }

    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Poison;
    public List<SubStatus> additionalStatuses = new List<SubStatus>();
}

public class StatusField : StatusFieldBase
{
    public float radius = 3f;
    public bool respectScale;
}

public class StatusFieldBounds : StatusFieldBase
{
    public Vector3 size = Vector3.one;
}

public class StatusFieldBox : StatusFieldBase
{
    public Vector3 size = Vector3.one;
}

public class StatusTrigger : MonoBehaviour
{
    public bool addStatus = true;
    public bool poisonOverTime;
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Poison;
}

public class AOE : MonoBehaviour
{
    public float statusAmount = 0.1f;
    public float range = 5f;
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Spores;
    public CharacterAfflictions.STATUSTYPE[] addtlStatus;
    public bool started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        started = true;
    }
}
