// Stand-in for the game: the character (its registry, state, ragdoll parts and the RPCs the mod sends or hooks).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviourPun
{
    // Live characters; each adds itself in Awake and leaves in OnDestroy.
    public static List<Character> AllCharacters = new List<Character>();
    // The first character whose view is ours becomes the local one, unless a test set another.
    public static Character localCharacter;
    // Far from the level across as well as below: the mod counts a body within 300 m across of it as parked.
    public static Vector3 ScoutmasterHideySpot = new Vector3(2000f, -500f, 2000f);

    static Character()
    {
        Engine.AfterReset += () =>
        {
            AllCharacters.Clear();
            localCharacter = null;
            _observed = null;
            ScoutmasterHideySpot = new Vector3(2000f, -500f, 2000f);
        };
    }

    private static Character _observed;
    // The character the camera follows: the one set, else the local one.
    public static Character observedCharacter
    {
        get => _observed != null ? _observed : localCharacter;
        set => _observed = value;
    }

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input = new CharacterInput();
    public Player player;
    public string characterName = "Scout";
    public bool isBot;
    public bool isZombie;
    public bool warping;
    public bool IsGhost { get; set; }

    // Ragdoll rest offsets from the character's feet, in BodypartType order.
    private static readonly Vector3[] PartOffsets =
    {
        new Vector3(0f, 1.18f, 0f), new Vector3(0f, 1.32f, 0f), new Vector3(0f, 1.6f, 0.01f),
        new Vector3(-0.13f, 1.43f, 0f), new Vector3(-0.15f, 1.03f, -0.01f), new Vector3(-0.17f, 0.63f, 0.01f),
        new Vector3(0.13f, 1.43f, 0f), new Vector3(0.15f, 1.03f, -0.01f), new Vector3(0.17f, 0.63f, 0.01f),
        new Vector3(-0.06f, 1.17f, 0f), new Vector3(-0.06f, 0.62f, 0.05f), new Vector3(-0.06f, 0.03f, 0f),
        new Vector3(0.06f, 1.17f, 0f), new Vector3(0.06f, 0.62f, 0.05f), new Vector3(0.06f, 0.03f, 0f),
    };

    private Vector2 _lookApplied;

    public bool IsLocal => localCharacter == this;

    public Vector3 Center => PartPosition(BodypartType.Hip, 1f);
    public Vector3 Head => PartPosition(BodypartType.Head, 1.6f);

    private Vector3 PartPosition(BodypartType type, float fallbackHeight)
    {
        var part = GetBodypart(type);
        return part != null ? part.transform.position : transform.position + Vector3.up * fallbackHeight;
    }

    private void Awake()
    {
        if (!AllCharacters.Contains(this)) AllCharacters.Add(this);

        int characterLayer = LayerMask.NameToLayer("Character");
        if (characterLayer >= 0) gameObject.layer = characterLayer;

        var view = GetComponent<PhotonView>();
        if (view == null) view = gameObject.AddComponent<PhotonView>();
        refs.view = view;

        refs.items = Ensure<CharacterItems>();
        refs.items.character = this;
        refs.afflictions = Ensure<CharacterAfflictions>();
        refs.afflictions.character = this;
        refs.customization = Ensure<CharacterCustomization>();
        refs.movement = Ensure<CharacterMovement>();
        refs.movement.character = this;
        refs.climbing = Ensure<CharacterClimbing>();
        refs.climbing.character = this;
        refs.grabbing = Ensure<CharacterGrabbing>();
        refs.ragdoll = Ensure<CharacterRagdoll>();
        BuildRagdoll(characterLayer);
        if (refs.mainRenderer == null) refs.mainRenderer = GetComponentInChildren<Renderer>(true);

        if (player == null) player = Ensure<Player>();
        player.character = this;

        data.lookDirection = transform.forward;
        RefreshLook(force: true);

        if (localCharacter == null && view.IsMine) localCharacter = this;
    }

    private T Ensure<T>() where T : Component
    {
        var found = GetComponent<T>();
        return found != null ? found : gameObject.AddComponent<T>();
    }

    // Finds parts already under the character (a copy of a built one), then makes the missing ones.
    private void BuildRagdoll(int layer)
    {
        var parts = refs.ragdoll.partDict;
        foreach (var existing in GetComponentsInChildren<Bodypart>(true))
        {
            if (existing == null || parts.ContainsKey(existing.partType)) continue;
            existing.character = this;
            existing.restLocalPosition = existing.transform.localPosition;
            parts[existing.partType] = existing;
        }

        for (int i = 0; i < PartOffsets.Length; i++)
        {
            var type = (BodypartType)i;
            if (parts.ContainsKey(type)) continue;
            var go = new GameObject(type.ToString());
            if (layer >= 0) go.layer = layer;
            go.transform.SetParent(transform, false);
            go.transform.localPosition = PartOffsets[i];
            var rig = go.AddComponent<Rigidbody>();
            rig.useGravity = false;
            rig.mass = 10f;
            var part = go.AddComponent<Bodypart>();
            part.partType = type;
            part.character = this;
            part.rig = rig;
            part.restLocalPosition = PartOffsets[i];
            parts[type] = part;
        }
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    private void FixedUpdate()
    {
        PullPartsToRest();
        UpdateVariablesFixed();
    }

    // The ragdoll's joints, in short: a pushed part springs back to its rest place on the body.
    private void PullPartsToRest()
    {
        foreach (var part in refs.ragdoll.partDict.Values)
        {
            if (part == null || part.rig == null || part.rig.isKinematic) continue;
            var offset = transform.TransformPoint(part.restLocalPosition) - part.transform.position;
            var velocity = part.rig.linearVelocity;
            if (offset.sqrMagnitude < 1e-6f && velocity.sqrMagnitude < 1e-6f)
            {
                if (velocity.sqrMagnitude > 0f) part.rig.linearVelocity = Vector3.zero;
                continue;
            }
            part.rig.linearVelocity = velocity * 0.7f + offset * 10f;
        }
    }

    private void Update()
    {
        RefreshLook(force: false);
    }

    private void LateUpdate()
    {
        input.jumpWasPressed = false;
        input.useSecondaryWasPressed = false;
    }

    // Look directions follow lookValues (x yaw, y pitch, degrees) whenever those change.
    private void RefreshLook(bool force)
    {
        if (!force && data.lookValues.x == _lookApplied.x && data.lookValues.y == _lookApplied.y) return;
        _lookApplied = data.lookValues;
        if (force && data.lookValues.x == 0f && data.lookValues.y == 0f)
        {
            var fwd = transform.forward;
            data.lookDirection = fwd;
            var flat = new Vector3(fwd.x, 0f, fwd.z);
            data.lookDirection_Flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward;
            data.lookDirection_Right = Vector3.Cross(Vector3.up, data.lookDirection_Flat);
            data.lookDirection_Up = Vector3.Cross(data.lookDirection, data.lookDirection_Right);
            return;
        }
        var yaw = Quaternion.Euler(0f, data.lookValues.x, 0f);
        var look = Quaternion.Euler(-data.lookValues.y, data.lookValues.x, 0f);
        data.lookDirection = look * Vector3.forward;
        data.lookDirection_Flat = yaw * Vector3.forward;
        data.lookDirection_Right = yaw * Vector3.right;
        data.lookDirection_Up = look * Vector3.up;
    }

    public bool CanDoInput() =>
        !data.dead && !data.passedOut && !data.fullyPassedOut && data.fallSeconds <= 0f && !GUIManager.InPauseMenu;

    public Bodypart GetBodypart(BodypartType type)
    {
        var parts = refs.ragdoll != null ? refs.ragdoll.partDict : null;
        return parts != null && parts.TryGetValue(type, out var part) && part != null ? part : null;
    }

    public Rigidbody GetBodypartRig(BodypartType type)
    {
        var part = GetBodypart(type);
        if (part == null) return null;
        if (part.rig == null) part.rig = part.GetComponent<Rigidbody>();
        return part.rig;
    }

    public void Fall(float seconds)
    {
        if (refs.view != null) refs.view.RPC("RPCA_Fall", RpcTarget.All, seconds, 0f);
        else RPCA_Fall(seconds, 0f);
    }

    // Per-physics-step bookkeeping, and the stamina refill.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVariablesFixed()
    {
        float dt = Time.deltaTime;
        data.sinceGrounded = data.isGrounded ? 0f : data.sinceGrounded + dt;
        data.sinceClimb = data.isClimbing ? 0f : data.sinceClimb + dt;
        if (data.fallSeconds > 0f) data.fallSeconds = Mathf.Max(0f, data.fallSeconds - dt);
        if (data.passedOutOnTheBeach > 0f) data.passedOutOnTheBeach = Mathf.Max(0f, data.passedOutOnTheBeach - dt);
        data.fullyConscious = !data.dead && !data.passedOut && !data.fullyPassedOut;
        if (!data.dead && !data.fullyPassedOut && !data.isClimbing)
            data.currentStamina = Mathf.Min(1f, data.currentStamina + CharacterData.StaminaRegenPerSecond * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int statueSegment)
    {
        transform.position = position;
        data.dead = false;
        data.passedOut = false;
        data.fullyPassedOut = false;
        data.fullyConscious = true;
        data.fallSeconds = 0f;
        data.currentStamina = 1f;
    }

    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        transform.position = position;
        data.isClimbing = false;
        data.isClimbingAnything = false;
        foreach (var part in refs.ragdoll.partDict.Values)
        {
            if (part == null) continue;
            part.transform.localPosition = part.restLocalPosition;
            if (part.rig != null) part.rig.linearVelocity = Vector3.zero;
        }
        // The warp lands the character's centre (its hip) on the position.
        transform.position += position - Center;
    }

    public void StartClimbRpc(Vector3 climbPos, Vector3 climbNormal)
    {
        data.isClimbing = true;
        data.isClimbingAnything = true;
        data.climbNormal = climbNormal;
        data.climbPos = climbPos;
        data.sinceClimb = 0f;
    }

    public void StopClimbingRpc(float setFall)
    {
        data.isClimbing = false;
        data.isClimbingAnything = false;
        if (setFall > 0f) data.fallSeconds = Mathf.Max(data.fallSeconds, setFall);
    }

    public void RPCA_GrabUnattach()
    {
        var grabbed = data.grabbedPlayer;
        if (grabbed != null && grabbed.data.grabbingPlayer == this) grabbed.data.grabbingPlayer = null;
        data.grabbedPlayer = null;
        data.isReaching = false;
        if (data.grabJoint != null) Object.Destroy(data.grabJoint);
        data.grabJoint = null;
    }

    public void RPCA_Fall(float seconds, float screenShake)
    {
        data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
        data.isClimbing = false;
        data.isClimbingAnything = false;
    }

    public void RPCA_UnFall()
    {
        data.fallSeconds = 0f;
    }

    public void DestroyHeldItemRpc()
    {
        var item = data.currentItem;
        if (item == null) return;
        if (refs.items != null) refs.items.UnAttachItem();
        Object.Destroy(item.gameObject);
        data.currentItem = null;
    }
}

public class CharacterData
{
    public const float StaminaRegenPerSecond = 0.1f;

    public Item currentItem;
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool fullyConscious = true;
    public bool isClimbing;
    public bool isClimbingAnything;
    public bool isGrounded = true;
    public bool isReaching;
    public bool isScoutmaster;
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat = Vector3.forward;
    public Vector3 lookDirection_Right = Vector3.right;
    public Vector3 lookDirection_Up = Vector3.up;
    public Vector3 climbNormal;
    public Vector3 climbPos;
    public Vector2 lookValues;
    public float currentStamina = 1f;
    public float passedOutOnTheBeach;
    public float sinceGrounded;
    public float sinceClimb;
    public float fallSeconds;
    public Transform spawnPoint;
    public Character grabbedPlayer;
    public Character grabbingPlayer;
    public Joint grabJoint;
    public StickyItemComponent currentStickyItem;
}

public class CharacterRefs
{
    public CharacterItems items;
    public CharacterAfflictions afflictions;
    public CharacterCustomization customization;
    public CharacterMovement movement;
    public CharacterClimbing climbing;
    public CharacterGrabbing grabbing;
    public CharacterRagdoll ragdoll;
    public PhotonView view;
    public Renderer mainRenderer;
}

public class CharacterInput
{
    public Vector2 movementInput;
    public bool jumpWasPressed;
    public bool jumpIsPressed;
    public bool crouchIsPressed;
    public bool sprintIsPressed;
    public bool useSecondaryIsPressed;
    public bool useSecondaryWasPressed;
    public bool usePrimaryIsPressed;

    public void ResetInput()
    {
        movementInput = Vector2.zero;
        jumpWasPressed = jumpIsPressed = crouchIsPressed = sprintIsPressed = false;
        useSecondaryIsPressed = useSecondaryWasPressed = usePrimaryIsPressed = false;
    }
}

public enum BodypartType
{
    Hip, Torso, Head,
    Arm_L, Elbow_L, Hand_L,
    Arm_R, Elbow_R, Hand_R,
    Leg_L, Knee_L, Foot_L,
    Leg_R, Knee_R, Foot_R,
}

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Character character;
    public Rigidbody rig;
    public Vector3 restLocalPosition;
}

public class CharacterRagdoll : MonoBehaviour
{
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();
}

public class StickyItemComponent : MonoBehaviour
{
    public float throwChargeRequirement;
}
