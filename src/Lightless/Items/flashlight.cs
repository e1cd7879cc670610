using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Lightless.Lighting;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

namespace Lightless.Items;

// The flashlight: a clone of the lantern that burns a battery instead of oil. Its beam rides the
// lantern's own light, re-aimed along the holder's look, and a second spot lights a pool on the
// ground ahead.
internal static class Flashlight
{
	private const string Name = "Flashlight";
	private const string SourcePrefabName = "Lantern";

	/// <summary>
	/// Already upper case, so they match the keys AddGameText stores them under, which are
	/// upper-cased.
	/// </summary>
	private const string PromptWhenUnlit = "LIGHTLESS_FLASHLIGHT_SWITCH_ON";
	private const string PromptWhenLit = "LIGHTLESS_FLASHLIGHT_SWITCH_OFF";

	// Inner cone as a share of the outer.
	private const float InnerConeShare = 0.35f;

	// Intensity scale, multiplied by the squared length of the beam's travel to the reference.
	private const float FullyLitLevel = 0.04f;

	// The reference distances of the intensity fall-off and of the cone width.
	private const float ReferenceDistance = 10f;
	/// <summary>
	/// The cone is sized from the beam's start to the point this far along the look from the
	/// barrel.
	/// </summary>
	private const float WidthDistance = 20f;

	// How far ahead of the barrel the look ray starts when it is not cast from the eye.
	private const float AimStart = 0.6f;

	// How far ahead the item points while the beam has no focus yet.
	private const float PointDistance = 10f;

	// Time constant of the item turning toward the aim.
	private const float PointSmoothing = 0.08f;

	// How far off the look direction the item may point.
	private const float PointMaxAngle = 45f;

	// The focus, as a share of the range, when the look ray hits nothing.
	private const float OpenSkyFocus = 0.5f;

	// Time constant of the focus following a changed obstruction.
	private const float FocusSmoothing = 0.12f;

	// The pool on the ground: a second spot, SpillHeight above the barrel and SpillSetback back,
	// aimed SpillReach ahead along the horizontal look and SpillDrop below the barrel.
	private const string SpillName = "Lightless.FlashlightSpill";
	private const float SpillRange = 12f;
	private const float SpillConeAngle = 70f;
	private const float SpillHeight = 2.5f;
	private const float SpillSetback = 1f;
	private const float SpillReach = 4f;
	private const float SpillDrop = 1f;

	// Brightness of the lens glow over the light colour.
	private const float LensGlow = 4f;

	// The shader of the lens and body materials; without it they are left as they are.
	private const string UnlitShaderName = "Universal Render Pipeline/Unlit";

	// The lens glow (slot 2) and the dark frame (slot 1) and body (slot 0), created on first use.
	private static Material _lensGlow;
	private static Material _darkMetal;
	private static Material _darkBody;

	private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");

	// Hold: bottom right, barrel along the look.
	private static readonly Vector3 HoldPosition = new(0.3f, -0.28f, 0.8f);
	private static readonly Vector3 HoldForward = new(0f, 0.1f, 1f);

	// Per lantern: aim, focus, ground pool and lens.
	private static readonly ConditionalWeakTable<Lantern, Aim> Aims = new();

	// The frame while lit and held.
	private static readonly Color DarkMetal = new(0.02f, 0.02f, 0.022f, 1f);

	// The body while lit and held.
	private static readonly Color DarkBody = new(0.05f, 0.09f, 0.2f, 1f);

	// Reused buffer for the lens renderer's materials.
	private static readonly List<Material> LensScratch = new();

	/// <summary>
	/// Set once the shader is missing, so the lookup and its warning happen only once until
	/// Release.
	/// </summary>
	private static bool _unlitUnavailable;

	private static ClonedItem _item;

	private static Lantern _template;

	private static bool _failed;
	private static bool _waitingForSource;

	/// <summary>
	/// Null until the template has an item ID of its own.
	/// </summary>
	public static string PrefabName => _item is { InDatabase: true } ? _item.PrefabName : null;

	public static bool Is(Item item) => _item is not null && _item.Is(item);

	// Idempotent and cheap after the first attempt (or the first failure), so every caller may
	// invoke it; a source prefab that is not loadable yet is simply tried again later.
	public static void Register()
	{
		// After a failure nothing is tried again until Release clears the flag.
		if (_item is not null || _failed) return;

		try
		{
			_item = ItemCloner.Register(Name, SourcePrefabName, Shape);
			if (_item is null)
			{
				// Keep trying every frame until the prefab loads, logging it once.
				if (!_waitingForSource)
				{
					_waitingForSource = true;
					Plugin.Log.LogWarning($"{Name}: the {SourcePrefabName} prefab is not loadable yet, retrying every frame.");
				}

				return;
			}

			_template = _item.Template.GetComponent<Lantern>();
			ItemModels.Apply(_item, Name, true);
			ItemCloner.AddGameText(PromptWhenUnlit, "turn on");
			ItemCloner.AddGameText(PromptWhenLit, "turn off");
		}
		catch (Exception error)
		{
			// The flashlight is simply unavailable for this session.
			_failed = true;
			// Cleared so Tick and Drive do nothing for the rest of the session.
			_item = null;
			_template = null;
			Plugin.Log.LogError($"{Name}: registration failed, the item is unavailable until the game restarts.\n{error}");
		}
	}

	// Keeps the template's hold, fuel and beam colour in step with the settings.
	public static void Tick()
	{
		Register();

		// Nothing is pushed to the template until the database has given it its own ID.
		if (_item is null || _template == null || !_item.InDatabase) return;

		// The template's hold is rewritten every tick; held copies carry their own defaultForward,
		// which PointAt turns.
		_item.Template.rightHandOnly = true;
		_item.Template.defaultPos = HoldPosition;
		_item.Template.defaultForward = HoldForward;

		_template.startingFuel = Plugin.Settings.FlashlightFuelSeconds.Value;
		ShapeBeam(_template.lanternLight);
	}

	// Drives a flashlight's beam, ground pool, lens and hold; other lanterns are left alone.
	public static void Drive(Lantern lantern)
	{
		var item = lantern.item;
		if (_item is null || _template == null || item == null || !_item.Is(item)) return;

		var beam = lantern.lanternLight;
		var aim = Aims.GetOrCreateValue(lantern);
		// Cached per lantern; the spill is also looked up by name under the beam, so a lantern
		// driven again gets no second spill.
		var spill = aim.Spill = aim.Spill != null ? aim.Spill : FindOrAddSpill(beam);

		// In the pack it is dark, and its owner switches it off.
		if (item.itemState == ItemState.InBackpack)
		{
			beam.enabled = false;
			spill.enabled = false;
			aim.Tracking = false;

			// Only the client that owns the photon view snuffs it, so the switch-off is issued
			// once.
			if (lantern.lit && lantern.photonView.IsMine)
				lantern.SnuffLantern();

			return;
		}

		beam.enabled = true;
		spill.enabled = true;

		ShapeBeam(beam);
		ShowLit(item, aim, lantern.lit, item.itemState == ItemState.Held);

		var holder = item.itemState == ItemState.Held ? item.trueHolderCharacter : null;
		// Zero when not held, which fails the 0.5 check below, so an unheld flashlight keeps the
		// template's rotation.
		var look = holder != null ? holder.data.lookDirection : Vector3.zero;
		Vector3? eye = holder != null ? Eye(holder) : null;

		// Lit and with a readable look, the beam follows the look, smoothed; otherwise it keeps
		// the template's rotation.
		if (lantern.lit && look.sqrMagnitude >= 0.5f)
		{
			var smoothing = Plugin.Settings.FlashlightAimSmoothing.Value;
			// On the first tracked frame, or with smoothing at 0 or below, the beam snaps to the
			// look instead of swinging from a stale direction.
			if (aim.Tracking && smoothing > 0f)
			{
				// Frame-rate independent smoothing: with smoothing 0.1 at 60 fps, blend = 1 -
				// e^(-0.0167/0.1) ≈ 0.15 of the remaining turn per frame.
				var blend = 1f - Mathf.Exp(-Time.deltaTime / smoothing);
				aim.Direction = Vector3.Slerp(aim.Direction, look, blend).normalized;
			}
			else
				aim.Direction = look;

			aim.Tracking = true;
		}
		else
			aim.Tracking = false;

		// Untracked, the beam keeps the rest pose: the template light's local rotation under the
		// current parent.
		var direction = aim.Tracking
			? aim.Direction
			: (beam.transform.parent != null
				? beam.transform.parent.rotation * _template.lanternLight.transform.localRotation
				: _template.lanternLight.transform.localRotation) * Vector3.forward;

		var fullIntensity = lantern.lightIntensity;
		// The share of full brightness the battery still gives, e.g. 0.5 of 2 gives 0.25; with a
		// full intensity of 0 it counts as fully lit.
		var litPart = fullIntensity > 0f ? Mathf.Clamp01(lantern.currentLightIntensity / fullIntensity) : 1f;
		var intensity = Plugin.Settings.FlashlightIntensity.Value * litPart;

		Seat(beam, spill, aim, direction, aim.Tracking ? eye : null, intensity);

		// The item points at where the beam meets the ground, or PointDistance ahead before any
		// focus exists.
		if (holder != null && eye is { } eyeNow && look.sqrMagnitude > 0.5f)
			PointAt(item, holder, aim, eyeNow + (aim.Tracking ? direction : look) * (aim.HasFocus ? aim.Focus : PointDistance));
	}

	// The ground pool and the lens of a flashlight driven so far, or nulls.
	public static (Light Spill, MeshRenderer Lens) Parts(Lantern lantern)
	{
		return Aims.TryGetValue(lantern, out var aim)
			? (aim.Spill, aim.Lens)
			: (null, null);
	}

	// The camera for the local player, the head for everyone else.
	private static Vector3 Eye(Character holder)
	{
		var camera = holder.IsLocal ? Camera.main : null;
		return camera != null ? camera.transform.position : holder.Head;
	}

	private static void PointAt(Item item, Character holder, Aim aim, Vector3 target)
	{
		// From the lens when it is known, otherwise from the item.
		var origin = aim.Lens != null ? aim.Lens.bounds.center : item.transform.position;
		var to = target - origin;
		// Within 0.1 of the target the direction is undefined, so the hold is left as it is.
		if (to.sqrMagnitude < 0.01f) return;

		// The hold direction turns part of the way toward the target; past the cap it points
		// straight at it.
		var data = holder.data;
		var hold = item.defaultForward;
		// The hold is stored in the look's axes (right, up, forward); this turns it into world
		// space.
		var aimed = data.lookDirection_Right * hold.x + data.lookDirection_Up * hold.y + data.lookDirection * hold.z;

		// Only a time-smoothed part of the turn from the item's current forward toward the target
		// is applied each frame.
		var full = Quaternion.FromToRotation(item.transform.forward, to.normalized);
		var blend = 1f - Mathf.Exp(-Time.deltaTime / PointSmoothing);
		var toward = Quaternion.Slerp(Quaternion.identity, full, blend) * aimed;

		if (Vector3.Angle(toward, data.lookDirection) > PointMaxAngle)
			toward = to;

		// Back into the look's axes, the frame defaultForward is read in.
		item.defaultForward = new Vector3(
			Vector3.Dot(toward, data.lookDirection_Right),
			Vector3.Dot(toward, data.lookDirection_Up),
			Vector3.Dot(toward, data.lookDirection)).normalized;
	}

	// `eye` is set only while the beam tracks the look; then the look ray starts at the eye.
	private static void Seat(Light beam, Light spill, Aim aim, Vector3 direction, Vector3? eye, float intensity)
	{
		var settings = Plugin.Settings;
		var range = settings.FlashlightRange.Value;
		var throws = settings.FlashlightThrow.Value;
		var parent = beam.transform.parent;
		var barrel = parent != null ? parent.TransformPoint(_template.lanternLight.transform.localPosition) : beam.transform.position;

		// The focus is the distance to the first hit along the look ray, or a share of the range
		// when it hits nothing.
		var origin = eye ?? barrel + direction * AimStart;
		// A ray cast from the barrel starts AimStart ahead, so that offset is added back: a hit at
		// 3 gives a focus of 3.6.
		var start = eye.HasValue ? 0f : AimStart;
		var focus = Physics.Raycast(origin, direction, out var hit, range, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), QueryTriggerInteraction.Ignore)
			? hit.distance + start
			: range * OpenSkyFocus;

		// The first focus is taken as it is; later ones ease toward the new obstruction so the aim
		// does not jump.
		aim.Focus = aim.HasFocus ? Mathf.Lerp(aim.Focus, focus, 1f - Mathf.Exp(-Time.deltaTime / FocusSmoothing)) : focus;
		aim.HasFocus = true;

		var place = Vectors.ToUnity(Lightless.Lighting.BeamGeometry.Origin(Vectors.ToNumerics(barrel), eye is { } e ? Vectors.ToNumerics(e) : null, Vectors.ToNumerics(direction), throws));
		var point = eye ?? barrel;
		var spot = point + direction * aim.Focus - place;
		// LookRotation needs a non-zero vector; when the focus sits on the beam's start, the look
		// direction is used.
		if (spot.sqrMagnitude < 0.0001f) spot = direction;

		beam.transform.SetPositionAndRotation(place, Quaternion.LookRotation(spot));

		// Range and cone width are measured from where the beam starts.
		beam.range = range + Vector3.Distance(place, barrel);
		var coneDistance = Vector3.Distance(barrel + direction * WidthDistance, place);
		beam.spotAngle = Lightless.Lighting.BeamGeometry.ConeAngle(settings.FlashlightBeamWidth.Value, coneDistance);
		beam.innerSpotAngle = beam.spotAngle * InnerConeShare;

		// Intensity grows with the squared distance from the start to the point ReferenceDistance
		// ahead of the barrel. A start 2 behind the barrel gives a leg of 144, so intensity × 0.04
		// × 144 = 5.76 × intensity.
		var leg = (barrel + direction * ReferenceDistance - place).sqrMagnitude;
		beam.intensity = intensity * FullyLitLevel * leg;

		// The pool on the ground, along the horizontal part of the look.
		var flat = new Vector3(direction.x, 0f, direction.z);
		// Looking straight up or down leaves no horizontal part, so the beam's forward is used.
		flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : beam.transform.forward;
		var spillOrigin = barrel + Vector3.up * SpillHeight - flat * SpillSetback;
		var spillTarget = barrel + flat * SpillReach - Vector3.up * SpillDrop;

		spill.transform.SetPositionAndRotation(spillOrigin, Quaternion.LookRotation(spillTarget - spillOrigin));
		spill.color = beam.color;
		spill.range = SpillRange;
		spill.spotAngle = SpillConeAngle;
		spill.innerSpotAngle = SpillConeAngle * InnerConeShare;
		// Scaled by the squared length from spill origin to target: 5 across and 3.5 down gives
		// 37.25, so intensity × spill × 1.49.
		spill.intensity = intensity * settings.FlashlightSpill.Value * FullyLitLevel * (spillTarget - spillOrigin).sqrMagnitude;
	}

	private static Light FindOrAddSpill(Light beam)
	{
		// Looked up by name so a beam that already has a spill reuses it.
		var existing = beam.transform.Find(SpillName);
		if (existing != null && existing.TryGetComponent<Light>(out var found))
			return found;

		var go = new GameObject(SpillName);
		go.transform.SetParent(beam.transform, worldPositionStays: false);
		var light = go.AddComponent<Light>();
		light.type = LightType.Spot;
		light.shadows = LightShadows.None;
		return light;
	}

	// Destroys the created materials and resets the state.
	public static void Release()
	{
		_item = null;
		_template = null;

		if (_lensGlow != null) Object.Destroy(_lensGlow);
		if (_darkMetal != null) Object.Destroy(_darkMetal);
		if (_darkBody != null) Object.Destroy(_darkBody);
		_lensGlow = null;
		_darkMetal = null;
		_darkBody = null;
		_unlitUnavailable = false;
		_failed = false;
		_waitingForSource = false;
	}

	// The lens glows while lit; the frame and the body go dark while lit and held.
	private static void ShowLit(Item item, Aim aim, bool lit, bool held)
	{
		if (aim.Lens == null)
		{
			var model = item.transform.Find("Lightless.Model");
			if (model == null || !model.TryGetComponent(out aim.Lens))
				return;
		}

		var materials = LensScratch;
		// Fills the shared scratch list; it is cleared afterwards so it keeps no material
		// references between calls.
		aim.Lens.GetSharedMaterials(materials);

		// The lens glows whenever lit; the frame and body darken only while lit and held.
		var changed = Swap(Models.FlashlightModel.Lens, lit, LensGlowMaterial);
		changed |= Swap(Models.FlashlightModel.Frame, lit && held, DarkMetalMaterial);
		changed |= Swap(Models.FlashlightModel.Body, lit && held, DarkBodyMaterial);

		if (changed)
			aim.Lens.SetSharedMaterials(materials);

		materials.Clear();
	}

	// One slot, to its replacement when on or to the template's material when off; a slot that
	// holds some other material is left alone.
	private static bool Swap(int slot, bool on, Func<Material> replacement)
	{
		var original = TemplateMaterial(slot);
		var needed = on ? replacement() : original;
		// No write when there is no material to put in (shader missing, no template slot), the
		// slot does not exist, or it already holds the wanted material.
		if (needed == null || slot >= LensScratch.Count || LensScratch[slot] == needed)
			return false;

		var current = LensScratch[slot];
		// An empty slot also counts as replaceable.
		if (current != original
			&& current != _lensGlow
			&& current != _darkMetal
			&& current != _darkBody
			&& current != null)
			return false;

		LensScratch[slot] = needed;
		return true;
	}

	private static Material TemplateMaterial(int slot)
	{
		// The template model's materials are the switched-off look of each slot.
		var model = _item?.Template.transform.Find("Lightless.Model");
		if (model == null || !model.TryGetComponent(out MeshRenderer renderer)) return null;

		var materials = renderer.sharedMaterials;
		return slot < materials.Length ? materials[slot] : null;
	}

	// The lens colour is the light colour, brightened.
	internal static Material LensGlowMaterial()
	{
		if (_lensGlow is null)
			_lensGlow = UnlitMaterial("Lightless.Flashlight.LensGlow");

		if (_lensGlow != null)
		{
			var color = Plugin.Settings.FlashlightLightColor.Value;
			// Recoloured on every call so it follows the colour setting; a light colour of (0.2,
			// 0.2, 0.15) gives (0.8, 0.8, 0.6). Alpha is always 1.
			_lensGlow.SetColor(BaseColorProperty, new Color(color.r * LensGlow, color.g * LensGlow, color.b * LensGlow, 1f));
		}

		return _lensGlow;
	}

	private static Material DarkMetalMaterial()
	{
		// Created once; unlike the lens glow, its colour is fixed at creation.
		if (_darkMetal == null)
		{
			_darkMetal = UnlitMaterial("Lightless.Flashlight.DarkMetal");
			_darkMetal?.SetColor(BaseColorProperty, DarkMetal);
		}

		return _darkMetal;
	}

	private static Material DarkBodyMaterial()
	{
		if (_darkBody == null)
		{
			_darkBody = UnlitMaterial("Lightless.Flashlight.DarkBody");
			_darkBody?.SetColor(BaseColorProperty, DarkBody);
		}

		return _darkBody;
	}

	private static Material UnlitMaterial(string name)
	{
		if (_unlitUnavailable) return null;

		var shader = Shader.Find(UnlitShaderName);
		if (shader == null || !shader.isSupported)
		{
			_unlitUnavailable = true;
			Plugin.Log.LogWarning($"{Name}: no {UnlitShaderName} shader in this game build, the lens does not glow.");
			return null;
		}

		return new Material(shader) { name = name };
	}

	// Turns the cloned lantern into the flashlight: name and prompts, no loot entry or safe
	// zone, a spot light along the item and no flame particles.
	private static void Shape(Item item)
	{
		// Runs on the inactive template before it is registered; a throw here makes Register mark
		// the flashlight failed.
		item.UIData.itemName = Name;

		var lantern = item.GetComponent<Lantern>();
		lantern.actionPromptWhenUnlit = PromptWhenUnlit;
		lantern.actionPromptWhenLit = PromptWhenLit;
		item.UIData.mainInteractPrompt = PromptWhenUnlit;

		// DestroyImmediate, because a deferred Destroy would leave the components on the template
		// when it is registered in the same call.
		RemoveComponent<LootData>(item);
		RemoveComponent<Peak.GloomSafeZone>(item);

		var beam = lantern.lanternLight;
		beam.type = LightType.Spot;

		// Points the beam along the item, the rest pose the untracked beam falls back to.
		beam.transform.rotation = item.transform.rotation;

		Silence(lantern.fireParticle);
		Silence(lantern.lightParticle);
	}

	// The light colour from the settings, without shadows.
	private static void ShapeBeam(Light light)
	{
		var color = Plugin.Settings.FlashlightLightColor.Value;
		// Alpha is dropped, so the light colour is always opaque.
		light.color = new Color(color.r, color.g, color.b);
		light.shadows = LightShadows.None;
	}

	// Stops and hides a particle system and its children.
	private static void Silence(ParticleSystem particles)
	{
		// Inactive children are included, since the template sits under an inactive holder.
		foreach (var particle in particles.GetComponentsInChildren<ParticleSystem>(true))
		{
			var emission = particle.emission;
			emission.enabled = false;
		}

		foreach (var renderer in particles.GetComponentsInChildren<ParticleSystemRenderer>(true))
			renderer.enabled = false;
	}

	private static void RemoveComponent<T>(Item item) where T : Component
	{
		if (item.TryGetComponent<T>(out var component))
			Object.DestroyImmediate(component);
	}

	private sealed class Aim
	{
		public bool Tracking;
		public Vector3 Direction;
		public Light Spill;
		public MeshRenderer Lens;
		public bool HasFocus;
		public float Focus;
	}
}
