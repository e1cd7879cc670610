/*
 * Builds a skinned replacement body once and keeps it on whichever character StalkerBrain.Body
 * names, posing it each frame from that character's ragdoll. Tick decides whether to attach or
 * detach, and every second it hides any new vanilla renderers. Attach creates a holder that
 * carries a StalkerFormDriver, whose LateUpdate calls LateTick; LateTick solves the pose, writes
 * it to the bone transforms, then has StalkerEyes place the stare on the skull. TryFace reuses
 * this frame's cached solve. An exception in attach, pose or eyes goes through Fail, which latches
 * a failure and detaches until the setting is turned off or Restore runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.Lifecycle;
using Lightless.Items;
using Lightless.Models;
using Lightless.Stalker.Form;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lightless.Stalker;

/// <summary>
/// The Scoutmaster wearing its form.
///
/// A skinned mesh and its skin are built once (<see cref="FormMesh"/>,
/// <see cref="FormTexture"/>) and drawn by one skinned renderer under a
/// holder. Each frame the pose is solved by <see cref="FormPoseRules.Solve"/>
/// from the positions of the Scoutmaster's ragdoll parts, its look, whether it
/// climbs, reaches or hangs limp, and a twitch, and written to the bones. The
/// Scoutmaster's own renderers are switched off beneath it, except for held
/// items, and given back on detach.
/// </summary>
internal static class StalkerForm
{
    private const string HolderName = "Lightless.StalkerForm";
    private const string AssetPrefix = "Lightless.StalkerForm";
    // 'W/Peak_Standard' is the game's item shader; URP Lit is the fallback
    // when it is not loaded.
    private const string ItemShaderName = "W/Peak_Standard";
    private const string LitShaderName = "Universal Render Pipeline/Lit";
    // How often the vanilla renderers are searched again.
    private const float RescanSeconds = 1f;

    /// <summary>
    /// Built once by EnsureAssets and kept across attaches and detaches; only Restore drops them,
    /// after Owned has destroyed the objects.
    /// </summary>
    private static Mesh? _mesh;
    private static Texture2D? _texture;
    private static Material[]? _materials;
    /// <summary>
    /// Only read by the attach log line and Status.
    /// </summary>
    private static int _triangles;
    // The Scoutmaster the form currently sits on, its holder and renderer.
    private static Character? _body;
    private static GameObject? _holder;
    private static SkinnedMeshRenderer? _renderer;
    /// <summary>
    /// Indexed by FormBone value: entry i takes pose i from the solve and is bone index i in the
    /// mesh's weights and bindposes.
    /// </summary>
    private static Transform[]? _bones;
    /// <summary>
    /// Tracks every created object (holder, mesh, texture, materials) so Detach and Restore can
    /// destroy them.
    /// </summary>
    private static readonly ModObjects Owned = new();
    /// <summary>
    /// Each vanilla renderer switched off, mapped to its forceRenderingOff value from before
    /// hiding, so Detach restores that exact value rather than false.
    /// </summary>
    private static readonly Dictionary<Renderer, bool> Hidden = [];
    /// <summary>
    /// Shared empty array, so Renderers is never null while detached.
    /// </summary>
    private static readonly Renderer[] NoRenderers = [];
    private static Renderer[] _renderers = NoRenderers;
    // The ragdoll parts read into Joints, in order.
    private static readonly BodypartType[] Parts =
    [
        BodypartType.Hip, BodypartType.Torso, BodypartType.Head,
        BodypartType.Arm_L, BodypartType.Elbow_L, BodypartType.Hand_L,
        BodypartType.Arm_R, BodypartType.Elbow_R, BodypartType.Hand_R,
        BodypartType.Leg_L, BodypartType.Knee_L, BodypartType.Foot_L,
        BodypartType.Leg_R, BodypartType.Knee_R, BodypartType.Foot_R,
    ];
    /// <summary>
    /// IDs are resolved once. The item-shader ones are each set only when the material has that
    /// property; the URP ones are used in the fallback branch.
    /// </summary>
    private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
    private static readonly int BaseMapProperty = Shader.PropertyToID("_BaseMap");
    private static readonly int BaseTextureProperty = Shader.PropertyToID("_BaseTexture");
    private static readonly int BaseTexAmountProperty = Shader.PropertyToID("_BaseTexAmount");
    private static readonly int UseUv2Property = Shader.PropertyToID("_UseUV2");
    private static readonly int BaseMetallicProperty = Shader.PropertyToID("_BaseMetallic");
    private static readonly int BaseSmoothProperty = Shader.PropertyToID("_BaseSmooth");
    private static readonly int AddSpecularProperty = Shader.PropertyToID("_AddSpecular");
    private static readonly int SpecularPowerProperty = Shader.PropertyToID("_SpecularPower");
    private static readonly int VertexColorAmountProperty = Shader.PropertyToID("_VertexColorAmount");
    private static readonly int SmoothnessProperty = Shader.PropertyToID("_Smoothness");
    private static readonly int MetallicProperty = Shader.PropertyToID("_Metallic");
    /// <summary>
    /// Empty until BuildMaterials runs; Status reads empty as "not built".
    /// </summary>
    private static string _shaderUsed = "";
    /// <summary>
    /// Reused buffer for every solve; Parts order fills its first Parts.Length entries, so entry 0
    /// is the hip.
    /// </summary>
    private static readonly Vec3[] Joints = new Vec3[FormPoseRules.MeasuredJointCount];
    /// <summary>
    /// An unscaledTime stamp, so rescans keep going while the game's time scale is zero.
    /// </summary>
    private static float _nextRescan;
    /// <summary>
    /// Latched by Fail; Tick skips attaching while it is set and clears it only when the setting is
    /// off.
    /// </summary>
    private static bool _failed;
    /// <summary>
    /// Unlike the flag, this text survives a retry and is cleared only by Restore, so Status still
    /// shows the last failure.
    /// </summary>
    private static string _failure = "";
    // Whether the built form is drawn this frame; false while the
    // Scoutmaster is parked.
    private static bool _shown;
    // The solved pose, cached per frame.
    private static BonePose[]? _poses;
    /// <summary>
    /// -1 means no cached pose; Attach and Detach reset it so a new body never reuses an old solve.
    /// </summary>
    private static int _posedFrame = -1;
    // The twitch, sampled once per frame, and the hip speed that sets its mood.
    private static Twitch _twitch;
    /// <summary>
    /// Keys the twitch cache to a frame, like _posedFrame for the pose.
    /// </summary>
    private static int _twitchFrame = -1;
    private static Vector3 _lastHip;
    /// <summary>
    /// Negative means there is no previous hip sample to measure speed against.
    /// </summary>
    private static float _lastHipTime = -1f;
    private static float _speed;

    /// <summary>
    /// Bumped every time the form attaches to, or leaves, the Scoutmaster.
    /// </summary>
    public static int Version { get; private set; }

    // The form's renderers; empty while it is not attached.
    public static IReadOnlyList<Renderer> Renderers => _renderers;

    /// <summary>
    /// Called once per frame from <see cref="StalkerFormDriver"/> after the
    /// game's own LateUpdates: solves the pose afresh, writes it to the bones
    /// and places the eyes on it.
    /// </summary>
    public static void LateTick()
    {
        // Nothing is posed while detached or parked; the renderer is disabled then, so the bones
        // just keep their last pose.
        if (_body == null || _bones == null || !_shown) return;
        try
        {
            // fresh forces a new solve even if TryFace already solved this frame, since by now the
            // game's LateUpdates have moved the ragdoll to its final spot.
            var poses = Solve(_body, fresh: true);
            for (var i = 0; i < poses.Length; i++)
            {
                var pose = poses[i];
                var frame = pose.Frame;
                // Each bone's frame gives position from Origin, forward from Z and up from Y.
                _bones[i].SetPositionAndRotation(ToUnity(frame.Origin),
                    Quaternion.LookRotation(ToUnity(frame.Z), ToUnity(frame.Y)));
                // Width scales X and Z and length scales Y, so each bone stretches its skinned
                // part along its own Y axis.
                _bones[i].localScale = new Vector3(pose.Width, pose.Length, pose.Width);
            }
            // Runs after the bones are written, so the eyes land on this frame's skull.
            StalkerEyes.SyncForm(_body);
        }
        catch (Exception exception) { Fail("pose", exception); }
    }

    /// <summary>
    /// Puts the form on the Scoutmaster's current body while the setting is
    /// on, and gives the vanilla look back when it is off, failed, or the
    /// body changes.
    /// </summary>
    public static void Tick()
    {
        var body = StalkerBrain.Body;
        var enabled = Plugin.Settings.StalkerForm.Value;

        // Turning the setting off clears a failure, so turning it on tries again.
        if (!enabled)
            _failed = false;

        // The form is wanted only with the setting on, a body to sit on and no latched failure.
        var eligible = enabled && body != null && !_failed;

        // Detaches when the form is no longer wanted or StalkerBrain now names a different body;
        // in the second case the new body is attached below in the same call.
        if (_body != null && (!eligible || _body != body))
            Detach();
        if (!eligible)
            return;

        try
        {
            // After a detach either field is null, so this also covers the first attach.
            if (_holder == null || _body == null)
                Attach(body!);
            // Parking only hides the form's renderer; it stays attached and the vanilla renderers
            // stay hidden.
            _shown = !StalkerBrain.IsParked(body!);
            _renderer!.enabled = _shown;

            // The vanilla renderers are searched again once a second, and on attach.
            if (UnityEngine.Time.unscaledTime >= _nextRescan)
            {
                // Renderers that appear under the body after attaching get hidden within a second;
                // ones already hidden are skipped.
                _nextRescan = UnityEngine.Time.unscaledTime + RescanSeconds;
                HideVanilla(body!);
            }
        }
        catch (Exception exception)
        {
            Fail("attach", exception);
        }
    }

    /// <summary>
    /// Where the form's face sits now, for the eyes to face and to space
    /// their glints on.
    /// </summary>
    /// <param name="socketSpacing">
    /// The distance between the skull's two eye sockets.
    /// </param>
    public static bool TryFace(
        Character body,
        out Vector3 face,
        out Vector3 look,
        out Vector3 right,
        out float socketSpacing)
    {
        // Out values are zeroed before any early return, so callers see zeros when this returns
        // false.
        face = look = right = Vector3.zero;
        socketSpacing = 0f;
        // Only the body the form sits on, and only while shown; on false StalkerEyes places the
        // eyes out of the head instead.
        if (!_shown || _body == null || body != _body)
            return false;
        try
        {
            // fresh: false reuses the pose if one was solved earlier this frame.
            var form = Solve(body, fresh: false);
            // The pose at index 4 supplies the look (its Z axis) and right (its X axis)
            // directions.
            var frame = form[4].Frame;
            var leftSocket = ToUnity(FormPoseRules.OnSkull(form, FormMesh.EyeSocketLeft));
            var rightSocket = ToUnity(FormPoseRules.OnSkull(form, FormMesh.EyeSocketRight));
            // The face is the midpoint of the sockets: sockets at x = -0.03 and 0.03 give a face
            // at 0 and a spacing of 0.06.
            face = (leftSocket + rightSocket) * 0.5f;
            socketSpacing = Vector3.Distance(leftSocket, rightSocket);
            look = ToUnity(frame.Z);
            right = ToUnity(frame.X);
            return true;
        }
        catch (Exception exception)
        {
            Fail("eyes", exception);
            return false;
        }
    }

    public static void Restore()
    {
        // Detaching first gives the vanilla renderers back before the tracked assets are
        // destroyed.
        Detach();
        Owned.DestroyAll();
        _mesh = null;
        _texture = null;
        _materials = null;
        _shaderUsed = "";
        _triangles = 0;
        _failed = false;
        _failure = "";
        _nextRescan = 0f;
        _posedFrame = -1;
        _twitchFrame = -1;
        _twitch = Twitch.Zero;
        _lastHip = Vector3.zero;
        _lastHipTime = -1f;
        _speed = 0f;
        Array.Clear(Joints, 0, Joints.Length);
        // Unlike Detach, this resets the counter rather than bumping it.
        Version = 0;
    }

    private static void Attach(Character body)
    {
        // Releases any holder and hidden set left from a previous body; Version is bumped there if
        // something was attached, and again below.
        Detach();
        // Can throw when neither shader is loaded; Tick catches that and calls Fail.
        EnsureAssets();
        _body = body;

        _holder = Owned.Holder(HolderName);
        // The driver lives on the holder, so LateTick is called only while a holder exists.
        _holder.AddComponent<StalkerFormDriver>();
        var holder = _holder.transform;
        var source = body.refs.mainRenderer;
        // Copies the main renderer's layer, or the body's, so layer-based camera culling treats
        // the form like the character.
        var layer = source != null ? source.gameObject.layer : body.gameObject.layer;
        _holder.layer = layer;

        // One empty transform per bone, named after its FormBone value.
        _bones = new Transform[FormPoseRules.BoneCount];
        for (var i = 0; i < _bones.Length; i++)
        {
            var bone = new GameObject(((FormBone)i).ToString());
            bone.layer = layer;
            bone.transform.SetParent(holder, false);
            _bones[i] = bone.transform;
        }

        var mesh = new GameObject("Body") { layer = layer };
        mesh.transform.SetParent(holder, false);
        _renderer = mesh.AddComponent<SkinnedMeshRenderer>();
        _renderer.sharedMesh = _mesh;
        _renderer.sharedMaterials = _materials;
        _renderer.bones = _bones;
        _renderer.rootBone = _bones[0];
        _renderer.updateWhenOffscreen = true;
        // A fixed 10 m box in root-bone space, together with updating while offscreen, so the form
        // is not culled as its bones move away from the holder.
        _renderer.localBounds = new Bounds(Vector3.zero, Vector3.one * 10f);
        // Two influences per vertex, matching the two weights BuildMesh writes.
        _renderer.quality = SkinQuality.Bone2;
        _renderer.shadowCastingMode = ShadowCastingMode.On;
        // Receives shadows when there is no main renderer to copy from.
        _renderer.receiveShadows = source == null || source.receiveShadows;
        _renderer.lightProbeUsage = source != null ? source.lightProbeUsage : LightProbeUsage.BlendProbes;
        _renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        if (source != null)
            _renderer.renderingLayerMask = source.renderingLayerMask;

        _renderers = new Renderer[] { _renderer };
        // Starts hidden; the calling Tick sets _shown right after Attach returns.
        _shown = false;
        _renderer.enabled = false;
        _posedFrame = -1;
        // Forces the next twitch sample to skip the speed measurement instead of measuring across
        // from an earlier body's hip.
        _lastHipTime = -1f;
        Version++;

        // Hides now and schedules the next rescan a second later, so Tick does not rescan in the
        // same frame.
        HideVanilla(body);
        _nextRescan = UnityEngine.Time.unscaledTime + RescanSeconds;
        Plugin.Log.LogInfo(
            $"Stalker form: on the Scoutmaster ({_triangles} triangles, " +
            $"{FormPoseRules.BoneCount} bones, {FormTexture.Size}px skin, " +
            $"{_shaderUsed}).");
    }

    private static void Detach()
    {
        // Puts back each renderer's original flag; the null check skips renderers destroyed since
        // they were hidden.
        foreach (var entry in Hidden)
        {
            if (entry.Key != null)
                entry.Key.forceRenderingOff = entry.Value;
        }
        Hidden.Clear();

        if (_holder != null)
            Owned.Destroy(_holder);

        // Version and the log line change only when a body was attached, so repeated Detach calls
        // bump nothing.
        var wasAttached = _body != null;
        _holder = null;
        _renderer = null;
        _bones = null;
        _renderers = NoRenderers;
        _body = null;
        _shown = false;
        _poses = null;
        _posedFrame = -1;
        if (wasAttached)
        {
            Version++;
            Plugin.Log.LogInfo("Stalker form: the Scoutmaster has its own look back.");
        }
    }

    private static void Fail(string where, Exception exception)
    {
        // Once set, Tick stops reattaching, so a throwing pose does not fail again every frame.
        _failed = true;
        _failure = where + ": " + exception.GetType().Name + ": " + exception.Message;
        Plugin.Log.LogWarning(
            $"Stalker form failed ({where}); the stalker keeps the Scoutmaster's look " +
            "until Form is turned off and on or the plugin reloads.\n" + exception);
        // A second exception while detaching is logged, not rethrown, so the caller's catch does
        // not leak it.
        try { Detach(); }
        catch (Exception again) { Plugin.Log.LogWarning($"Stalker form: giving the vanilla look back failed too.\n{again}"); }
    }

    /// <summary>
    /// Switches off every mesh renderer of the Scoutmaster's own, remembering
    /// each one's flag so the detach brings back its original value. Renderers
    /// under a held item are left alone.
    /// </summary>
    private static void HideVanilla(Character body)
    {
        // Passing true includes inactive children, so parts that are switched on later are hidden
        // too.
        var renderers = body.GetComponentsInChildren<Renderer>(true);
        for (var i = 0; i < renderers.Length; ++i)
        {
            var renderer = renderers[i];
            // Only mesh and skinned mesh renderers are hidden; any other renderer kind under the
            // body is left as it is.
            if (renderer is not (SkinnedMeshRenderer or MeshRenderer)) continue;
            // Skipping known renderers keeps a rescan from recording true, the value it set, as
            // the original.
            if (Hidden.ContainsKey(renderer)) continue;

            // Anything under an Item stays visible, so held items still show in the form's hands.
            if (renderer.GetComponentInParent<Item>() != null)
                continue;

            Hidden.Add(renderer, renderer.forceRenderingOff);
            renderer.forceRenderingOff = true;
        }
    }

    /// <summary>
    /// Solves the form's pose from the Scoutmaster's ragdoll, once per frame
    /// unless <paramref name="fresh"/> asks for a new solve.
    /// </summary>
    private static BonePose[] Solve(Character body, bool fresh)
    {
        var frame = UnityEngine.Time.frameCount;
        // A fresh solve bypasses the cache but still refills it, so later callers this frame reuse
        // it.
        if (!fresh && _poses != null && _posedFrame == frame)
            return _poses;

        var parts = body.refs.ragdoll.partDict;
        for (var i = 0; i < Parts.Length; i++)
        {
            // A missing ragdoll part throws, and the caller sends it to Fail.
            if (!parts.TryGetValue(Parts[i], out var part) || part == null)
                throw new InvalidOperationException($"The Scoutmaster's ragdoll has no {Parts[i]}.");
            Joints[i] = FromUnity(part.transform.position);
        }

        var data = body.data;
        // A squared length under 0.0001 (length under 0.01) falls back to the body's forward.
        var look = data.lookDirection.sqrMagnitude > 0.0001f
            ? data.lookDirection.normalized : body.transform.forward;
        var climbing = data.isClimbing;
        // Limp covers passed out, fully passed out, dead, or any time spent falling.
        var limp = data.passedOut || data.fullyPassedOut || data.dead || data.fallSeconds > 0f;
        // Holding a grabbed player counts as reaching.
        var reaching = data.isReaching || data.grabbedPlayer != null;
        var input = new FormInput(Joints, FromUnity(look), climbing, reaching,
            TwitchNow(body, climbing), limp);
        _poses = FormPoseRules.Solve(in input);
        _posedFrame = frame;
        return _poses;
    }

    /// <summary>
    /// This frame's twitch, its mood taken from burning, climbing and the
    /// hip's smoothed speed, sampled on the room's shared clock when in one.
    /// </summary>
    private static Twitch TwitchNow(Character body, bool climbing)
    {
        // Once per frame, so a second solve in the same frame does not take a speed reading over
        // zero elapsed time.
        var frame = UnityEngine.Time.frameCount;
        if (_twitchFrame == frame)
            return _twitch;
        _twitchFrame = frame;

        var hip = body.GetBodypart(BodypartType.Hip).transform.position;
        var now = UnityEngine.Time.time;
        if (_lastHipTime >= 0f)
            _speed = TwitchRules.SmoothSpeed(_speed, Vector3.Distance(hip, _lastHip), now - _lastHipTime);
        _lastHip = hip;
        _lastHipTime = now;

        var strength = Plugin.Settings.StalkerFormTwitch.Value;
        var mood = TwitchRules.Mood(StalkerBodyEffects.Burning, climbing, _speed);
        // Inside a Photon room the network time is shared, so clients sample the twitch on the
        // same clock; offline the local game time is used.
        var time = PhotonNetwork.InRoom ? PhotonNetwork.Time : UnityEngine.Time.timeAsDouble;
        _twitch = TwitchRules.Sample(time, strength, mood);
        return _twitch;
    }

    private static void EnsureAssets()
    {
        // All three are rebuilt if any one is missing.
        if (_mesh != null && _texture != null && _materials != null)
            return;

        var model = FormMesh.Build();
        _triangles = model.Mesh.TriangleCount;
        _mesh = Owned.Track(BuildMesh(model));
        _texture = Owned.Track(BuildTexture());
        // The materials are tracked one by one inside BuildMaterials.
        _materials = BuildMaterials(_texture);
    }

    private static Texture2D BuildTexture()
    {
        var pixels = FormTexture.Build();
        var texture = new Texture2D(FormTexture.Size, FormTexture.Size, TextureFormat.RGBA32, true)
        {
            name = AssetPrefix + ".Skin",
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Bilinear,
        };
        texture.SetPixelData(pixels, 0, 0);
        // Builds the mipmaps, then drops the CPU-side copy; the texture is not read back after
        // this.
        texture.Apply(true, true);
        return texture;
    }

    private static Mesh BuildMesh(SkinnedModelMesh model)
    {
        var source = model.Mesh;
        // The vertex count comes from positions; normals, UVs, colours and weights are indexed by
        // it too.
        var count = source.Positions.Count;
        var positions = new List<Vector3>(count);
        var normals = new List<Vector3>(count);
        var uvs = new List<Vector2>(count);
        var colours = new List<Color32>(count);
        var weights = new BoneWeight[count];
        for (var i = 0; i < count; i++)
        {
            positions.Add(ToUnity(source.Positions[i]));
            normals.Add(ToUnity(source.Normals[i]));
            var uv = model.Uvs[i];
            uvs.Add(new Vector2(uv.X, uv.Y));
            var colour = model.Colours[i];
            // Alpha is always 255; only RGB comes from the model.
            colours.Add(new Color32(Rgb.ToByte(colour.R), Rgb.ToByte(colour.G), Rgb.ToByte(colour.B), 255));
            var weight = model.Weights[i];
            // At most two bones per vertex.
            weights[i] = new BoneWeight
            {
                boneIndex0 = weight.First,
                weight0 = weight.FirstWeight,
                boneIndex1 = weight.Second,
                weight1 = weight.SecondWeight,
            };
        }

        var bindposes = new Matrix4x4[model.BoneCount];
        for (var i = 0; i < bindposes.Length; i++)
            bindposes[i] = ToMatrix(model.Bindpose(i));

        var mesh = new Mesh { name = AssetPrefix };
        mesh.SetVertices(positions);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        // The same UVs go into both channels, so a shader reading either one finds the skin
        // layout.
        mesh.SetUVs(1, uvs);
        mesh.SetColors(colours);
        mesh.boneWeights = weights;
        mesh.bindposes = bindposes;
        // One submesh per group, in the same order as the materials array from BuildMaterials.
        mesh.subMeshCount = source.GroupCount;
        for (var group = 0; group < source.GroupCount; group++)
        {
            var triangles = source.Triangles(group);
            var indices = new int[triangles.Count];
            for (var i = 0; i < indices.Length; i++)
                indices[i] = triangles[i];
            // Bounds are not recomputed per group; they are recomputed once, after all groups are
            // set.
            mesh.SetTriangles(indices, group, false);
        }
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// One material per mesh group, on the game's item shader when it is
    /// loaded, else on URP Lit, each with its group's finish and the skin.
    /// </summary>
    private static Material[] BuildMaterials(Texture2D skinTexture)
    {
        var shader = Shader.Find(ItemShaderName);
        var itemShader = shader != null;
        // itemShader is taken before the fallback, so it stays false when URP Lit is used.
        shader ??= Shader.Find(LitShaderName);
        // With neither shader loaded, attach fails and the vanilla look stays.
        if (shader == null)
            throw new InvalidOperationException($"Neither {ItemShaderName} nor {LitShaderName} is loaded.");
        _shaderUsed = shader.name;

        var materials = new Material[FormMesh.GroupCount];
        for (var i = 0; i < materials.Length; i++)
        {
            var material = Owned.Track(new Material(shader)
            {
                name = AssetPrefix + "." + FormMesh.GroupNames[i],
            });
            var finish = FormMesh.Finishes[i];
            if (itemShader)
            {
                // Each item-shader property is set only if the loaded shader has it.
                ItemModels.Recolour(material, finish.Tint);
                if (material.HasProperty(BaseTextureProperty))
                    material.SetTexture(BaseTextureProperty, skinTexture);
                if (material.HasProperty(BaseTexAmountProperty))
                    material.SetFloat(BaseTexAmountProperty, 1f);
                if (material.HasProperty(UseUv2Property))
                    material.SetFloat(UseUv2Property, 0f);
                if (material.HasProperty(BaseMetallicProperty))
                    material.SetFloat(BaseMetallicProperty, finish.Metallic);
                if (material.HasProperty(BaseSmoothProperty))
                    material.SetFloat(BaseSmoothProperty, finish.Smoothness);
                if (material.HasProperty(AddSpecularProperty))
                    material.SetFloat(AddSpecularProperty, finish.Specular ? 1f : 0f);
                if (material.HasProperty(SpecularPowerProperty))
                    material.SetFloat(SpecularPowerProperty, finish.SpecularPower);
                if (material.HasProperty(VertexColorAmountProperty))
                    material.SetFloat(VertexColorAmountProperty, 1f);
            }
            else
            {
                if (material.HasProperty(BaseMapProperty))
                    material.SetTexture(BaseMapProperty, skinTexture);
                // Colour and smoothness are set without a check; metallic and the base map are
                // checked first.
                material.SetColor(BaseColorProperty, new Color(finish.Tint.R, finish.Tint.G, finish.Tint.B, 1f));
                material.SetFloat(SmoothnessProperty, finish.Smoothness);
                if (material.HasProperty(MetallicProperty))
                    material.SetFloat(MetallicProperty, finish.Metallic);
            }
            materials[i] = material;
        }
        return materials;
    }

    private static Matrix4x4 ToMatrix(float[] m)
    {
        // The array is row-major: element row * 4 + column, so m[3] is row 0, column 3.
        var matrix = default(Matrix4x4);
        for (var row = 0; row < 4; row++)
        {
            for (var column = 0; column < 4; column++)
                matrix[row, column] = m[row * 4 + column];
        }
        return matrix;
    }

    /// <summary>
    /// Component-wise copies with no axis swap between the model's space and Unity's.
    /// </summary>
    private static Vector3 ToUnity(Vec3 v) => new(v.X, v.Y, v.Z);

    private static Vec3 FromUnity(Vector3 v) => new(v.x, v.y, v.z);

    /// <summary>
    /// A one-line read of the form's state, for diagnostics.
    /// </summary>
    internal static string Status()
    {
        var status = new StringBuilder();
        // "on" means a body is attached; "failed" shows only while detached with the failure
        // latched.
        status.Append(_body != null
            ? (_shown ? "on, shown" : "on, hidden while parked")
            : _failed ? "failed" : "off");
        status.Append($"; setting {(Plugin.Settings.StalkerForm.Value ? "on" : "off")}, " +
            $"twitch {Plugin.Settings.StalkerFormTwitch.Value:0.##}");
        status.Append($"; {_triangles} triangles, shader {(_shaderUsed.Length > 0 ? _shaderUsed : "not built")}");
        status.Append($"; {Hidden.Count} vanilla renderers hidden");
        if (_failure.Length > 0)
            status.Append("; last failure " + _failure);

        var body = StalkerBrain.Body;
        if (body != null)
        {
            try
            {
                // Missing parts read as zero so Status still prints; other exceptions are caught
                // below.
                var joints = ReadJointsOrZero(body);
                var leg = FormPoseRules.LegLength(joints);
                status.Append($"; Scoutmaster leg {leg:0.###} m " +
                    $"(form {FormPoseRules.RestLegLength:0.###} m at x{FormPoseRules.BodyScale})");
                // Index 0 is the hip because Parts starts with Hip, so every part is printed as an
                // offset from it.
                var hip = joints[0];
                status.Append("; parts from hip:");
                for (var i = 0; i < Parts.Length; i++)
                    status.Append($" {Parts[i]} {joints[i] - hip}");
                status.Append($"; speed {_speed:0.##} m/s, twitch {(_twitch.IsZero ? "none" : "jerking")}");
            }
            catch (Exception exception)
            {
                status.Append("; parts unreadable: " + exception.Message);
            }
        }

        var local = Character.localCharacter;
        if (local != null && local.refs.ragdoll != null)
            status.Append($"; local scout leg {FormPoseRules.LegLength(ReadJointsOrZero(local)):0.###} m");
        return status.ToString();
    }

    private static Vec3[] ReadJointsOrZero(Character character)
    {
        var parts = character.refs.ragdoll.partDict;
        // Sized to JointCount; only the first Parts.Length entries are filled and the rest stay
        // zero.
        var joints = new Vec3[FormPoseRules.JointCount];
        for (var i = 0; i < Parts.Length; i++)
        {
            joints[i] = parts.TryGetValue(Parts[i], out var part) && part != null
                ? FromUnity(part.transform.position)
                : Vec3.Zero;
        }
        return joints;
    }
}
