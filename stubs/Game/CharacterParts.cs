// Stand-in for the game: the character's parts (inventory hands, afflictions, movement, climbing) and the Scoutmaster.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

public class CharacterItems : MonoBehaviourPun
{
    public Character character;
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;
    public float lastEquippedSlotTime = -1000f;
    public float throwChargeLevel;

    private void Awake()
    {
        if (character == null) character = GetComponent<Character>();
    }

    private Player Owner => character != null ? character.player : null;

    // Where held items sit: the right hand part, else the character itself.
    public Transform HandTransform
    {
        get
        {
            var hand = character != null ? character.GetBodypart(BodypartType.Hand_R) : null;
            if (hand != null) return hand.transform;
            var found = transform.Find("Hand_R");
            return found != null ? found : transform;
        }
    }

    // Puts the held item away (its slot keeps prefab and data), then takes the slot's item in hand.
    public void EquipSlot(Optionable<byte> slot)
    {
        lastEquippedSlotTime = Time.time;
        if (slot.IsSome && currentSelectedSlot.IsSome && currentSelectedSlot.Value == slot.Value
            && character != null && character.data.currentItem != null)
            return;

        PutAway();
        currentSelectedSlot = slot;
        if (slot.IsNone || Owner == null) return;
        var itemSlot = Owner.GetItemSlot(slot.Value);
        if (itemSlot != null && !itemSlot.IsEmpty()) Hold(itemSlot.prefab, itemSlot);
    }

    // Spawns the named item into the first empty pocket (else the hand-only slot) and holds it.
    public void SpawnItemInHand(string prefabName)
    {
        if (character == null || !ItemDatabase.TryGetItem(prefabName, out Item prefab) || prefab == null)
            return;
        var player = Owner;
        ItemSlot slot = null;
        if (player != null)
        {
            foreach (var pocket in player.itemSlots)
                if (pocket != null && pocket.IsEmpty()) { slot = pocket; break; }
            if (slot == null) slot = player.tempFullSlot;
        }

        PutAway();
        lastEquippedSlotTime = Time.time;
        if (slot != null)
        {
            slot.prefab = prefab;
            slot.data = null;
            currentSelectedSlot = Optionable<byte>.Some(slot.itemSlotID);
        }
        Hold(prefab, slot);
    }

    private void PutAway()
    {
        var held = character != null ? character.data.currentItem : null;
        if (held == null) return;
        // Stashing runs the item's stash hook (a lantern is put out) before the copy in hand goes.
        held.onStashAction?.Invoke();
        UnAttachItem();
        character.data.currentItem = null;
        Object.Destroy(held.gameObject);
    }

    // Makes a live copy of the prefab in the hand; it shares the slot's data (or gives the slot its own).
    private Item Hold(Item prefab, ItemSlot slot)
    {
        var go = Object.Instantiate(prefab.gameObject, HandTransform);
        go.name = prefab.gameObject.name;
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        if (!go.activeSelf) go.SetActive(true);
        var item = go.GetComponent<Item>();
        if (item == null) return null;

        if (slot != null)
        {
            if (slot.data != null) item.data = slot.data;
            else
            {
                if (item.data == null) item.data = new ItemInstanceData(Guid.NewGuid());
                slot.data = item.data;
            }
        }
        else if (item.data == null) item.data = new ItemInstanceData(Guid.NewGuid());

        character.data.currentItem = item;
        item.SetState(ItemState.Held, character);
        AttachItem(item);
        return item;
    }

    // Joins the item to the hand. The caller has already made it the held item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachItem(Item item)
    {
        if (item == null || character == null) return;
        character.data.currentItem = item;
        var hand = HandTransform;
        if (item.transform.parent != hand) item.transform.SetParent(hand, false);
        item.transform.localPosition = Vector3.zero;
        // Nothing solves joints here, so a held item rides the hand kinematically.
        if (item.rig != null) item.rig.isKinematic = true;
        var handRig = character.GetBodypartRig(BodypartType.Hand_R);
        if (handRig != null && item.rig != null)
        {
            var joint = handRig.gameObject.AddComponent<FixedJoint>();
            joint.connectedBody = item.rig;
        }
    }

    // Removes the hands' joints to the held item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnAttachItem()
    {
        if (character == null) return;
        var item = character.data.currentItem;
        var itemRig = item != null ? item.rig : null;
        if (itemRig == null) return;
        foreach (var type in new[] { BodypartType.Hand_R, BodypartType.Hand_L })
        {
            var hand = character.GetBodypartRig(type);
            if (hand == null) continue;
            foreach (var joint in hand.GetComponents<FixedJoint>())
                if (joint != null && joint != character.data.grabJoint && joint.connectedBody == itemRig)
                    Object.Destroy(joint);
        }
    }

    // Drops the held item (or, when another slot is named, a copy of that slot's item) at the pose, and empties the slot.
    public void DropItemRpc(float throwCharge, byte slotID, Vector3 spawnPos, Vector3 velocity, Quaternion rotation,
        ItemInstanceData itemInstanceData, bool isThrow)
    {
        if (character == null) return;
        var player = Owner;
        var slot = player != null ? player.GetItemSlot(slotID) : null;
        var held = character.data.currentItem;
        bool heldIsSlot = held != null
            && ((currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID)
                || (itemInstanceData != null && held.data == itemInstanceData));

        Item dropped;
        if (heldIsSlot)
        {
            UnAttachItem();
            character.data.currentItem = null;
            held.transform.SetParent(null, true);
            dropped = held;
        }
        else if (slot != null && !slot.IsEmpty())
        {
            var go = Object.Instantiate(slot.prefab.gameObject, (Transform)null);
            go.name = slot.prefab.gameObject.name;
            if (!go.activeSelf) go.SetActive(true);
            dropped = go.GetComponent<Item>();
            if (dropped == null) return;
            dropped.data = slot.data;
        }
        else return;

        if (itemInstanceData != null) dropped.data = itemInstanceData;
        dropped.transform.position = spawnPos;
        dropped.transform.rotation = rotation;
        dropped.SetState(ItemState.Ground, character);
        if (dropped.rig != null)
        {
            dropped.rig.isKinematic = false;
            dropped.rig.linearVelocity = velocity;
        }
        dropped.lastThrownTime = Time.time;
        if (slot != null) player.EmptySlot(Optionable<byte>.Some(slotID), false);
        if (heldIsSlot && currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID)
            currentSelectedSlot = Optionable<byte>.None;
        throwChargeLevel = 0f;
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Poison, Weight, Hot, Spores }

    public Character character;
    public bool isStruggling;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    public int carriedCount;

    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];

    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC, bool playEffects = true,
        bool notify = true, bool silent = false, bool ignoreLimit = false)
    {
        if (amount <= 0f) return false;
        if (character != null && character.data.dead) return false;
        int i = (int)statusType;
        currentStatuses[i] = ignoreLimit ? currentStatuses[i] + amount : Mathf.Min(1f, currentStatuses[i] + amount);
        return true;
    }

    // Weight follows the number of carried items (pockets, hand-only slot, backpack).
    public void UpdateWeight()
    {
        var player = character != null ? character.player : null;
        int count = 0;
        if (player != null)
        {
            if (player.itemSlots != null)
                foreach (var slot in player.itemSlots) if (slot != null && !slot.IsEmpty()) count++;
            if (player.tempFullSlot != null && !player.tempFullSlot.IsEmpty()) count++;
            if (player.backpackSlot != null && !player.backpackSlot.IsEmpty()) count++;
        }
        carriedCount = count;
        currentStatuses[(int)STATUSTYPE.Weight] = 0.025f * count;
    }
}

public class CharacterCustomization : MonoBehaviour
{
    public Color PlayerColor = new Color(0.9f, 0.55f, 0.2f, 1f);
}

// Walks the character along its flat look (or up the wall when climbing) from its input.
public class CharacterMovement : MonoBehaviour
{
    public Character character;
    public float movementModifier = 1f;
    public float walkSpeed = 2.5f;
    public float sprintMultiplier = 1.6f;

    private void FixedUpdate()
    {
        if (character == null) return;
        var data = character.data;
        var move = character.input.movementInput;
        if (data.dead || data.passedOut || data.fullyPassedOut || data.fallSeconds > 0f) return;
        if (move.x == 0f && move.y == 0f) return;
        float dt = Time.deltaTime;
        if (data.isClimbing)
        {
            var climbing = character.refs.climbing;
            float speed = climbing != null ? climbing.climbSpeed * climbing.climbSpeedMod : 1f;
            transform.position += (Vector3.up * move.y + data.lookDirection_Right * move.x) * (speed * dt);
            return;
        }
        float walk = walkSpeed * movementModifier * (character.input.sprintIsPressed ? sprintMultiplier : 1f);
        transform.position += (data.lookDirection_Flat * move.y + data.lookDirection_Right * move.x) * (walk * dt);
    }
}

public class CharacterClimbing : MonoBehaviour
{
    public Character character;
    public float climbSpeed = 1f;
    public float climbSpeedMod = 1f;

    // Looks for a wall ahead of the character within the distance and starts climbing it.
    public void TryClimb(float distance)
    {
        if (character == null) return;
        var from = character.Center;
        var mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        if (!Physics.Raycast(from, character.data.lookDirection_Flat, out RaycastHit hit, distance, mask)) return;
        var view = character.refs.view;
        if (view != null) view.RPC("StartClimbRpc", RpcTarget.All, hit.point, hit.normal);
        else character.StartClimbRpc(hit.point, hit.normal);
    }

    public void StopClimbing()
    {
        if (character == null) return;
        var view = character.refs.view;
        if (view != null) view.RPC("StopClimbingRpc", RpcTarget.All, 0f);
        else character.StopClimbingRpc(0f);
    }
}

// A held use-secondary reaches; a reach takes hold, once, of the nearest other character whose
// centre is within GrabReach of the reaching arm, and the one held is dragged along until
// RPCA_GrabUnattach lets go.
public class CharacterGrabbing : MonoBehaviour
{
    private const float GrabReach = 2f;

    public bool isKickMode;
    private Character _character;
    private Vector3 _heldOffset;
    private bool _grabbedThisReach;

    private void Awake() => _character = GetComponent<Character>();

    private void FixedUpdate()
    {
        if (_character == null) return;
        var data = _character.data;
        var reaching = _character.input.useSecondaryIsPressed && data.currentItem == null && _character.CanDoInput();
        if (!reaching) _grabbedThisReach = false;
        data.isReaching = reaching;

        var held = data.grabbedPlayer;
        if (held != null)
        {
            held.transform.position = transform.position + _heldOffset;
            return;
        }
        if (!data.isReaching || _grabbedThisReach) return;

        var arm = _character.GetBodypart(BodypartType.Arm_R);
        var reachFrom = arm != null ? arm.transform.position : _character.Center;
        Character nearest = null;
        var best = GrabReach;
        foreach (var other in Character.AllCharacters)
        {
            if (other == null || other == _character || other.data.dead) continue;
            var distance = Vector3.Distance(other.Center, reachFrom);
            if (distance <= best) { best = distance; nearest = other; }
        }
        if (nearest == null) return;
        _grabbedThisReach = true;
        data.grabbedPlayer = nearest;
        nearest.data.grabbingPlayer = _character;
        _heldOffset = nearest.transform.position - transform.position;
    }
}

// The game's creature AI, on a Character's GameObject. The stand-in's AI does nothing.
public class Scoutmaster : MonoBehaviour
{
    public static List<Scoutmaster> AllScoutmasters = new List<Scoutmaster>();

    static Scoutmaster() => Engine.AfterReset += AllScoutmasters.Clear;

    public float reachForce = 400f;
    public Character character;

    private void Awake()
    {
        if (!AllScoutmasters.Contains(this)) AllScoutmasters.Add(this);
        character = GetComponent<Character>();
        if (character != null)
        {
            character.isBot = true;
            character.characterName = "Scoutmaster";
            if (Character.localCharacter == character) Character.localCharacter = null;
            // A bot has no player of its own.
            if (character.player != null && character.player.gameObject == gameObject) Object.DestroyImmediate(character.player);
            character.player = null;
        }
    }

    private void OnDestroy()
    {
        AllScoutmasters.Remove(this);
    }
}
