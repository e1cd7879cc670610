using System;
using System.Collections;
using System.Collections.Generic;
using Common.Characters;
using Lightless.Flares;
using UnityEngine;

namespace Lightless.Loadout;

/// <summary>
/// One item on the light stand. The player hovers it, holds interact for <see cref="HoldSeconds"/>
/// and the item appears in their hand; a swap removes the light they carried first.
///
/// The prompt names what taking it would do, or why it cannot be taken.
/// </summary>
internal sealed class LightStandOffer : MonoBehaviour, IInteractibleConstant
{
    private const float HoldSeconds = 0.6f;
    private const float CenterHeight = 0.2f;

    private StandOfferKind _kind;
    private string _displayName = "";
    private string _prefabName = "";
    private ushort _itemId;
    private Renderer[] _model = Array.Empty<Renderer>();
    private MaterialPropertyBlock? _block;

    private bool _hovered;
    private StandVerdict _lastVerdict;

    /// <summary>
    /// The hold has finished while delivery waits out the re-equip lock. Further holds are ignored while
    /// it waits, so no deferral can stack.
    /// </summary>
    private static bool _pending;

    /// <summary>Forgets a waiting delivery, for the stand's teardown.</summary>
    internal static void ClearPending() => _pending = false;

    public bool holdOnFinish => false;

    public void Setup(StandOfferKind kind, string displayName, string prefabName, ushort itemId, Renderer[] model)
    {
        _kind = kind;
        _displayName = displayName;
        _prefabName = prefabName;
        _itemId = itemId;
        _model = model;
    }

    /// <summary>
    /// Always true so the prompt still shows why an item cannot be taken; whether the hold can run
    /// depends on IsConstantlyInteractable.
    /// </summary>
    public bool IsInteractible(Character interactor) => true;

    public bool IsConstantlyInteractable(Character interactor) => Gives(Verdict(interactor));

    public float GetInteractTime(Character interactor) => HoldSeconds;

    public void Interact(Character interactor)
    {
    }

    /// <summary>
    /// Decides the trade, removes the swapped light if there is one, then gives the item in hand. While
    /// the re-equip lock (<c>StandRules.PickupWait</c>) is still running the delivery waits it out.
    /// </summary>
    public void Interact_CastFinished(Character interactor)
    {
        if (_pending)
        {
            // A second hold during the same wait: the first one waits its own window out.
            return;
        }

        var toRemove = new List<CarriedItem>(2);
        // Verdict fills toRemove with the carried light to take away on a swap.
        var verdict = Verdict(interactor, toRemove);
        if (!Gives(verdict))
        {
            return;
        }

        // The pattern with var always matches, so this branch depends only on the verdict and on
        // the offer being a light.
        if (verdict == StandVerdict.Swap
            && LightKindOf is { } kind
            && StandLights.NameOf(StandRules.Other(kind)) is var swapped)
        {
            // The old light is removed at once, even when delivery then has to wait.
            StandLights.Remove(interactor, toRemove);
            Plugin.Log.LogInfo($"Light stand: took a {_displayName}, the {swapped} is gone.");
        }
        else
        {
            Plugin.Log.LogInfo($"Light stand: took a {_displayName}.");
        }

        var wait = StandRules.PickupWait(interactor.refs.items.lastEquippedSlotTime, Time.time);
        if (wait > 0f)
        {
            // The first step of the coroutine runs inside StartCoroutine, so _pending is already
            // set when this returns.
            StartCoroutine(GiveWhenUnlocked(interactor));
            return;
        }
        Give(interactor);
    }

    private void Give(Character interactor)
    {
        interactor.refs.items.SpawnItemInHand(_prefabName);
        // The Flare Gun comes with its flares.
        if (_kind == StandOfferKind.FlareGun)
        {
            FlareShots.RequestKit(interactor);
        }
    }

    /// <summary>
    /// Delivery once <c>StandRules.PickupWait</c> reads zero. Re-checks before giving, so a deferral
    /// never forces a trade the player can no longer make.
    /// </summary>
    private IEnumerator GiveWhenUnlocked(Character interactor)
    {
        _pending = true;
        try
        {
            // A destroyed interactor ends the wait, and nothing is given.
            while (interactor != null && StandRules.PickupWait(interactor.refs.items.lastEquippedSlotTime, Time.time) > 0f)
            {
                yield return null;
            }
            // After a swap the old light is already gone, so this re-check normally reads Give.
            if (interactor != null && Gives(Verdict(interactor)))
            {
                Give(interactor);
            }
        }
        finally
        {
            _pending = false;
        }
    }

    public void CancelCast(Character interactor)
    {
    }

    public void ReleaseInteract(Character interactor)
    {
    }

    public void HoverEnter()
    {
        _hovered = true;
        // Stored so Update only refreshes the prompt when the verdict changes.
        _lastVerdict = Verdict(Character.localCharacter);
        Highlight(1f);
    }

    public void HoverExit()
    {
        _hovered = false;
        Highlight(0f);
    }

    /// <summary>
    /// The verdict is re-read while hovered, so the prompt follows changes to what the player carries.
    /// </summary>
    private void Update()
    {
        if (!_hovered)
        {
            return;
        }
        var verdict = Verdict(Character.localCharacter);
        if (verdict != _lastVerdict)
        {
            _lastVerdict = verdict;
            if (GUIManager.instance != null)
            {
                GUIManager.instance.RefreshInteractablePrompt();
            }
        }
    }

    public Vector3 Center() => transform.position + Vector3.up * CenterHeight;

    public Transform GetTransform() => transform;

    public string GetInteractionText()
    {
        var verdict = Verdict(Character.localCharacter);
        return verdict switch
        {
            StandVerdict.Give => _kind == StandOfferKind.FlareGun ? "take (loaded with 3 Flares)" : "take",
            StandVerdict.Swap when LightKindOf is { } kind => "swap with your " + StandLights.NameOf(StandRules.Other(kind)),
            StandVerdict.AlreadyCarried => "already carrying one",
            _ => "hands full",
        };
    }

    public string GetName() => _displayName;

    private LightKind? LightKindOf => _kind switch
    {
        StandOfferKind.Lantern => LightKind.Lantern,
        StandOfferKind.Flashlight => LightKind.Flashlight,
        _ => null,
    };

    /// <remarks>Flare Gun has no LightKind, so it is evaluated separately.</remarks>
    private StandVerdict Verdict(Character interactor, List<CarriedItem>? toRemove = null)
    {
        if (LightKindOf is not { } kind)
        {
            return StandLights.EvaluateFlareGun(interactor, _itemId);
        }
        return StandLights.Evaluate(interactor, kind, _itemId, toRemove);
    }

    private static bool Gives(StandVerdict verdict) =>
        verdict is StandVerdict.Give or StandVerdict.Swap;

    private void Highlight(float value)
    {
        // One block is reused for all renderers. Reading it back first keeps the renderer's other
        // overrides.
        _block ??= new MaterialPropertyBlock();
        foreach (var renderer in _model)
        {
            // Copied renderers may already be destroyed.
            if (renderer == null)
            {
                continue;
            }
            renderer.GetPropertyBlock(_block);
            _block.SetFloat(Item.PROPERTY_INTERACTABLE, value);
            renderer.SetPropertyBlock(_block);
        }
    }

}
