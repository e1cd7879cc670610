// Stand-in for the game: the Item component (live-item registry, instance data access, state, RPC targets).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class Item : MonoBehaviourPun
{
    public static List<Item> ALL_ITEMS = new List<Item>();
    public static Dictionary<Collider, Item> COLLIDER_TO_ITEM = new Dictionary<Collider, Item>();
    public static int PROPERTY_INTERACTABLE = Shader.PropertyToID("_Interactable");

    static Item() => Engine.AfterReset += () => { ALL_ITEMS.Clear(); COLLIDER_TO_ITEM.Clear(); };

    [Serializable]
    public class ItemUIData
    {
        public string itemName = "";
        public string mainInteractPrompt = "";
        public string secondaryInteractPrompt = "";
        public bool hasSecondInteract;
        public bool hideSecondInteract;
        public bool canDrop = true;
        public bool hasAltIcon;
        public bool hasColorBlindIcon;
        public Texture2D icon;
        public Texture2D altIcon;
    }

    [Flags]
    public enum ItemTags { None = 0 }

    public ushort itemID;
    // Runtime state: a copy starts without data and gets its own in Awake (or from its slot / an RPC).
    [NonSerialized] public ItemInstanceData data;
    public ItemState itemState;
    public ItemUIData UIData = new ItemUIData();
    public Character holderCharacter;
    public Character trueHolderCharacter;
    public Rigidbody rig;
    public ItemCooking cooking;
    public Collider[] colliders;
    public Renderer mainRenderer;
    public Vector3 defaultPos;
    public Vector3 defaultForward = Vector3.forward;
    public bool rightHandOnly;
    public bool canUseOnFriend = true;
    public int totalUses = -1;
    public float usingTimePrimary;
    public float progress;
    public float lastThrownTime;
    public ItemTags itemTags;
    public Optionable<bool> overrideUsability;
    [NonSerialized] public Action onStashAction;

    private void Awake()
    {
        if (!ALL_ITEMS.Contains(this)) ALL_ITEMS.Add(this);
        if (rig == null) rig = GetComponent<Rigidbody>();
        if (cooking == null) cooking = GetComponent<ItemCooking>();
        if (colliders == null || colliders.Length == 0) colliders = GetComponentsInChildren<Collider>(true);
        foreach (var collider in colliders)
            if (collider != null) COLLIDER_TO_ITEM[collider] = this;
        if (data == null)
        {
            data = new ItemInstanceData(Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(data);
        }
    }

    private void OnDestroy()
    {
        ALL_ITEMS.Remove(this);
        var stale = new List<Collider>();
        foreach (var pair in COLLIDER_TO_ITEM)
            if (ReferenceEquals(pair.Value, this)) stale.Add(pair.Key);
        foreach (var collider in stale) COLLIDER_TO_ITEM.Remove(collider);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (mainRenderer == null) mainRenderer = GetComponentInChildren<MeshRenderer>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 Center() => mainRenderer != null ? mainRenderer.bounds.center : transform.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => GetItemName();

    // The localized name when the text table has one, else the UI name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetItemName(ItemInstanceData data = null)
    {
        var name = UIData != null ? UIData.itemName : "";
        var key = LocalizedText.GetNameIndex(name);
        var text = LocalizedText.GetText(key);
        return string.IsNullOrEmpty(text) || text == key ? name : text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasData(DataEntryKey dataEntryKey) => data != null && data.HasData(dataEntryKey);

    // The entry under the key; a missing one is registered fresh, as the game does.
    public T GetData<T>(DataEntryKey dataEntryKey) where T : DataEntry, new()
    {
        if (data == null)
        {
            data = new ItemInstanceData(Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(data);
        }
        return data.TryGetDataEntry(dataEntryKey, out T entry) ? entry : data.RegisterEntry(dataEntryKey, new T());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetUseRemainingPercentage(float percentage)
    {
        GetData<FloatItemData>(DataEntryKey.UseRemainingPercentage).Value = percentage;
    }

    public void SetKinematicNetworked(bool value, Vector3 position, Quaternion rotation)
    {
        var view = photonView;
        if (view != null) view.RPC(nameof(SetKinematicRPC), RpcTarget.AllBuffered, value, position, rotation);
        else SetKinematicRPC(value, position, rotation);
    }

    public void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rig != null)
        {
            rig.isKinematic = value;
            if (value)
            {
                rig.linearVelocity = Vector3.zero;
                rig.angularVelocity = Vector3.zero;
            }
        }
    }

    public void SetItemInstanceDataRPC(ItemInstanceData instanceData)
    {
        data = instanceData;
        if (instanceData != null) ItemInstanceDataHandler.AddInstanceData(instanceData);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryGetItemFromCollider(Collider collider, out Item item)
    {
        item = null;
        if (collider == null) return false;
        if (COLLIDER_TO_ITEM.TryGetValue(collider, out item) && item != null) return true;
        item = collider.GetComponentInParent<Item>();
        return item != null;
    }

    // Vanilla: a counted item spends one use, then the actions that fire on a finished cast run
    // (Action_Consume uses the item up).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCastPrimary()
    {
        if (totalUses > 0)
        {
            var uses = GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            if (uses.Value < 0) uses.Value = totalUses;
            uses.Value = Mathf.Max(0, uses.Value - 1);
            SetUseRemainingPercentage(uses.Value / (float)totalUses);
        }
        foreach (var action in GetComponents<ItemActionBase>())
            if (action != null && action.OnCastFinished) action.RunAction();
    }

    // Vanilla: the state and who holds it (a stowed item keeps its true holder).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(ItemState setState, Character character)
    {
        itemState = setState;
        holderCharacter = setState == ItemState.Held ? character : null;
        trueHolderCharacter = setState == ItemState.Ground ? null : character;
    }
}

public enum ItemState { Ground, Held, InBackpack }
