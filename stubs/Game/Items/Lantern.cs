// Stand-in for the game: the lantern (a lit lantern burns fuel, lights its light and goes out when empty or stashed).
using System.Runtime.CompilerServices;
using UnityEngine;

// The lit state is kept in step with the item's FlareActive entry (a change on either side wins),
// the fuel with its Fuel entry.
public class Lantern : ItemComponent
{
    // How fast the light eases toward its target, in full intensities per second.
    private const float EaseRate = 2f;

    public Light lanternLight;
    public bool lit;
    public bool activeByDefault;
    public float fuel = 600f;
    public float startingFuel = 600f;
    public float lightIntensity = 4f;
    public float currentLightIntensity;
    public float lightSpeed = 1f;
    public AnimationCurve lightCurve;
    public ParticleSystem fireParticle;
    public ParticleSystem lightParticle;
    public SFX_Instance snuffSFX;
    public SFX_Instance lightSFX;
    public string actionPromptWhenUnlit = "LIGHT";
    public string actionPromptWhenLit = "PUT OUT";

    private bool _litSynced;
    private ItemInstanceData _dataSeen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        fuel = startingFuel;
        if (activeByDefault) lit = true;
        var owner = item;
        if (owner != null)
        {
            _dataSeen = owner.data;
            ReadData(owner);
            // Vanilla: putting a held lantern away puts it out.
            owner.onStashAction += SnuffLantern;
        }
        currentLightIntensity = lit ? lightIntensity : 0f;
        ShowLight();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var owner = item;
        if (owner == null) return;

        if (!ReferenceEquals(owner.data, _dataSeen))
        {
            _dataSeen = owner.data;
            ReadData(owner);
        }

        var flag = owner.GetData<BoolItemData>(DataEntryKey.FlareActive);
        if (flag.Value != _litSynced) lit = flag.Value;
        else if (lit != _litSynced) flag.Value = lit;
        if (lit && !_litSynced)
        {
            if (fireParticle != null) fireParticle.Play();
            if (lightParticle != null) lightParticle.Play();
            lightSFX?.Play(transform.position);
        }
        _litSynced = lit;

        if (lit && startingFuel > 0f)
        {
            fuel = Mathf.Max(0f, fuel - Time.deltaTime);
            owner.GetData<FloatItemData>(DataEntryKey.Fuel).Value = fuel;
            owner.SetUseRemainingPercentage(Mathf.Clamp01(fuel / startingFuel));
            if (fuel <= 0f) SnuffLantern();
        }

        currentLightIntensity = Mathf.MoveTowards(currentLightIntensity, lit ? lightIntensity : 0f,
            Mathf.Max(lightIntensity, 0.01f) * EaseRate * Time.deltaTime);
        ShowLight();
        if (owner.UIData != null) owner.UIData.mainInteractPrompt = lit ? actionPromptWhenLit : actionPromptWhenUnlit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SnuffLantern()
    {
        bool wasLit = lit;
        lit = false;
        _litSynced = false;
        var owner = item;
        if (owner != null) owner.GetData<BoolItemData>(DataEntryKey.FlareActive).Value = false;
        currentLightIntensity = 0f;
        ShowLight();
        if (fireParticle != null) fireParticle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (lightParticle != null) lightParticle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (wasLit) snuffSFX?.Play(transform.position);
    }

    // The light's enabled flag only; an inactive light object stays inactive.
    private void ShowLight()
    {
        if (lanternLight == null) return;
        lanternLight.enabled = lit || currentLightIntensity > 0f;
        float flicker = lightCurve != null && lightCurve.length > 0 ? lightCurve.Evaluate(Time.time * lightSpeed) : 1f;
        lanternLight.intensity = currentLightIntensity * flicker;
    }

    // The data's values win where it has them.
    private void ReadData(Item owner)
    {
        var data = owner.data;
        if (data == null) return;
        if (data.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData stored)) fuel = stored.Value;
        if (data.TryGetDataEntry(DataEntryKey.FlareActive, out BoolItemData flag)) lit = _litSynced = flag.Value;
    }
}
