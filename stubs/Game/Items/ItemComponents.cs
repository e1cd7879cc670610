// Stand-in for the game: the components that sit on items (flare, dynamite, rope shooter, backpack, use actions, cooking, sounds).
using System;
using Photon.Pun;
using UnityEngine;
using Zorro.Settings;

public class ItemComponent : MonoBehaviourPun
{
    private Item _item;

    public Item item
    {
        get
        {
            if (_item == null || _item.gameObject != gameObject) _item = GetComponent<Item>();
            return _item;
        }
    }

    public bool HasData(DataEntryKey dataEntryKey) => item != null && item.HasData(dataEntryKey);

    public T GetData<T>(DataEntryKey dataEntryKey) where T : DataEntry, new() => item.GetData<T>(dataEntryKey);
}

public class Flare : ItemComponent
{
    public Color flareColor = new Color(1f, 0.25f, 0.2f);

    // A flare takes the colour its data carries (the colour of whoever lit it).
    private void Update()
    {
        var data = item != null ? item.data : null;
        if (data != null && data.TryGetDataEntry(DataEntryKey.Color, out ColorItemData color)) flareColor = color.Value;
    }
}

public class Dynamite : ItemComponent
{
    [Serializable]
    public class OffOnSetting
    {
        public OffOnMode Value;
    }

    public Transform sparks;
    public Transform sparksPhotosensitive;
    // The photosensitivity setting; null when the game has none.
    public OffOnSetting setting;
}

public class RopeShooter : MonoBehaviour
{
    public Transform spawnPoint;
    public ParticleSystem gunshotVFX;
    public ParticleSystem fumesVFX;
    public SFX_Instance[] shotSound;
    public float screenshakeIntensity = 5f;
}

public class RocketFX : MonoBehaviour
{
    public ParticleSystem fireVFX;
}

public class TrackableNetworkObject : MonoBehaviour
{
    public GameObject currentTracker;

    public bool hasTracker => currentTracker != null;
}

public class Backpack : Item
{
    public BackpackSlot.BackpackType backpackType;
}

public class ItemTorch : MonoBehaviour
{
}

// An item's use action; the ones flagged OnCastFinished run when the primary cast finishes.
public class ItemActionBase : MonoBehaviour
{
    public bool OnCastFinished;

    public virtual void RunAction()
    {
    }
}

// Uses the item up: the holder's selected slot is emptied and the item destroyed.
public class Action_Consume : ItemActionBase
{
    public override void RunAction()
    {
        var owner = GetComponent<Item>();
        if (owner == null) return;
        var holder = owner.holderCharacter;
        if (holder != null)
        {
            var items = holder.refs != null ? holder.refs.items : null;
            if (holder.player != null && items != null) holder.player.EmptySlot(items.currentSelectedSlot, true);
            if (holder.data != null && holder.data.currentItem == owner) holder.data.currentItem = null;
        }
        Destroy(owner.gameObject);
    }
}

public class Action_PlayAnimation : ItemActionBase
{
}

public class Action_PlayItemAnimation : ItemActionBase
{
}

public class ItemUseFeedback : MonoBehaviour
{
    public SFX_Instance[] sfxUsed;
}

public class ItemVFX : MonoBehaviour
{
    public SFX_Instance[] doneSFX;
}

public class ItemCooking : MonoBehaviour
{
    public bool disableCooking;
    public bool ignoreDefaultCookBehavior;
    public bool setup;
    public GameObject explosionPrefab;
    public CookingBehavior[] additionalCookingBehaviors = Array.Empty<CookingBehavior>();
}

[Serializable]
public class CookingBehavior
{
}

[Serializable]
public class CookingBehavior_Explode : CookingBehavior
{
    public int cookedAmountToTrigger = 1;
    public bool onlyOnce;
    public bool dontRunIfOutOfFuel;
}

// A sound effect; nothing sounds, plays are counted (stand-in only: playCount, lastPosition).
[Serializable]
public class SFX_Instance
{
    public string name = "";
    public int playCount;
    public Vector3 lastPosition;

    public void Play(Vector3 position)
    {
        playCount++;
        lastPosition = position;
    }
}
