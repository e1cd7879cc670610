/*
 * Makes spore and poison particle clouds glow by giving their renderers a tinted additive
 * material, and undoes it when the feature turns off. While the darkness and hazard-glow settings
 * are on and the player is on the island, Tick refreshes the tints and, at most every half second,
 * prunes destroyed hazards and passes each StatusEmitter, StatusFieldBase, StatusTrigger and AOE
 * to Notice. Notice classifies a status once, climbs its transform hierarchy as HazardRules.Judge
 * directs, and swaps qualifying renderers to a glow material cached per source material and kind.
 * Originals records every swap so Prune, Release and Restore can put the material back, and
 * Restore also destroys the created materials and textures and resets all state.
 */
using System.Collections.Generic;
using Lightless.Lighting;
using Peak;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Lightless.Hazards;

/// <summary>
/// Swaps the particle materials of spore and poison hazards for a tinted, additive copy so the
/// clouds stay visible in the dark, and puts the originals back when the feature is off.
/// </summary>
internal static class HazardGlow
{
	/// <summary>
	/// IsGlow checks this name, so a renderer already using a glow material is never swapped again
	/// and only glow materials are ever reverted.
	/// </summary>
	private const string MaterialName = "Lightless.HazardGlow";
	private const string ShaderName = "Universal Render Pipeline/Particles/Unlit";

	// Clouds move and spawn constantly, so the scan repeats, but on a timer rather than per frame.
	private const float RescanInterval = 0.5f;

	/// <summary>
	/// Upper bound for each side of a rounded texture copy. RoundedCopy also sets a lower bound of
	/// 16.
	/// </summary>
	private const int MaxRoundedSize = 512;

	private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
	private static readonly int BaseMapProperty = Shader.PropertyToID("_BaseMap");

	private static readonly Dictionary<Component, Hazard> Hazards = new();
	/// <summary>
	/// Instance IDs of every component Notice has judged, including ones that produced no hazard,
	/// so each is classified only once until Restore clears the set.
	/// </summary>
	private static readonly HashSet<int> Seen = new();
	/// <summary>
	/// One entry per swapped renderer, and the entry's presence stops a second status from claiming
	/// the same renderer.
	/// </summary>
	private static readonly Dictionary<ParticleSystemRenderer, Material> Originals = new();
	private static readonly Dictionary<GlowKey, Material> GlowMaterials = new();
	/// <summary>
	/// Keyed by source material alone, so the spore and poison glow of one source share a single
	/// masked texture.
	/// </summary>
	private static readonly Dictionary<Material, Texture2D> RoundedTextures = new();
	/// <summary>
	/// Collects destroyed statuses during Prune, because Hazards cannot be modified while it is
	/// being enumerated.
	/// </summary>
	private static readonly List<Component> Gone = new();
	private static readonly List<ParticleSystemRenderer> Scratch = new();

	private static Shader _shader;
	/// <summary>
	/// Stops a failed Shader.Find from being retried, and its warning from repeating, until
	/// Restore.
	/// </summary>
	private static bool _shaderMissing;
	private static float _nextScan;
	private static Color _sporeTint;
	private static Color _poisonTint;

	private static bool Active
	{
		get
		{
			var settings = Plugin.Settings;
			return settings.DarknessEnabled.Value && settings.HazardGlowEnabled.Value && GameHandler.IsOnIsland;
		}
	}

	public static void Tick()
	{
		if (!Active)
		{
			// Restore runs only when something was glowed, so an inactive feature does no work on
			// later ticks.
			if (Seen.Count > 0 || GlowMaterials.Count > 0)
				Restore();
			return;
		}

		// Runs every tick, so colour changes reach the existing materials without waiting for the
		// next scan.
		RefreshTints();

		if (Time.unscaledTime < _nextScan)
			return;
		// Unscaled time keeps the scan running when the time scale is zero.
		_nextScan = Time.unscaledTime + RescanInterval;

		Prune();

		foreach (StatusEmitter status in Object.FindObjectsByType<StatusEmitter>(FindObjectsSortMode.None))
			Notice(status);
		foreach (StatusFieldBase status in Object.FindObjectsByType<StatusFieldBase>(FindObjectsSortMode.None))
			Notice(status);
		foreach (StatusTrigger status in Object.FindObjectsByType<StatusTrigger>(FindObjectsSortMode.None))
			Notice(status);
		foreach (AOE status in Object.FindObjectsByType<AOE>(FindObjectsSortMode.None))
			Notice(status);
	}

	public static void Restore()
	{
		foreach (var (renderer, original) in Originals)
			if (renderer != null && IsGlow(renderer.sharedMaterial))
				renderer.sharedMaterial = original;

		foreach (Material material in GlowMaterials.Values)
			if (material != null)
				Object.Destroy(material);

		Originals.Clear();
		GlowMaterials.Clear();
		Hazards.Clear();
		Seen.Clear();
		Gone.Clear();
		Scratch.Clear();

		foreach (Texture2D texture in RoundedTextures.Values)
			if (texture != null)
				Object.Destroy(texture);

		RoundedTextures.Clear();
		_shader = null;
		_shaderMissing = false;
		_nextScan = 0f;
	}

	public static void Notice(Component status)
	{
		// Seen.Add returns false for a repeat, so statuses already judged are skipped cheaply.
		if (status == null || !Active || !Seen.Add(status.GetInstanceID()))
			return;

		var kind = KindOf(status);
		if (kind == HazardKind.None)
			return;

		RefreshTints();

		var hazard = new Hazard();
		var origin = status.transform.position;
		var radius = RadiusOf(status);
		// Triggers and AOEs use TriggerMaxClimb 0 and look only beneath themselves. Other statuses
		// may climb up to MaxClimb 2 parents.
		var maxClimb = status is StatusTrigger || status is AOE ? HazardRules.TriggerMaxClimb : HazardRules.MaxClimb;

		var scope = status.transform;
		// Example: a status with no renderers beneath it but with a parent gives Climb. At level
		// 1, a parent with 5 renderers gives Use and one with 13 gives GiveUp. At level 0, any
		// nonzero count is used.
		for (var level = 0; scope != null; level++)
		{
			scope.GetComponentsInChildren(true, Scratch);
			var step = HazardRules.Judge(level, maxClimb, Scratch.Count, scope.parent != null);
			if (step == ScopeStep.Climb)
			{
				scope = scope.parent;
				continue;
			}

			if (step == ScopeStep.Use)
			{
				foreach (ParticleSystemRenderer renderer in Scratch)
				{
					var distance = Vector3.Distance(renderer.transform.position, origin);
					// Every renderer qualifies at level 0. Borrowed ones must lie within
					// Reach(radius): radius 4 gives 4*1.5+2 = 8, and radius 1 is clamped to 1.5,
					// giving 4.25.
					if (HazardRules.Qualifies(level, distance, radius) && TryGlow(renderer, kind))
						hazard.Renderers.Add(renderer);
				}
			}

			break;
		}

		Scratch.Clear();

		// A status that swapped nothing is not stored but stays in Seen, so it is not looked at
		// again.
		if (hazard.Renderers.Count > 0)
		{
			Hazards[status] = hazard;
			Plugin.Log.LogDebug(
				$"Hazard glow: {kind} on {status.name} ({status.GetType().Name}), {hazard.Renderers.Count} particle renderer(s).");
		}
	}

	private static HazardKind KindOf(Component status)
	{
		switch (status)
		{
			case StatusEmitter emitter:
				return HazardRules.KindOf(emitter.statusType.ToString());
			case StatusFieldBase field:
			{
				var strongest = HazardRules.KindOf(field.statusType.ToString());
				if (field.additionalStatuses != null)
					foreach (var additional in field.additionalStatuses)
						if (additional != null)
							strongest = HazardRules.Strongest(strongest,
								HazardRules.KindOf(additional.statusType.ToString()));
				return strongest;
			}
			case StatusTrigger trigger:
			{
				var strongest = trigger.addStatus ? HazardRules.KindOf(trigger.statusType.ToString()) : HazardKind.None;
				// Poison over time counts as poison even when addStatus is off. Strongest keeps
				// the higher enum value.
				return trigger.poisonOverTime ? HazardRules.Strongest(strongest, HazardKind.Poison) : strongest;
			}
			case AOE aoe:
			{
				var strongest = aoe.statusAmount > 0f ? HazardRules.KindOf(aoe.statusType.ToString()) : HazardKind.None;
				if (aoe.addtlStatus != null)
					foreach (CharacterAfflictions.STATUSTYPE type in aoe.addtlStatus)
						strongest = HazardRules.Strongest(strongest, HazardRules.KindOf(type.ToString()));
				// The object name is the fallback only when no status gives a kind. It matches
				// "spore" in any case.
				return strongest == HazardKind.None ? HazardRules.KindFromName(aoe.name) : strongest;
			}
			default:
				return HazardKind.None;
		}
	}

	private static float RadiusOf(Component status)
	{
		switch (status)
		{
			case StatusEmitter emitter:
				return emitter.radius + emitter.outerFade;
			case StatusFieldBounds bounds:
				// Half the box diagonal: a size of (4, 2, 4) has magnitude 6, giving radius 3.
				return bounds.size.magnitude * 0.5f;
			case StatusFieldBox box:
				return box.size.magnitude * 0.5f;
			case StatusField field:
				// Only the x component of the lossy scale is applied.
				return field.respectScale ? field.radius * field.transform.lossyScale.x : field.radius;
			case AOE aoe:
				return aoe.range;
			default:
				// StatusTrigger falls through to here. It uses the collider's half-diagonal if it
				// has a collider, otherwise DefaultRadius 3.
				return status.TryGetComponent<Collider>(out var collider)
					? collider.bounds.extents.magnitude
					: HazardRules.DefaultRadius;
		}
	}

	private static bool TryGlow(ParticleSystemRenderer renderer, HazardKind kind)
	{
		if (Originals.ContainsKey(renderer))
			return false;

		var original = renderer.sharedMaterial;
		if (original == null || IsGlow(original))
			return false;

		// Null means no usable cloud texture or no shader. The renderer is then left alone and
		// unrecorded.
		var glow = GlowFor(original, kind);
		if (glow == null)
			return false;

		Originals.Add(renderer, original);
		renderer.sharedMaterial = glow;
		return true;
	}

	private static Material GlowFor(Material source, HazardKind kind)
	{
		var key = new GlowKey(source, kind);
		if (GlowMaterials.TryGetValue(key, out var existing))
			return existing;

		var property = CloudTextureProperty(source);
		if (property == null || !TryShader(out var shader))
			return null;

		var texture = source.GetTexture(property);
		var material = new Material(shader) { name = MaterialName };
		material.SetTexture(BaseMapProperty,
			RoundedCopy(source, texture, source.GetTextureScale(property), source.GetTextureOffset(property)));
		ParticleMaterials.MakeAdditive(material);
		material.SetColor(BaseColorProperty, kind == HazardKind.Spores ? _sporeTint : _poisonTint);

		GlowMaterials.Add(key, material);
		return material;
	}

	private static Texture2D RoundedCopy(Material source, Texture texture, Vector2 scale, Vector2 offset)
	{
		// The cached != null check catches a texture that has been destroyed, which compares equal
		// to null in Unity.
		if (RoundedTextures.TryGetValue(source, out var cached) && cached != null)
			return cached;

		// Example: a 1024x8 source becomes 512x16.
		var width = Mathf.Clamp(texture.width, 16, MaxRoundedSize);
		var height = Mathf.Clamp(texture.height, 16, MaxRoundedSize);

		var temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
		var previous = RenderTexture.active;
		Graphics.Blit(texture, temporary, scale, offset);
		// ReadPixels reads from the active render texture, so the previous one is restored right
		// after.
		RenderTexture.active = temporary;

		var rounded = new Texture2D(width, height, TextureFormat.RGBA32, true)
		{
			name = "Lightless.HazardGlow." + texture.name,
			wrapMode = TextureWrapMode.Clamp,
			filterMode = FilterMode.Bilinear
		};
		rounded.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);

		RenderTexture.active = previous;
		RenderTexture.ReleaseTemporary(temporary);

		var pixels = rounded.GetPixels32();
		for (var y = 0; y < height; y++)
		{
			for (var x = 0; x < width; x++)
			{
				// Sampled at texel centres. The mask is 1 within 0.55 of the half-size radius and
				// eases to 0 at r = 1, which makes corners transparent. At r = 0.775, t = 0.5 and
				// the mask is 0.5.
				var mask = HazardRules.EdgeMask((x + 0.5f) / width, (y + 0.5f) / height);
				var i = y * width + x;
				var pixel = pixels[i];
				// Scaling alpha along with colour fades the edge under additive blending.
				pixels[i] = new Color32((byte)(pixel.r * mask), (byte)(pixel.g * mask), (byte)(pixel.b * mask),
					(byte)(pixel.a * mask));
			}
		}

		rounded.SetPixels32(pixels);
		// Regenerates mipmaps and drops the CPU-side copy, after which the texture is no longer
		// readable.
		rounded.Apply(true, true);

		RoundedTextures[source] = rounded;
		return rounded;
	}

	private static string CloudTextureProperty(Material source)
	{
		var withTexture = new List<string>();
		foreach (string name in source.GetTexturePropertyNames())
			if (source.GetTexture(name) != null)
				withTexture.Add(name);

		return HazardRules.CloudTexture(withTexture);
	}

	private static bool TryShader(out Shader shader)
	{
		if (_shader == null && !_shaderMissing)
		{
			var found = Shader.Find(ShaderName);
			if (found != null && found.isSupported)
			{
				_shader = found;
			}
			else
			{
				_shaderMissing = true;
				Plugin.Log.LogWarning(
					"Hazard glow: no Universal Render Pipeline/Particles/Unlit shader in this game build, spore and poison clouds stay unlit.");
			}
		}

		shader = _shader;
		return _shader != null;
	}

	private static void RefreshTints()
	{
		var settings = Plugin.Settings;
		var brightness = settings.HazardGlowBrightness.Value;
		var spore = Tint(settings.HazardGlowSporeColor.Value, brightness);
		var poison = Tint(settings.HazardGlowPoisonColor.Value, brightness);

		if (spore == _sporeTint && poison == _poisonTint)
			return;

		_sporeTint = spore;
		_poisonTint = poison;

		foreach (var (key, material) in GlowMaterials)
			if (material != null)
				material.SetColor(BaseColorProperty, key.Kind == HazardKind.Spores ? spore : poison);
	}

	private static Color Tint(Color color, float brightness)
	{
		// Alpha is forced to 1. Brightness may push channels above 1: (1, 0.5, 0) at 2 becomes (2,
		// 1, 0).
		return new Color(color.r * brightness, color.g * brightness, color.b * brightness, 1f);
	}

	private static void Prune()
	{
		foreach (var (status, hazard) in Hazards)
		{
			// A destroyed component compares equal to null but still works as a dictionary key, so
			// Gone can remove it afterwards.
			if (status == null)
			{
				Gone.Add(status);
				foreach (ParticleSystemRenderer renderer in hazard.Renderers)
					Release(renderer);
				continue;
			}

			for (var i = hazard.Renderers.Count - 1; i >= 0; i--)
			{
				if (hazard.Renderers[i] == null)
				{
					// For a destroyed renderer, Release only drops its Originals entry.
					Release(hazard.Renderers[i]);
					hazard.Renderers.RemoveAt(i);
				}
			}
		}

		foreach (Component status in Gone)
			Hazards.Remove(status);

		Gone.Clear();
	}

	private static void Release(ParticleSystemRenderer renderer)
	{
		if (!Originals.TryGetValue(renderer, out var original))
			return;

		Originals.Remove(renderer);
		// Only reverts a renderer still wearing a glow material, so a material set since then by
		// something else is left in place.
		if (renderer != null && IsGlow(renderer.sharedMaterial))
			renderer.sharedMaterial = original;
	}

	private static bool IsGlow(Material material)
	{
		return material != null && material.name == MaterialName;
	}

	/// <summary>
	/// Record struct equality lets GlowMaterials match on source material and kind together.
	/// </summary>
	private readonly record struct GlowKey(Material Source, HazardKind Kind);

	private sealed class Hazard
	{
		public List<ParticleSystemRenderer> Renderers { get; } = new();
	}
}
