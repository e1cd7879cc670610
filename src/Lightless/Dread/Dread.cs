/*
 * Spawns, animates and removes glowing eye quads placed in dark, visible spots around the camera,
 * and holds the timing and choice arithmetic for the ambient dread sounds. Each frame Tick first
 * updates the tracked pair through Watch, then asks EyeSchedule whether to search; TrySpawn
 * samples ground or wall candidates, Unsuitable filters them, and Create builds the pair and
 * stores it in _pair. The material, texture and quad mesh are built lazily, cached in static
 * fields and registered with Owned, so Restore can destroy them and clear the caches together.
 * DreadGate turns settings and the fear meter into strengths, and DreadSchedule maps uniform
 * inputs u, clamped to 0..1, onto gaps, kinds, sides and loudness.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Common.Lifecycle;
using Lightless.Fear;
using Lightless.Geometry;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lightless.Dread;

/// <summary>A pair of glowing eyes that appears in the dark in view of the player and stares back.</summary>
internal static class DreadEyes
{
    /// <summary>
    /// Serves as the holder name, the material name and the key SweepPredecessor uses to find stale
    /// objects.
    /// </summary>
    private const string RootName = "Lightless.DreadEyes";
    private const string UnlitShaderName = "Universal Render Pipeline/Unlit";
    /// <summary>
    /// Pushes RGB past 1, for example 0.95 becomes 1.52, while alpha carries the fade separately.
    /// </summary>
    private const float Glow = 1.6f;
    private const float EyeWidth = 0.2f;
    private const float EyeAspect = 0.6f;
    /// <summary>
    /// Beyond this distance, width and spacing grow in proportion: at 30 m grow is 2, so each eye
    /// is 0.4 wide.
    /// </summary>
    private const float ReadableDistance = 15f;
    private const int TextureSize = 32;
    /// <summary>
    /// The inner quarter of the texture radius stays fully bright before the falloff starts.
    /// </summary>
    private const float CoreRadius = 0.25f;
    private const float MaxRise = 8f;
    /// <summary>
    /// With AttemptsPerRound, one TrySpawn call can test at most 10 × 4 = 40 candidates.
    /// </summary>
    private const int PlacementRounds = 10;
    private const int AttemptsPerRound = 4;
    /// <summary>
    /// Shrinks the accepted view cone to 90% so eyes are not placed at the very edge of the screen.
    /// </summary>
    private const float FieldOfViewInset = 0.9f;
    private const float ProbeHeight = 15f;
    private const float ProbeDepth = 40f;
    private const float FixedHeight = 1f;
    private const float WallEyeOffset = 0.35f;
    /// <summary>
    /// Limits the DarkSpots.IsLit test in Watch to about ten times a second; Pair.Lit is stale in
    /// between.
    /// </summary>
    private const float LightCheckInterval = 0.1f;
    private const float BeamConeMargin = 2f;

    private static readonly Color EyeColor = new(0.95f, 0.92f, 0.6f, 1f);
    private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
    private static readonly int BaseMapProperty = Shader.PropertyToID("_BaseMap");
    /// <summary>
    /// Tried in this order by RenderLayer; the first layer that exists and that the camera renders
    /// wins.
    /// </summary>
    private static readonly string[] LayerPreference = { "TransparentFX", "Ignore Raycast", "Default" };
    private static readonly EyeSchedule Schedule = new();
    private static readonly ModObjects Owned = new();

    /// <summary>
    /// The pair currently being watched; null when none is tracked.
    /// </summary>
    private static Pair _pair;
    private static Material _material;
    private static Texture2D _texture;
    private static Mesh _mesh;
    /// <summary>
    /// Latches after a failed shader lookup so Shader.Find is not retried until Restore clears it.
    /// </summary>
    private static bool _unlitUnavailable;
    /// <summary>
    /// Remembered across material rebuilds so a blend chosen through ProbeBlend survives until
    /// Restore.
    /// </summary>
    private static EyeBlend _blend = EyeBlend.Additive;

    public static void Tick()
    {
        float strength = DreadGate.EyesStrength;
        // Watch runs before the schedule, so a pair that reaches Gone this frame already reads as
        // absent to Step.
        if (_pair != null) Watch(_pair, strength);

        float interval = Plugin.Settings.DreadEyesInterval.Value;
        if (!Schedule.Step(Time.deltaTime, strength, interval, _pair != null, UnityEngine.Random.value)) return;

        // ignoreFear is false here, so vanishing may follow the fear strength, unlike the probe
        // spawns.
        if (TrySpawn(false, out _, false))
        {
            Schedule.Spawned(strength, interval, UnityEngine.Random.value);
            return;
        }

        Schedule.NotFound();
    }

    /// <summary>
    /// Destroys the pair before Owned.DestroyAll and then nulls the caches, so the next spawn
    /// rebuilds the material, texture and mesh from scratch.
    /// </summary>
    public static void Restore()
    {
        DestroyPair();
        Schedule.Reset();
        Owned.DestroyAll();
        _material = null;
        _texture = null;
        _mesh = null;
        _blend = EyeBlend.Additive;
        // Clearing the latch lets the shader lookup run again after a restore.
        _unlitUnavailable = false;
    }

    internal static string ProbeSpawn()
    {
        // Each probe replaces any existing pair and spawns with ignoreFear set.
        DestroyPair();
        if (!TrySpawn(true, out string description, false)) return "no pair: " + description;
        return description;
    }

    internal static string ProbeSpawnOnWall()
    {
        DestroyPair();
        if (!TrySpawn(true, out string description, true)) return "no pair: " + description;
        return description;
    }

    /// <summary>
    /// Casts down from ProbeHeight above a point on the flattened forward, turned by the bearing.
    /// The ray reaches ProbeDepth, so ground from 15 m above to 25 m below the camera is found.
    /// Negative distances are clamped to 0.
    /// </summary>
    internal static string ProbeSpawnAt(float distance, float bearingDegrees)
    {
        Camera camera = DarkSpots.ViewCamera;
        if (camera == null) return "no pair: no camera";

        Transform view = camera.transform;
        Vector3 forward = Flat(view.forward);
        // Positive bearings turn clockwise seen from above: with forward along +Z, bearing 90 at
        // distance 10 gives a point 10 m along +X.
        Vector3 direction = Quaternion.AngleAxis(bearingDegrees, Vector3.up) * forward;
        Vector3 top = view.position + direction * Mathf.Max(distance, 0f) + Vector3.up * ProbeHeight;
        LayerMask mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        if (!Physics.Raycast(top, Vector3.down, out RaycastHit hit, ProbeDepth, mask, QueryTriggerInteraction.Ignore))
            return "no pair: no ground there";

        // The old pair is kept if no ground is hit and dropped only once a spot exists.
        DestroyPair();
        Vector3 eye = hit.point + Vector3.up * FixedHeight;
        List<string> warnings = new();
        // The warnings do not block the spawn; they are only appended to the returned text.
        if (DarkSpots.IsLit(eye, BeamConeMargin)) warnings.Add("lit, will vanish at once");
        if (!DarkSpots.InLineOfSight(view.position, eye)) warnings.Add("hidden behind geometry");
        if (!MainCamera.PointWouldBeInFieldOfView(view.position, view.rotation, eye, 1f)) warnings.Add("outside the view");

        if (!Create(camera, eye, AboveGround(FixedHeight), true, out string description)) return "no pair: " + description;
        if (warnings.Count <= 0) return description;
        return description + " (" + string.Join(", ", warnings) + ")";
    }

    internal static string ProbeDismiss()
    {
        if (_pair == null) return "no pair showing";
        // Only sets a flag; the next Watch turns it into EyeVanish.Dismissed, and the pair is
        // destroyed once its life reaches Gone.
        _pair.Dismissed = true;
        return "closing";
    }

    internal static string ProbeBlend(string mode)
    {
        // Parsing ignores case; on success the live material is switched at once and the choice is
        // kept for later materials.
        if (!Enum.TryParse(mode, true, out EyeBlend blend))
            return "unknown blend '" + mode + "', use Additive, Alpha or Opaque";

        _blend = blend;
        if (_material != null) ApplyBlend(_material, blend);
        return string.Format("blend {0}", blend);
    }

    internal static string ProbeStatus()
    {
        string strength = DreadGate.EyesStrength.ToString("F2", CultureInfo.InvariantCulture);
        string next = Schedule.UntilNext.ToString("F1", CultureInfo.InvariantCulture);
        if (_pair == null || _pair.Root == null) return "no pair; strength " + strength + ", next in " + next + " s";

        Camera camera = DarkSpots.ViewCamera;
        // Reports -1 m when there is no view camera.
        float distance = camera != null ? Vector3.Distance(camera.transform.position, _pair.Root.transform.position) : -1f;
        return string.Format(CultureInfo.InvariantCulture,
            "{0}, age {1:F1} s, {2:F1} m, stare {3:F1} s, lit {4}, strength {5}, blend {6}",
            _pair.Life.Phase, _pair.Life.Age, distance, _pair.Stare, _pair.Lit, strength, _blend);
    }

    /// <summary>
    /// Removes the pair as Lost if any of its objects, the camera or the shared material is gone.
    /// Otherwise it updates the stare from the angle between the view forward and the eyes,
    /// refreshes Lit on its interval, and feeds all of this to EyeRules.VanishReason. A dismissal
    /// overrides the computed reason.
    /// </summary>
    private static void Watch(Pair pair, float strength)
    {
        Camera camera = DarkSpots.ViewCamera;
        if (pair.Root == null || pair.Left == null || pair.Right == null || camera == null || _material == null)
        {
            Plugin.Log.LogInfo(string.Format("Dread eyes: removed ({0}) after {1} s.", EyeVanish.Lost, Seconds(pair.Life.Age)));
            DestroyPair();
            return;
        }

        float deltaTime = Time.deltaTime;
        Transform view = camera.transform;
        Vector3 position = pair.Root.transform.position;
        Vector3 toEyes = position - view.position;
        pair.Stare = EyeRules.Stare(pair.Stare, deltaTime, Vector3.Angle(view.forward, toEyes));
        if (Time.time >= pair.NextLightCheck)
        {
            pair.Lit = DarkSpots.IsLit(position, BeamConeMargin);
            pair.NextLightCheck = Time.time + LightCheckInterval;
        }

        EyeSenses senses = new(pair.Lit, pair.Stare, toEyes.magnitude, pair.VanishDistance, pair.Life.Age, strength, pair.IgnoreFear);
        EyeVanish vanish = pair.Dismissed ? EyeVanish.Dismissed : EyeRules.VanishReason(in senses);
        // Step returns true when Life reports a change worth logging, and its Reason is read then.
        if (pair.Life.Step(deltaTime, vanish))
            Plugin.Log.LogInfo(string.Format("Dread eyes: vanished ({0}) after {1} s.", pair.Life.Reason, Seconds(pair.Life.Age)));

        if (pair.Life.Phase == EyePhase.Gone)
        {
            DestroyPair();
            return;
        }

        // The root is turned to face away from the camera so the quads' -Z faces point at it; this
        // is skipped when the camera sits at the eyes, where LookRotation would get a zero vector.
        if (toEyes.sqrMagnitude > 0.0001f) pair.Root.transform.rotation = Quaternion.LookRotation(toEyes, Vector3.up);

        // Openness squashes only the height, with a 0.001 floor: width 0.2 and openness 0.5 give a
        // height of 0.2 × 0.6 × 0.5 = 0.06.
        Vector3 scale = new(pair.Width, pair.Width * EyeAspect * Mathf.Max(pair.Life.Openness, 0.001f), 1f);
        pair.Left.localScale = scale;
        pair.Right.localScale = scale;
        // Both eyes share this material, so a single alpha write fades both together.
        _material.SetColor(BaseColorProperty, new Color(EyeColor.r * Glow, EyeColor.g * Glow, EyeColor.b * Glow, pair.Life.Brightness));
    }

    /// <summary>
    /// Tries up to PlacementRounds rounds and returns on the first accepted candidate, with
    /// Create's result. The description starts as the no-ground message and is overwritten by the
    /// last rejection reason. Because &amp;&amp; binds tighter than ||, wallsOnly forces walls
    /// every round; otherwise the wall setting uses rounds 1, 3, 5, 7 and 9 and leaves the rest to
    /// ground.
    /// </summary>
    private static bool TrySpawn(bool ignoreFear, out string description, bool wallsOnly = false)
    {
        Camera camera = DarkSpots.ViewCamera;
        if (camera == null)
        {
            description = "no camera";
            return false;
        }

        Settings settings = Plugin.Settings;
        (float minDistance, float maxDistance) = EyeRules.Distances(settings.DreadEyesMinDistance.Value, settings.DreadEyesMaxDistance.Value);
        (float minBearing, float maxBearing) = EyeRules.Bearings(MainCamera.HorizontalFieldOfView);
        Transform view = camera.transform;
        description = "no dark ground in range";
        bool onWalls = settings.DreadEyesOnWalls.Value;

        for (int round = 0; round < PlacementRounds; round++)
        {
            if (wallsOnly || onWalls && round % 2 == 1)
            {
                if (TryWallEye(camera, minDistance, maxDistance, minBearing, maxBearing, out Vector3 wallEye))
                {
                    string reason = Unsuitable(view, wallEye);
                    if (reason != null) description = reason;
                    else return Create(camera, wallEye, "on a cliff face", ignoreFear, out description);
                }
            }
            else
            {
                SpotQuery query = new(Vectors.ToNumerics(view.position), Vectors.ToNumerics(view.forward),
                    minDistance, maxDistance, minBearing, maxBearing, MaxRise, AttemptsPerRound, 0, ProbeHeight, ProbeDepth);
                if (DarkSpots.TryFind(in query, null, out Vector3 spot))
                {
                    // The height above the ground spot is drawn fresh for each found spot, before
                    // the suitability check.
                    float height = EyeRules.Height(UnityEngine.Random.value);
                    Vector3 eye = spot + Vector3.up * height;
                    string reason = Unsuitable(view, eye);
                    if (reason != null) description = reason;
                    else return Create(camera, eye, AboveGround(height), ignoreFear, out description);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Samples random directions across the bearing range and within ±halfHeight of the view pitch;
    /// with a 60° vertical field of view, halfHeight is 27°. A hit nearer than minDistance is
    /// rejected, and an accepted eye sits WallEyeOffset out along the surface normal.
    /// </summary>
    private static bool TryWallEye(Camera camera, float minDistance, float maxDistance, float minBearing, float maxBearing, out Vector3 eye)
    {
        Transform view = camera.transform;
        LayerMask mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        float halfHeight = camera.fieldOfView * 0.5f * FieldOfViewInset;
        for (int attempt = 0; attempt < AttemptsPerRound; attempt++)
        {
            Vector3 direction = Vectors.ToUnity(WallSampler.ViewDirection(Vectors.ToNumerics(view.forward), minBearing, maxBearing, halfHeight, RandomValue));
            Vector3 origin = view.position;
            if (DarkSpots.TryCastWall(origin, origin + direction * maxDistance, mask, out RaycastHit hit) && !(hit.distance < minDistance))
            {
                eye = hit.point + hit.normal * WallEyeOffset;
                return true;
            }
        }

        eye = default;
        return false;
    }

    private static string AboveGround(float height) =>
        string.Format(CultureInfo.InvariantCulture, "{0:F1} m above ground", height);

    /// <summary>
    /// Passed as a delegate so WallSampler can draw as many values as it needs.
    /// </summary>
    private static float RandomValue() => UnityEngine.Random.value;

    /// <summary>
    /// Returns the first failing reason in order: central 12° cone, inset view, line of sight,
    /// light. Null means the eye is usable.
    /// </summary>
    private static string Unsuitable(Transform view, Vector3 eye)
    {
        Vector3 toEye = eye - view.position;
        if (Vector3.Angle(view.forward, toEye) < 12f) return "too close to the centre of the view";
        if (!MainCamera.PointWouldBeInFieldOfView(view.position, view.rotation, eye, FieldOfViewInset)) return "outside the view";
        if (!DarkSpots.InLineOfSight(view.position, eye)) return "hidden behind geometry";
        if (DarkSpots.IsLit(eye, BeamConeMargin)) return "lit";
        return null;
    }

    /// <summary>
    /// The mesh is built even when the material is missing, and the shader failure is returned
    /// before any object is created. The pair starts with height 0.001 and alpha 0, so nothing
    /// shows until Watch applies the life values.
    /// </summary>
    private static bool Create(Camera camera, Vector3 eye, string placement, bool ignoreFear, out string description)
    {
        Material material = EyeMaterial();
        Mesh mesh = QuadMesh();
        if (material == null)
        {
            description = "no Universal Render Pipeline/Unlit shader";
            return false;
        }

        Transform view = camera.transform;
        float distance = Vector3.Distance(view.position, eye);
        // grow never drops below 1, so eyes closer than ReadableDistance keep the base size.
        float grow = Mathf.Max(1f, distance / ReadableDistance);
        float spacing = EyeRules.Spacing(UnityEngine.Random.value) * grow;
        int layer = RenderLayer(camera);

        GameObject root = Owned.Holder(RootName, false);
        root.layer = layer;
        root.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(eye - view.position, Vector3.up));

        Pair pair = new(root,
            AddEye(root, "Left", -spacing * 0.5f, layer, mesh, material),
            AddEye(root, "Right", spacing * 0.5f, layer, mesh, material),
            new EyeLife(() => UnityEngine.Random.value))
        {
            Width = EyeWidth * grow,
            VanishDistance = EyeRules.VanishDistance(EyeRules.Distances(Plugin.Settings.DreadEyesMinDistance.Value, Plugin.Settings.DreadEyesMaxDistance.Value).Item1),
            IgnoreFear = ignoreFear,
            NextLightCheck = Time.time + LightCheckInterval,
        };
        _pair = pair;
        pair.Left.localScale = new Vector3(pair.Width, 0.001f, 1f);
        pair.Right.localScale = pair.Left.localScale;
        material.SetColor(BaseColorProperty, new Color(EyeColor.r * Glow, EyeColor.g * Glow, EyeColor.b * Glow, 0f));

        // Bearing is measured on the horizontal plane and printed with an explicit sign, such as
        // +35 or -12.
        float bearing = Vector3.SignedAngle(Flat(view.forward), Flat(eye - view.position), Vector3.up);
        description = string.Format(CultureInfo.InvariantCulture,
            "eyes at ({0:F1}, {1:F1}, {2:F1}), {3:F1} m away, bearing {4:+0;-0;0} deg, {5}, spacing {6:F2} m",
            eye.x, eye.y, eye.z, distance, bearing, placement, spacing);
        Plugin.Log.LogInfo("Dread eyes: " + description + (ignoreFear ? " (probe)" : "") + ".");
        return true;
    }

    /// <summary>
    /// Adds one quad child offset along the root's local X, with shadows, probes and motion vectors
    /// off and dynamic occlusion culling disabled.
    /// </summary>
    private static Transform AddEye(GameObject root, string name, float x, int layer, Mesh mesh, Material material)
    {
        GameObject eye = new(name) { layer = layer };
        eye.transform.SetParent(root.transform, false);
        eye.transform.localPosition = new Vector3(x, 0f, 0f);
        eye.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = eye.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        renderer.allowOcclusionWhenDynamic = false;
        return eye.transform;
    }

    /// <summary>
    /// Falls back to layer 0 when no preferred layer exists or the camera renders none of them.
    /// </summary>
    private static int RenderLayer(Camera camera)
    {
        foreach (string name in LayerPreference)
        {
            int layer = LayerMask.NameToLayer(name);
            // The shift binds tighter than &, so this tests the camera's culling bit for the
            // layer.
            if (layer >= 0 && (camera.cullingMask & 1 << layer) != 0) return layer;
        }

        return 0;
    }

    private static void DestroyPair()
    {
        // The root owns both eye children, so destroying it through Owned removes the whole pair.
        if (_pair != null) Owned.Destroy(_pair.Root);
        _pair = null;
    }

    /// <summary>
    /// Removes leftover objects named RootName through ModObjects.DestroyStale.
    /// </summary>
    internal static void SweepPredecessor() => ModObjects.DestroyStale(RootName, null);

    /// <summary>
    /// Builds the one shared eye material on first use, textures it with the glow, applies the
    /// current blend, and registers it with Owned.
    /// </summary>
    private static Material EyeMaterial()
    {
        if (_material != null) return _material;
        if (_unlitUnavailable) return null;

        Shader shader = Shader.Find(UnlitShaderName);
        if (shader == null || !shader.isSupported)
        {
            _unlitUnavailable = true;
            Plugin.Log.LogWarning("Dread eyes: no Universal Render Pipeline/Unlit shader in this game build, no eyes will show.");
            return null;
        }

        _material = Owned.Track(new Material(shader) { name = RootName });
        _material.SetTexture(BaseMapProperty, GlowTexture());
        ApplyBlend(_material, _blend);
        return _material;
    }

    /// <summary>
    /// Returns an additive, full-alpha copy of the eye material. The copy is not registered with
    /// Owned here, so the caller must destroy it.
    /// </summary>
    internal static Material NewGlowMaterial(string name)
    {
        Material eyeMaterial = EyeMaterial();
        if (eyeMaterial == null) return null;

        Material material = new(eyeMaterial) { name = name };
        ApplyBlend(material, EyeBlend.Additive);
        material.SetColor(BaseColorProperty, new Color(EyeColor.r * Glow, EyeColor.g * Glow, EyeColor.b * Glow, 1f));
        return material;
    }

    /// <summary>
    /// The cached mesh stays owned by Owned, and Restore destroys it out from under callers that
    /// keep a reference.
    /// </summary>
    internal static Mesh SharedQuad => QuadMesh();

    /// <summary>
    /// Sets the URP Unlit surface properties by hand. Additive uses SrcAlpha/One and Alpha uses
    /// SrcAlpha/OneMinusSrcAlpha, both in queue 3000 without depth writes; Opaque uses One/Zero
    /// with depth writes in queue 2000. _Cull 0 draws both faces.
    /// </summary>
    private static void ApplyBlend(Material material, EyeBlend blend)
    {
        bool transparent = blend != EyeBlend.Opaque;
        material.SetFloat("_Surface", transparent ? 1f : 0f);
        material.SetFloat("_Blend", blend == EyeBlend.Additive ? 2f : 0f);
        material.SetFloat("_AlphaClip", 0f);
        material.SetFloat("_Cull", 0f);
        material.SetFloat("_ZWrite", transparent ? 0f : 1f);
        material.SetFloat("_SrcBlend", (float)(transparent ? BlendMode.SrcAlpha : BlendMode.One));
        BlendMode destination = blend switch
        {
            EyeBlend.Additive => BlendMode.One,
            EyeBlend.Alpha => BlendMode.OneMinusSrcAlpha,
            _ => BlendMode.Zero,
        };
        material.SetFloat("_DstBlend", (float)destination);
        material.SetFloat("_SrcBlendAlpha", 1f);
        material.SetFloat("_DstBlendAlpha", transparent ? 1f : 0f);
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.DisableKeyword("_ALPHAMODULATE_ON");
        if (transparent)
        {
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.SetOverrideTag("RenderType", "Transparent");
            material.renderQueue = 3000;
            return;
        }

        material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.SetOverrideTag("RenderType", "Opaque");
        material.renderQueue = 2000;
    }

    /// <summary>
    /// Builds a grey radial falloff with equal RGB and alpha: full value inside CoreRadius, then a
    /// smoothstep down to 0 at the edge circle, and 0 in the corners.
    /// </summary>
    private static Texture2D GlowTexture()
    {
        if (_texture != null) return _texture;

        _texture = Owned.Track(new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, true, true)
        {
            name = "Lightless.DreadEyes.Glow",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        });

        Color32[] pixels = new Color32[TextureSize * TextureSize];
        float half = TextureSize * 0.5f;
        for (int row = 0; row < TextureSize; row++)
        {
            for (int column = 0; column < TextureSize; column++)
            {
                // Samples pixel centres mapped to -1..1; at radius 0.625, t is 0.5, smoothstep is
                // 0.5 and the value is 128.
                float x = (column + 0.5f - half) / half;
                float y = (row + 0.5f - half) / half;
                float radius = Mathf.Sqrt(x * x + y * y);
                float t = Mathf.Clamp01((radius - CoreRadius) / (1f - CoreRadius));
                byte value = (byte)Mathf.RoundToInt(255f * (1f - t * t * (3f - 2f * t)));
                pixels[row * TextureSize + column] = new Color32(value, value, value, value);
            }
        }

        _texture.SetPixels32(pixels);
        // Builds the mipmaps and then makes the texture non-readable, so its pixels cannot be
        // changed afterwards.
        _texture.Apply(true, true);
        return _texture;
    }

    /// <summary>
    /// A unit quad centred on the origin in the XY plane, with normals toward -Z and winding that
    /// faces -Z.
    /// </summary>
    private static Mesh QuadMesh()
    {
        if (_mesh != null) return _mesh;

        _mesh = Owned.Track(new Mesh { name = "Lightless.DreadEyes.Quad" });
        _mesh.SetVertices(new List<Vector3>
        {
            new(-0.5f, -0.5f, 0f), new(0.5f, -0.5f, 0f), new(-0.5f, 0.5f, 0f), new(0.5f, 0.5f, 0f),
        });
        _mesh.SetUVs(0, new List<Vector2> { new(0f, 0f), new(1f, 0f), new(0f, 1f), new(1f, 1f) });
        _mesh.SetNormals(new List<Vector3> { Vector3.back, Vector3.back, Vector3.back, Vector3.back });
        _mesh.SetTriangles(new[] { 0, 2, 1, 2, 3, 1 }, 0);
        _mesh.RecalculateBounds();
        return _mesh;
    }

    /// <summary>
    /// Drops the vertical part; when looking straight up or down it falls back to world forward.
    /// </summary>
    private static Vector3 Flat(Vector3 direction)
    {
        Vector3 flat = new(direction.x, 0f, direction.z);
        return flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward;
    }

    private static string Seconds(float seconds) => seconds.ToString("F1", CultureInfo.InvariantCulture);

    /// <summary>
    /// Mutable per-pair state read and written by Watch; Life drives the phase, openness and
    /// brightness.
    /// </summary>
    private sealed class Pair
    {
        public readonly GameObject Root;
        public readonly Transform Left;
        public readonly Transform Right;
        public readonly EyeLife Life;
        public float Width;
        public float VanishDistance;
        public bool IgnoreFear;
        public bool Dismissed;
        public bool Lit;
        public float Stare;
        public float NextLightCheck;

        public Pair(GameObject root, Transform left, Transform right, EyeLife life)
        {
            Root = root;
            Left = left;
            Right = right;
            Life = life;
        }
    }

    private enum EyeBlend
    {
        Additive = 0,
        Alpha = 1,
        Opaque = 2,
    }
}

/// <summary>Console entry points for trying the eyes out by hand.</summary>
public static class DreadEyesProbe
{
    public static string Spawn() => DreadEyes.ProbeSpawn();

    public static string SpawnOnWall() => DreadEyes.ProbeSpawnOnWall();

    public static string SpawnAt(float distance, float bearingDegrees) => DreadEyes.ProbeSpawnAt(distance, bearingDegrees);

    public static string Dismiss() => DreadEyes.ProbeDismiss();

    public static string Blend(string mode) => DreadEyes.ProbeBlend(mode);

    public static string Status() => DreadEyes.ProbeStatus();
}

/// <summary>How strongly each dread feature runs right now: zero when the feature or the fear is off.</summary>
internal static class DreadGate
{
    /// <summary>Strength for the ambient sounds: the fear's dread, zero when the feature is off or muted.</summary>
    public static float SoundStrength =>
        Plugin.Settings.DreadSoundsEnabled.Value
        && Plugin.Settings.DreadSoundVolume.Value > 0f
        && FearDriver.Active
        ? FearDriver.Meter.Dread
        : 0f;

    /// <summary>Strength for the steps: the fear tremor.</summary>
    public static float StalkerStepsStrength =>
        Plugin.Settings.DreadStalkerStepsEnabled.Value && FearDriver.Active ? FearDriver.Meter.Tremor : 0f;

    /// <summary>Strength for the eyes: the fear tremor as well.</summary>
    public static float EyesStrength =>
        Plugin.Settings.DreadEyesEnabled.Value && FearDriver.Active ? FearDriver.Meter.Tremor : 0f;
}

/// <summary>When the next sound comes, which kind it is, which side it comes from and how loud it is.</summary>
internal static class DreadSchedule
{
    /// <summary>
    /// NextGap varies each gap by up to ±40% around the mean.
    /// </summary>
    public const float Jitter = 0.4f;
    /// <summary>
    /// At full pace the mean gap shrinks to a third of the configured interval.
    /// </summary>
    public const float FastestShare = 1f / 3f;
    /// <summary>
    /// Used as the loudness floor at entry level and as the span of FirstGap.
    /// </summary>
    public const float EntryLoudness = 0.6f;
    public const int MaxSameSide = 2;

    /// <summary>
    /// The order matters: ChooseKind walks this array to spend its cumulative pick.
    /// </summary>
    public static readonly DreadSoundKind[] Kinds =
    {
        DreadSoundKind.Footsteps,
        DreadSoundKind.Pebbles,
        DreadSoundKind.Breath,
        DreadSoundKind.Moan,
        DreadSoundKind.StalkerSteps,
    };

    /// <summary>
    /// With an interval of 30, strength 0.35 or less gives 30 s, strength 0.675 gives pace 0.5 and
    /// 20 s, and strength 1 gives 10 s.
    /// </summary>
    public static float MeanGap(float interval, float strength)
    {
        float share = 1f - (1f - FastestShare) * Pace(strength);
        return interval * share;
    }

    /// <summary>
    /// u 0 gives 0.6 × mean and u 1 gives 1.4 × mean.
    /// </summary>
    public static float NextGap(float mean, double u) => mean * (1f + Jitter * (2f * (float)Clamp01(u) - 1f));

    /// <summary>
    /// Ranges from 0.4 to 1.0 of the mean; u 0.5 gives 0.7 × mean.
    /// </summary>
    public static float FirstGap(float mean, double u) => mean * (Jitter + EntryLoudness * (float)Clamp01(u));

    /// <summary>
    /// Breath rises from 1.5 to 3 with pace. StalkerSteps has weight 0 unless afraid is positive,
    /// and reaches 1.25 at afraid 1.
    /// </summary>
    public static float Weight(DreadSoundKind kind, float strength, float afraid = 0f)
    {
        switch (kind)
        {
            case DreadSoundKind.Footsteps:
                return 3f;
            case DreadSoundKind.Pebbles:
                return 3f;
            case DreadSoundKind.Breath:
                return 1.5f + 1.5f * Pace(strength);
            case DreadSoundKind.Moan:
                return 1f;
            case DreadSoundKind.StalkerSteps:
                return afraid > 0f ? 0.75f + 0.5f * Pace(afraid) : 0f;
            default:
                return 0f;
        }
    }

    /// <summary>
    /// Passes afraid 0, so this overload never picks StalkerSteps.
    /// </summary>
    public static DreadSoundKind ChooseKind(DreadSoundKind? previous, float strength, double u) =>
        ChooseKind(previous, strength, 0f, u);

    /// <summary>
    /// Weighted draw that skips the previous kind. After Footsteps at strength 0, the total is 3 +
    /// 1.5 + 1 = 5.5; u 0.6 gives pick 3.3, Pebbles leaves 0.3 and Breath takes it below zero. With
    /// nothing eligible the result is the enum's default.
    /// </summary>
    public static DreadSoundKind ChooseKind(DreadSoundKind? previous, float strength, float afraid, double u)
    {
        float total = 0f;
        foreach (DreadSoundKind kind in Kinds)
        {
            if (kind != previous) total += Weight(kind, strength, afraid);
        }

        float pick = (float)Clamp01(u) * total;
        DreadSoundKind? chosen = null;
        foreach (DreadSoundKind kind in Kinds)
        {
            if (kind == previous || Weight(kind, strength, afraid) <= 0f) continue;
            chosen = kind;
            pick -= Weight(kind, strength, afraid);
            if (pick < 0f) break;
        }

        return chosen.GetValueOrDefault();
    }

    public static int ChooseSide(int last, int run, double u)
    {
        // A last of 0 means no side yet; after MaxSameSide plays on one side, the side is forced
        // to flip.
        if (last != 0 && run >= MaxSameSide) return -last;
        return Clamp01(u) < 0.5 ? -1 : 1;
    }

    /// <summary>
    /// Counts consecutive plays on the same side and restarts at 1 on a change.
    /// </summary>
    public static int SideRun(int last, int run, int side) => side != last ? 1 : run + 1;

    /// <summary>
    /// Ramps in up to level 0.35 and then grows from 0.6 to 1: level 0.175 gives 0.3, 0.35 gives
    /// 0.6 and 1 gives 1.
    /// </summary>
    public static float Loudness(float level)
    {
        if (level <= 0f) return 0f;
        float entry = (float)Clamp01(level / 0.35f);
        return entry * (EntryLoudness + (1f - EntryLoudness) * Pace(level));
    }

    /// <summary>
    /// Maps strengths 0.35..1 onto 0..1, so anything at or below 0.35 has no pace.
    /// </summary>
    private static float Pace(float strength) => (float)Clamp01((strength - 0.35f) / 0.65f);

    private static double Clamp01(double value)
    {
        if (value < 0d) return 0d;
        if (value > 1d) return 1d;
        return value;
    }
}
