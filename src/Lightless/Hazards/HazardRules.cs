using System.Collections.Generic;

namespace Lightless.Hazards;

/// <summary>
///     What this mod glows and how it decides, with no Unity types.
/// </summary>
internal static class HazardRules
{
	/// <summary>
	///     How many levels up from a status its particle renderers are looked for.
	/// </summary>
	public const int MaxClimb = 2;

	/// <summary>
	///     The largest number of renderers a climbed object is allowed to borrow before it is given
	///     up on outright.
	/// </summary>
	public const int MaxBorrowedRenderers = 12;

	/// <summary>
	///     Triggers and AOEs only use the particles beneath themselves.
	/// </summary>
	public const int TriggerMaxClimb = 0;

	/// <summary>
	/// Reach(r) = max(r, 1.5) * 1.5 + 2: a radius of 1 reaches 4.25, and a radius of 4 reaches 8.
	/// </summary>
	public const float MinRadius = 1.5f;
	public const float ReachScale = 1.5f;
	public const float ReachMargin = 2f;
	public const float DefaultRadius = 3f;
	public const float EdgeMaskInner = 0.55f;

	public static HazardKind KindOf(string statusName)
	{
		return statusName switch
		{
			"Spores" => HazardKind.Spores,
			"Poison" => HazardKind.Poison,
			_ => HazardKind.None
		};
	}

	public static HazardKind KindFromName(string name)
	{
		return name.IndexOf("spore", System.StringComparison.OrdinalIgnoreCase) >= 0
			? HazardKind.Spores
			: HazardKind.None;
	}

	/// <summary>
	///     The stronger of two kinds.
	/// </summary>
	public static HazardKind Strongest(HazardKind a, HazardKind b)
	{
		// A larger enum value counts as stronger, so the declaration order of HazardKind sets the
		// ranking.
		return b > a ? b : a;
	}

	public static ScopeStep Judge(int level, int maxClimb, int particleRenderers, bool hasParent)
	{
		// With no renderers, climb while under maxClimb and a parent exists, else give up. The
		// status's own level uses any count. A climbed level is used only with a parent and at
		// most 12 renderers.
		return particleRenderers == 0
			? level < maxClimb && hasParent ? ScopeStep.Climb : ScopeStep.GiveUp
			: level == 0
				? ScopeStep.Use
				: hasParent && particleRenderers <= MaxBorrowedRenderers
					? ScopeStep.Use
					: ScopeStep.GiveUp;
	}

	public static float Reach(float radius)
	{
		return (radius > MinRadius ? radius : MinRadius) * ReachScale + ReachMargin;
	}

	public static bool Qualifies(int level, float distance, float radius)
	{
		return level == 0 || distance <= Reach(radius);
	}

	/// <summary>
	///     How much of a texel survives the round mask: all of it inside <see cref="EdgeMaskInner" />,
	///     fading smoothly to nothing at the edge of the texture.
	/// </summary>
	public static float EdgeMask(float x, float y)
	{
		// Maps 0..1 to -1..1 from the centre. At r = 0.775, t = 0.5 and smoothstep leaves 0.5.
		float dx = (x - 0.5f) * 2f, dy = (y - 0.5f) * 2f;
		float r = (float)System.Math.Sqrt(dx * dx + dy * dy);
		if (r <= EdgeMaskInner)
			return 1f;

		if (r >= 1f)
			return 0f;

		float t = (r - EdgeMaskInner) / (1f - EdgeMaskInner);
		return 1f - t * t * (3f - 2f * t);
	}

	/// <summary>Texture names tried first, in this order.</summary>
	private static readonly string[] KnownTextureNames = ["_BaseMap", "_MainTex", "_Textureu", "_Texture", "_MainTexture"];

	/// <summary>
	///     Picks the cloud's own texture from the names a material has a texture for.
	/// </summary>
	/// <remarks>
	///     The first known name the material actually has wins. After that, the first name that is
	///     not a Unity built-in and not a known helper map is taken.
	/// </remarks>
	public static string CloudTexture(IReadOnlyCollection<string> withTexture)
	{
		// Known names are ranked by this list, not by the order the material reports them.
		foreach (string name in KnownTextureNames)
		foreach (string candidate in withTexture)
			if (candidate == name)
				return candidate;

		foreach (string candidate in withTexture)
		{
			if (candidate.StartsWith("unity_", System.StringComparison.Ordinal))
				continue;

			string lower = candidate.ToLowerInvariant();
			bool helper = false;
			foreach (string word in HelperMapWords)
				helper |= lower.Contains(word);
			if (!helper)
				return candidate;
		}

		// Null when only built-in or helper maps exist, and the material then gets no glow.
		return null;
	}

	/// <summary>Map words a shader uses for its distortion, mask and flow textures, never the cloud itself.</summary>
	private static readonly string[] HelperMapWords = ["distortion", "noise", "normal", "bump", "mask", "flow"];
}
