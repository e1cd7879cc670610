/*
 * Builds the figure's skinned mesh in code: Build creates a SkinnedMeshBuilder from the rest
 * frames, then adds surfaces for the trunk, the head and each arm and leg, and returns the built
 * model. Every part is a grid of rings swept around a bone's local Y axis: sculpted columns from a
 * per-point sample function, tubes from ring tables, ellipsoids at the joints, and a carved sphere
 * for the head. Each ring repeats its first column at the end, so ComputeSmoothNormals has to weld
 * that seam. Every triangle carries a group index chosen from how bruised or creviced its vertices
 * are. Rigid, Along and Near supply the bone weights that blend neighbouring parts at the joints.
 */
using System;
using System.Collections.Generic;
using Lightless.Models;

namespace Lightless.Stalker.Form;

internal static class FormMesh
{
    /// <summary>
    /// Group indices. Their order matters, because DominantGroup keeps the largest index, so
    /// Crevice outranks Bruised and Bruised outranks Flesh.
    /// </summary>
    public const int Flesh = 0;

    public const int Bruised = 1;

    public const int Crevice = 2;

    /// <summary>
    /// Passed to the builder in Build. GroupNames and Finishes hold one entry for each index from 0
    /// to 2.
    /// </summary>
    public const int GroupCount = 3;

    /// <summary>
    /// Mirrored in X. Head carves its sockets around the same EyeOffsetX and EyeOffsetY centres in
    /// skull space, so these points sit in the carved hollows.
    /// </summary>
    public static Vec3 EyeSocketLeft => new(-EyeOffsetX, EyeOffsetY, EyeSocketZ);

    public static Vec3 EyeSocketRight => new(EyeOffsetX, EyeOffsetY, EyeSocketZ);

    private const float EyeOffsetX = 0.058f;

    private const float EyeOffsetY = 0.258f;

    private const float EyeSocketZ = 0.116f;

    /// <summary>
    /// Turns a height in metres into texture v. Limb segments add the lengths of the segments above
    /// them through vOffset, so v keeps running down a limb instead of restarting at each bone.
    /// </summary>
    private const float TilePerMetre = 1.45f;

    /// <summary>
    /// Used in several roles: the joint blend distance in Along (capped) and Near, extra height on
    /// the spine and neck columns, the furrow width in SpineRidge, and a ring height factor in Arm.
    /// </summary>
    private const float BlendMetres = 0.16f;

    public static readonly string[] GroupNames = { "Flesh", "Bruised", "Crevice" };

    /// <summary>
    /// Indexed by the group constants, in the same order as GroupNames.
    /// </summary>
    public static readonly FormMaterialFinish[] Finishes =
    {
        new(new Rgb(1f, 0.99f, 0.97f), 0.36f, false, 1.5f, 0f),
        new(new Rgb(1f, 0.99f, 0.97f), 0.45f, false, 1.8f, 0f),
        new(new Rgb(1f, 0.99f, 0.97f), 0.88f, true, 2.6f, 0.05f),
    };

    /// <summary>
    /// FaceColour is the base for the head and the top of the neck. Paint pulls a base colour
    /// toward BruisedColour and then toward CreviceColour.
    /// </summary>
    internal static readonly Rgb FaceColour = new(1.0f, 0.99f, 0.96f);

    internal static readonly Rgb FleshColour = new(0.96f, 0.94f, 0.90f);

    internal static readonly Rgb BruisedColour = new(0.45f, 0.37f, 0.56f);

    internal static readonly Rgb CreviceColour = new(0.06f, 0.04f, 0.08f);

    /// <summary>
    /// Parts are added in a fixed order to one builder. Each part pulls the rest lengths and frames
    /// it needs from FormPoseRules.
    /// </summary>
    public static SkinnedModelMesh Build()
    {
        var rest = FormPoseRules.RestFrames();
        // Indexed by (int)FormBone, like every lengths lookup below.
        var lengths = FormPoseRules.RestLengths();
        var model = new SkinnedMeshBuilder(GroupCount, rest);

        Trunk(model, lengths);
        Head(model);
        Arm(model, lengths, FormBone.UpperArmL, FormBone.ForearmL, FormBone.HandL, left: true);
        Arm(model, lengths, FormBone.UpperArmR, FormBone.ForearmR, FormBone.HandR, left: false);
        Leg(model, lengths, FormBone.ThighL, FormBone.ShinL, FormBone.FootL, left: true);
        Leg(model, lengths, FormBone.ThighR, FormBone.ShinR, FormBone.FootR, left: false);
        return model.Build();
    }

    /// <summary>
    /// Stacks four columns, pelvis, spine, chest and neck, each in its own bone space, plus the two
    /// shoulder bridges. Each column's texture v adds the lengths of the bones below it. For
    /// example, spine v is (y + pelvis) * TilePerMetre, so the texture carries on from the top of
    /// the pelvis.
    /// </summary>
    private static void Trunk(SkinnedMeshBuilder model, float[] lengths)
    {
        var pelvis = lengths[(int)FormBone.Pelvis];
        var spine = lengths[(int)FormBone.Spine];
        var chest = lengths[(int)FormBone.Chest];
        var neck = lengths[(int)FormBone.Neck];

        // Only the pelvis column closes its bottom. The sampled y runs from -0.11 at t = 0 to
        // -0.11 + pelvis + 0.18 = pelvis + 0.07 at t = 1, so yMin and yMax match the first and
        // last rings.
        AddSculptedColumn(model, FormBone.Pelvis,
            Along(FormBone.Pelvis, pelvis, null, FormBone.Spine),
            segs: 12, rings: 6, yMin: -0.11f, yMax: pelvis + 0.07f,
            closeBottom: true, closeTop: false,
            (t, theta) =>
            {
                // Zero at both ends of the column and largest at t = 0.5, so the hips swell in the
                // middle and meet their neighbours at the base width.
                var taper = MathF.Sin(Math.Clamp(t, 0f, 1f) * MathF.PI);
                var semiX = 0.135f + 0.068f * taper - 0.03f * t;
                var semiZ = 0.095f + 0.042f * taper - 0.018f * t;
                // At theta = 0 a point lies on +Z, and at theta = pi it lies on -Z. SpineRidge
                // reacts to backFactor near -1, so the spine runs down the -Z side. Subtracting
                // the ridge pushes it outward there, and adding the furrow pulls it back in.
                var sideFactor = MathF.Sin(theta);
                var backFactor = MathF.Cos(theta);
                // Peaks where |sin theta| is near 0.92, on the flanks, and around t = 0.55. It is
                // at most 0.020 m, which is why it is scaled by 22 in the bruise term below.
                var iliac = SmoothBump(MathF.Abs(sideFactor), 0.92f, 0.28f) * SmoothBump(t, 0.55f, 0.35f) * 0.020f;
                var ridge = SpineRidge(backFactor, t, 2.2f, out var furrow);
                var x = (semiX + iliac) * sideFactor;
                var z = semiZ * backFactor - ridge * 0.030f + furrow * 0.014f;
                var y = -0.11f + (pelvis + 0.18f) * t;
                // The lowest ring starts at 0.55 bruise from the (1 - t) term alone, which is
                // above the 0.42 Bruised threshold. Near t = 0.3 that term drops to about 0.39.
                var bruise = Math.Clamp((1f - t) * 0.55f + ridge * 0.9f + iliac * 22f, 0f, 1f);
                var crevice = Math.Clamp(furrow * 0.9f, 0f, 1f);
                var colour = Paint(FleshColour, bruise, crevice, 1f - (1f - t) * 0.12f);
                // Crevice is tested first, so a point past both thresholds goes to Crevice.
                var group = crevice > 0.45f ? Crevice : bruise > 0.42f ? Bruised : Flesh;
                return (new Vec3(x, y, z), y * TilePerMetre, colour, group);
            });

        // Along blends this column into the pelvis below and the chest above. Here y runs from
        // -0.07 to -0.07 + spine + 0.16 = spine + 0.09, which matches yMax.
        AddSculptedColumn(model, FormBone.Spine,
            Along(FormBone.Spine, spine, FormBone.Pelvis, FormBone.Chest),
            segs: 12, rings: 6, yMin: -0.07f, yMax: spine + 0.09f,
            closeBottom: false, closeTop: false,
            (t, theta) =>
            {
                // Narrowest at t = 0.5, where both semi-axes shrink to 0.76 of their lerped
                // values.
                var waist = 1f - 0.24f * MathF.Sin(t * MathF.PI);
                var semiX = Lerp(0.138f, 0.168f, t) * waist;
                var semiZ = Lerp(0.096f, 0.118f, t) * waist;
                var sideFactor = MathF.Sin(theta);
                var backFactor = MathF.Cos(theta);
                var ridge = SpineRidge(backFactor, t, 2.5f, out var furrow);
                var x = semiX * sideFactor;
                var z = semiZ * backFactor - ridge * 0.032f + furrow * 0.015f;
                var y = -0.07f + (spine + BlendMetres) * t;
                var bruise = Math.Clamp(ridge * 0.92f, 0f, 1f);
                var crevice = Math.Clamp(furrow * 0.9f, 0f, 1f);
                var colour = Paint(FleshColour, bruise, crevice, 0.94f);
                var group = crevice > 0.45f ? Crevice : bruise > 0.42f ? Bruised : Flesh;
                return (new Vec3(x, y, z), (y + pelvis) * TilePerMetre, colour, group);
            });

        // Uses a denser 20 × 14 grid for the chest's detail and closes at the top. Here y runs
        // from -0.10 to chest + 0.09.
        AddSculptedColumn(model, FormBone.Chest,
            Along(FormBone.Chest, chest, FormBone.Spine, FormBone.Neck),
            segs: 20, rings: 14, yMin: -0.10f, yMax: chest + 0.09f,
            closeBottom: false, closeTop: true,
            (t, theta) =>
            {
                var sideFactor = MathF.Sin(theta);
                var backFactor = MathF.Cos(theta);
                // Rises from 0 at t = 0.84 to 1 at the top. Squared below, it pulls both semi-axes
                // in to 0.082 and 0.074 so the cap closes around the neck.
                var shoulderUp = FormTexture.SmoothStep(0.84f, 1.0f, t);
                var latissimus = SmoothBump(t, 0.8f, 0.18f) * sideFactor * sideFactor;
                // Widens from 0.148 to 0.25 by t = 0.78 and holds there because of the clamp. The
                // 0.62 power makes most of the widening happen low on the chest.
                var semiX = Lerp(0.148f, 0.25f, MathF.Pow(Math.Clamp(t / 0.78f, 0f, 1f), 0.62f)) + latissimus * 0.085f;
                semiX = Lerp(semiX, 0.082f, shoulderUp * shoulderUp);
                var semiZ = Lerp(0.106f, 0.162f, MathF.Pow(Math.Clamp(t / 0.78f, 0f, 1f), 0.65f));
                semiZ = Lerp(semiZ, 0.074f, shoulderUp * shoulderUp);
                // Active on the +Z side (the front, opposite the spine) between about t = 0.06 and
                // t = 0.82. It masks the rib bands so they appear only on the chest front.
                var pectoral = FormTexture.SmoothStep(0.06f, 0.18f, t) * (1f - FormTexture.SmoothStep(0.64f, 0.82f, t))
                               * FormTexture.SmoothStep(-0.55f, 0.05f, backFactor);
                var armhole = SmoothBump(MathF.Abs(sideFactor), 0f, 0.22f) * FormTexture.SmoothStep(0.45f, 0.85f, backFactor);
                // About 5.2 bands over the column height, slanted by backFactor. Positive lobes
                // lift the surface and negative lobes indent it.
                var ribs = MathF.Sin((t * 5.2f + backFactor * 0.36f) * 2f * MathF.PI);
                var ribLift = MathF.Max(0f, ribs) * pectoral * (1f - armhole * 0.85f);
                var ribIndent = MathF.Max(0f, -ribs) * pectoral * (1f - armhole * 0.35f);
                var lowBack = SmoothBump(t, 0.8f, 0.085f) * FormTexture.SmoothStep(0.15f, 0.75f, backFactor)
                              * (1f - SmoothBump(MathF.Abs(sideFactor), 0f, 0.12f));
                var armholeIndent = armhole * FormTexture.SmoothStep(0.12f, 0.32f, t) * (1f - FormTexture.SmoothStep(0.76f, 0.94f, t));
                var ridge = SpineRidge(backFactor, t, 4.5f, out var furrow);
                var winged = SmoothBump(MathF.Abs(sideFactor), 0.54f, 0.24f) * FormTexture.SmoothStep(-0.35f, -0.78f, backFactor)
                             * SmoothBump(t, 0.68f, 0.2f);
                // One signed radial offset, added to both semi-axes so every feature moves the
                // surface along its own outward direction.
                var toward = ribLift * 0.017f - ribIndent * 0.015f + winged * 0.022f - armholeIndent * 0.018f + lowBack * 0.018f;
                var x = (semiX + toward) * sideFactor;
                var z = (semiZ + toward) * backFactor - ridge * 0.036f + furrow * 0.017f;
                var y = -0.10f + (chest + 0.19f) * t;
                // The chest uses thresholds of 0.5 and 0.45, slightly higher than the other
                // columns.
                var crevice = Math.Clamp(ribIndent * 0.95f + furrow * 0.92f + armholeIndent * 0.65f, 0f, 1f);
                var bruise = Math.Clamp(ridge * 0.92f + winged * 0.62f + latissimus * 0.72f + lowBack * 0.45f, 0f, 1f);
                var colour = Paint(FleshColour, bruise, crevice, 1f - shoulderUp * 0.08f);
                var group = crevice > 0.5f ? Crevice : bruise > 0.45f ? Bruised : Flesh;
                return (new Vec3(x, y, z), (y + pelvis + spine) * TilePerMetre, colour, group);
            });

        // Both bridges are built in chest space and reach out to the shoulder joints.
        ShoulderBridge(model, FormBone.UpperArmL, FormJoint.ShoulderL, chest);
        ShoulderBridge(model, FormBone.UpperArmR, FormJoint.ShoulderR, chest);

        // Along blends the neck into the chest below and the skull above. Its base colour shifts
        // from FleshColour to FaceColour over the upper half.
        AddSculptedColumn(model, FormBone.Neck,
            Along(FormBone.Neck, neck, FormBone.Chest, FormBone.Skull),
            segs: 12, rings: 8, yMin: -0.08f, yMax: neck + 0.08f,
            closeBottom: false, closeTop: false,
            (t, theta) =>
            {
                var sideFactor = MathF.Sin(theta);
                var backFactor = MathF.Cos(theta);
                // The radius narrows from 0.074 to 0.056 by t = 0.7, then flares by up to 0.014
                // near the top to meet the head.
                var taper = Lerp(0.074f, 0.056f, FormTexture.SmoothStep(0f, 0.7f, t)) + 0.014f * FormTexture.SmoothStep(0.75f, 1.0f, t);
                // The centre of the nucha bump moves from |sin theta| = 0.35 at the base to 0.7 at
                // the top.
                var nape = Lerp(0.35f, 0.7f, t);
                var nucha = SmoothBump(MathF.Abs(sideFactor), nape, 0.22f) * FormTexture.SmoothStep(0.1f, 0.65f, backFactor)
                            * MathF.Sin(t * MathF.PI);
                var sterno = SmoothBump(MathF.Abs(sideFactor), 0f, 0.25f) * FormTexture.SmoothStep(0.55f, 0.9f, backFactor)
                             * (1f - FormTexture.SmoothStep(0.35f, 0.85f, t));
                var ridge = SpineRidge(backFactor, t, 4.5f, out var furrow);
                var x = (taper + nucha * 0.010f) * sideFactor;
                var z = (taper * 0.94f + nucha * 0.010f - sterno * 0.014f) * backFactor - ridge * 0.020f + furrow * 0.009f;
                var y = -0.08f + (neck + BlendMetres) * t;
                var colour = Rgb.Lerp(FleshColour, FaceColour, FormTexture.SmoothStep(0.5f, 1.0f, t));
                var bruise = Math.Clamp(ridge * 0.88f + (1f - t) * 0.28f, 0f, 1f);
                var crevice = Math.Clamp(furrow * 0.88f + sterno * 0.78f, 0f, 1f);
                var painted = Paint(colour, bruise, crevice, 0.96f);
                var group = crevice > 0.48f ? Crevice : bruise > 0.45f ? Bruised : Flesh;
                return (new Vec3(x, y, z), (y + pelvis + spine + chest) * TilePerMetre, painted, group);
            });
    }

    /// <summary>
    /// Joins the top of the chest to one shoulder joint with a short tube, weighted from the chest
    /// toward the arm along its length.
    /// </summary>
    private static void ShoulderBridge(SkinnedMeshBuilder model, FormBone arm, FormJoint shoulderJoint, float chest)
    {
        var rest = FormPoseRules.RestFrames();
        // The shoulder's rest position, in chest-local coordinates.
        var pivot = rest[(int)FormBone.Chest].ToLocal(FormPoseRules.RestJoints()[(int)shoulderJoint]);
        // The side is taken from the joint's X, so the one method serves both shoulders.
        var sideSign = pivot.X < 0 ? -1f : 1f;
        var start = new Vec3(sideSign * 0.06f, chest - 0.03f, 0.01f);
        var span = pivot - start;
        var length = span.Length;
        // Ring heights run from 0 to length, so the tube spans start to pivot when the frame's Y
        // axis follows span.
        var frame = Frame.Aim(start, span, new Vec3(0f, 1f, 0f));
        AddTube(model, FormBone.Chest,
            at =>
            {
                // The vertex's projection onto span, divided by the squared length. It is 0 at
                // start and 1 at pivot, and a ring at length * 0.55 gives 0.55. The 1e-5 floor
                // avoids dividing by zero when the two points coincide.
                var parameter = Vec3.Dot(at - start, span) / MathF.Max(length * length, 1e-5f);
                return BoneWeights.Blend((int)FormBone.Chest, (int)arm, parameter);
            },
            segs: 8,
            rings: new[]
            {
                new TubeRing(0.068f, 0.072f, 0f, Paint(FleshColour, 0.35f, 0f, 0.94f), Flesh),
                new TubeRing(0.056f, 0.064f, length * 0.25f, Paint(FleshColour, 0.48f, 0f, 0.94f), Flesh),
                new TubeRing(0.050f, 0.058f, length * 0.55f, Paint(FleshColour, 0.65f, 0f, 0.92f), Bruised),
                new TubeRing(0.058f, 0.064f, length * 0.82f, Paint(FleshColour, 0.78f, 0f, 0.90f), Bruised),
                new TubeRing(0.074f, 0.076f, length, Paint(FleshColour, 0.84f, 0f, 0.90f), Bruised),
            },
            toBone: p => frame.ToWorld(p),
            vOffset: 0f, closeStart: false, closeEnd: false);
    }

    /// <summary>
    /// A latitude–longitude sphere in skull space, shaped into a head and carved with eye sockets
    /// and a nose slot. Unlike the columns, it records a crevice and a bruise weight per vertex and
    /// picks each triangle's group from their averages. The whole head is rigid to the skull.
    /// </summary>
    private static void Head(SkinnedMeshBuilder model)
    {
        const int segs = 26;
        const int rings = 22;
        // The last column repeats the first at theta = 2π, so u can reach 1 without wrapping. Each
        // list holds rings - 1 latitude rings plus the two poles.
        var seamCols = segs + 1;
        var positions = new List<Vec3>(seamCols * (rings - 1) + 2);
        var uvs = new List<Vec2>(seamCols * (rings - 1) + 2);
        var colours = new List<Rgb>(seamCols * (rings - 1) + 2);
        var cavityWeight = new List<float>(seamCols * (rings - 1) + 2);
        var bruiseWeight = new List<float>(seamCols * (rings - 1) + 2);
        // Averages the three vertex weights instead of taking the maximum as DominantGroup does.
        // Crevice is checked first. It reads the lists only after they are filled, because
        // triangles are built after all the vertices.
        int PickGroup(int v0, int v1, int v2)
        {
            var cavity = (cavityWeight[v0] + cavityWeight[v1] + cavityWeight[v2]) / 3f;
            if (cavity > 0.42f) return Crevice;
            var bruise = (bruiseWeight[v0] + bruiseWeight[v1] + bruiseWeight[v2]) / 3f;
            return bruise > 0.48f ? Bruised : Flesh;
        }
        // The low pole is vertex 0. Latitude rings start right after it at ringStart.
        var lowPole = positions.Count;
        positions.Add(new Vec3(0f, -0.02f, -0.008f));
        uvs.Add(new Vec2(0.5f, 0f));
        colours.Add(Paint(FaceColour, 0.25f, 0f, 0.86f));
        cavityWeight.Add(0f);
        bruiseWeight.Add(0.25f);
        var ringStart = positions.Count;

        // r runs from 1 to rings - 1 and skips the poles. With rings = 22, r = 1 gives v ≈ 0.045
        // and phi ≈ -1.43, close to the bottom.
        for (var r = 1; r < rings; r++)
        {
            var v = r / (float)rings;
            var phi = (v - 0.5f) * MathF.PI;
            var ringRadius = MathF.Cos(phi);
            var up = MathF.Sin(phi);

            for (var c = 0; c <= segs; c++)
            {
                var u = c / (float)segs;
                var theta = u * 2f * MathF.PI;
                var sx = ringRadius * MathF.Sin(theta);
                var sy = up;
                var sz = ringRadius * MathF.Cos(theta);
                // The width grows to 1.14 at the crown and shrinks to 0.66 at the chin.
                var widthScale = 1f + 0.14f * MathF.Max(0f, sy) - 0.34f * MathF.Max(0f, -sy);
                var semiX = 0.128f * widthScale;
                var semiY = 0.236f;
                var semiZ = 0.146f * (1f + 0.08f * MathF.Max(0f, sy) - 0.18f * MathF.Max(0f, -sy));
                var x = semiX * sx;
                // The centre is at 0.22 and the half-height is 0.236, so rings span about -0.016
                // to 0.456. The high pole sits at 0.456.
                var y = 0.22f + semiY * sy;
                var z = 0.008f + semiZ * sz - 0.042f * MathF.Max(0f, sy) * MathF.Max(0f, sy);
                // Flattens the temples on the front flanks by pulling x inward by up to 0.018.
                var sidePlane = SmoothBump(MathF.Abs(sx), 0.74f, 0.28f) * SmoothBump(sy, -0.18f, 0.34f)
                                * FormTexture.SmoothStep(-0.1f, 0.45f, sz);
                x -= MathF.Sign(x) * sidePlane * 0.018f;
                var forehead = SmoothBump(sy, 0.38f, 0.16f) * FormTexture.SmoothStep(0.35f, 0.85f, sz)
                               * (1f - FormTexture.SmoothStep(0.45f, 0.82f, MathF.Abs(sx)));
                z += forehead * 0.024f;
                var brow = SmoothBump(MathF.Abs(sx), 0.56f, 0.22f) * SmoothBump(sy, 0.04f, 0.16f)
                           * FormTexture.SmoothStep(0.25f, 0.78f, sz);
                z += brow * 0.012f;
                x += MathF.Sign(x) * brow * 0.008f;
                var eyeSocket = 0f;
                var eyeRim = 0f;
                // Eyes are carved only on the front, where sz > 0.16. The orbit distance uses x
                // and y after the side, brow and forehead adjustments. On the ellipse edge (d =
                // 1), socket ≈ exp(-2.1) ≈ 0.12 and rim ≈ exp(-0.72) ≈ 0.49, so the rim reaches
                // wider than the hollow.
                if (sz > 0.16f)
                {
                    var dLeft = OrbitalDistance(x, y, -EyeOffsetX, EyeOffsetY, 0.14f);
                    // The tilt has the opposite sign, so the right orbit mirrors the left.
                    var dRight = OrbitalDistance(x, y, EyeOffsetX, EyeOffsetY, -0.14f);
                    var d = MathF.Min(dLeft, dRight);
                    eyeSocket = MathF.Exp(-d * d * 2.1f);
                    eyeRim = MathF.Exp(-d * d * 0.72f);
                }
                z -= eyeSocket * 0.058f;

                var noseSlot = 0f;
                var noseRim = 0f;
                // An ellipse 0.056 wide and 0.014 tall at y = 0.106, with a small sine ripple of
                // ±0.003 on its centre line. It is carved only where sz > 0.32.
                if (sz > 0.32f)
                {
                    var ax = x / 0.056f;
                    var ridge = 0.003f * MathF.Sin(x * 36f);
                    var ay = (y - 0.106f - ridge) / 0.014f;
                    var d2 = ax * ax + ay * ay;
                    noseSlot = MathF.Exp(-d2 * 1.85f);
                    noseRim = MathF.Exp(-d2 * 0.55f);
                }
                z -= noseSlot * 0.022f;

                var mouthCrevice = FormTexture.SmoothStep(-0.3f, -0.85f, sz) * SmoothBump(sy, -0.35f, 0.4f);

                // The crevice weight takes the deeper of the two hollows. The bruise weight sums
                // the softer halos.
                var crevice = Math.Clamp(MathF.Max(eyeSocket * 1.1f, noseSlot * 1.05f), 0f, 1f);
                var bruise = Math.Clamp(eyeRim * 0.85f + noseRim * 0.55f + sidePlane * 0.36f + mouthCrevice * 0.48f, 0f, 1f);
                var colour = Paint(FaceColour, bruise, crevice, 1f - eyeRim * 0.12f - sidePlane * 0.10f);

                positions.Add(new Vec3(x, y, z));
                // v is scaled by 1.15 here, so it meets the high pole's 1.15.
                uvs.Add(new Vec2(u, v * 1.15f));
                colours.Add(colour);
                cavityWeight.Add(crevice);
                bruiseWeight.Add(bruise);
            }
        }

        var highPole = positions.Count;
        positions.Add(new Vec3(0f, 0.456f, -0.034f));
        uvs.Add(new Vec2(0.5f, 1.15f));
        colours.Add(FaceColour);
        cavityWeight.Add(0f);
        bruiseWeight.Add(0f);

        var tris = new List<(int, int, int, int)>();

        // Fan from the low pole to the first ring, wound in the same order as AddEllipsoid's low
        // cap.
        for (var c = 0; c < segs; c++)
        {
            var a = ringStart + c;
            var b = ringStart + c + 1;
            tris.Add((lowPole, b, a, PickGroup(lowPole, b, a)));
        }

        // Builds rings - 2 strips between the rings - 1 latitude rings, two triangles per cell.
        for (var r = 0; r < rings - 2; r++)
        {
            var ring0 = ringStart + r * seamCols;
            var ring1 = ring0 + seamCols;
            for (var c = 0; c < segs; c++)
            {
                var a = ring0 + c;
                var b = ring0 + c + 1;
                var d = ring1 + c;
                var e = ring1 + c + 1;
                tris.Add((a, b, d, PickGroup(a, b, d)));
                tris.Add((b, e, d, PickGroup(b, e, d)));
            }
        }

        var last = ringStart + (rings - 2) * seamCols;
        for (var c = 0; c < segs; c++)
        {
            var a = last + c;
            var b = last + c + 1;
            tris.Add((a, b, highPole, PickGroup(a, b, highPole)));
        }

        // Welds the seam on the latitude rings only. The two poles are not in any ring.
        var normals = ComputeSmoothNormals(positions, tris, seamCols, ringStart, rings - 1);
        model.AddSurface((int)FormBone.Skull, positions, normals, uvs, colours, tris, Rigid(FormBone.Skull));
    }

    /// <summary>
    /// Measures distance in units of a 0.041 × 0.032 ellipse, after mixing the offset by tilt. The
    /// result is 0 at the centre. With no tilt, a point 0.041 to the side gives exactly 1.
    /// </summary>
    private static float OrbitalDistance(float x, float y, float cx, float cy, float tilt)
    {
        var px = x - cx;
        var py = y - cy;
        var qx = px + py * tilt;
        var qy = py - px * tilt;
        const float rx = 0.041f;
        const float ry = 0.032f;
        return MathF.Sqrt((qx / rx) * (qx / rx) + (qy / ry) * (qy / ry));
    }

    /// <summary>
    /// Adds, in order, a shoulder ellipsoid, the upper-arm tube, an elbow ellipsoid, the forearm
    /// tube, the hand, a thumb and four fingers. Tube rings reach a few centimetres past each
    /// bone's ends so neighbouring parts overlap. vOffset adds upperLen, then foreLen, so v
    /// continues down the arm.
    /// </summary>
    private static void Arm(SkinnedMeshBuilder model, float[] lengths, FormBone upper, FormBone fore, FormBone hand, bool left)
    {
        var upperLen = lengths[(int)upper];
        var foreLen = lengths[(int)fore];

        // The shoulder ellipsoid is centred on the upper arm's origin and is rigid to it.
        AddEllipsoid(model, upper, Rigid(upper), Vec3.Zero, new Vec3(0.086f, 0.090f, 0.080f), Paint(FleshColour, 0.84f, 0f, 0.90f),
            Bruised, segs: 8, rings: 5);
        // No parent is given, so the top of the upper arm stays rigid and only its lower end
        // blends into the forearm.
        AddTube(model, upper, Along(upper, upperLen, null, fore), segs: 10,
            new[]
            {
                new TubeRing(0.076f, 0.072f, -0.04f, Paint(FleshColour, 0.85f, 0f, 0.90f), Bruised),
                new TubeRing(0.068f, 0.066f, upperLen * BlendMetres, Paint(FleshColour, 0.22f, 0f, 0.98f), Flesh),
                new TubeRing(0.056f, 0.060f, upperLen * 0.48f, Paint(FleshColour, 0.05f, 0f, 1.0f), Flesh),
                new TubeRing(0.048f, 0.050f, upperLen * 0.82f, Paint(FleshColour, 0.30f, 0f, 0.95f), Flesh),
                new TubeRing(0.058f, 0.056f, upperLen + 0.04f, Paint(FleshColour, 0.88f, 0f, 0.88f), Bruised),
            },
            toBone: p => p, vOffset: 0f, closeStart: false, closeEnd: false);

        // The elbow ellipsoid is split evenly between the two bones, whatever the vertex position.
        AddEllipsoid(model, fore, _ => BoneWeights.Blend((int)upper, (int)fore, 0.5f),
            new Vec3(0f, 0f, -0.018f), new Vec3(0.058f, 0.062f, 0.060f), Paint(FleshColour, 0.90f, 0f, 0.88f), Bruised, segs: 8, rings: 5);
        AddTube(model, fore, Along(fore, foreLen, upper, hand), segs: 10,
            new[]
            {
                new TubeRing(0.056f, 0.054f, -0.04f, Paint(FleshColour, 0.88f, 0f, 0.88f), Bruised),
                new TubeRing(0.058f, 0.052f, foreLen * 0.18f, Paint(FleshColour, 0.24f, 0f, 0.98f), Flesh),
                new TubeRing(0.044f, 0.039f, foreLen * 0.56f, Paint(FleshColour, 0.06f, 0f, 1.0f), Flesh),
                new TubeRing(0.034f, 0.028f, foreLen * 0.88f, Paint(FleshColour, 0.45f, 0f, 0.94f), Flesh),
                new TubeRing(0.038f, 0.028f, foreLen + 0.03f, Paint(FleshColour, 0.88f, 0f, 0.88f), Bruised),
            },
            toBone: p => p, vOffset: upperLen, closeStart: false, closeEnd: false);

        // Capped at both ends. Near shares vertices within BlendMetres of the hand origin with the
        // forearm.
        AddTube(model, hand, Near(hand, fore), segs: 8,
            new[]
            {
                new TubeRing(0.038f, 0.026f, -0.025f, Paint(FleshColour, 0.85f, 0f, 0.88f), Bruised),
                new TubeRing(0.058f, 0.028f, 0.055f, Paint(FleshColour, 0.22f, 0f, 0.97f), Flesh),
                new TubeRing(0.062f, 0.025f, 0.135f, Paint(FleshColour, 0.38f, 0f, 0.95f), Flesh),
                new TubeRing(0.054f, 0.022f, 0.18f, Paint(FleshColour, 0.78f, 0f, 0.90f), Bruised),
            },
            toBone: p => p, vOffset: upperLen + foreLen, closeStart: true, closeEnd: true);

        // Mirrors the thumb's X and its Z rotation. For the right hand it sits at x = -0.048 and
        // is turned 36°.
        var sideSign = left ? -1f : 1f;
        SplayedFinger(model, hand, new Vec3(sideSign * -0.048f, 0.068f, 0.008f),
            new Vec3(14f, 0f, sideSign * 36f), length: 0.22f, baseRadius: 0.014f, curlDegrees: 18f);

        // Four parallel per-finger tables read with the same index. The loop runs over
        // digitX.Length, so every table needs at least that many entries. For the left hand, x and
        // yaw are negated.
        var digitX = new[] { -0.04f, -0.013f, 0.013f, 0.04f };
        var digitLen = new[] { 0.28f, 0.34f, 0.31f, 0.25f };
        var digitYaw = new[] { 15f, 5f, -5f, -16f };
        var digitCurl = new[] { 20f, 24f, 26f, 22f };
        for (var i = 0; i < digitX.Length; i++)
        {
            var x = left ? -digitX[i] : digitX[i];
            var yaw = left ? -digitYaw[i] : digitYaw[i];
            SplayedFinger(model, hand, new Vec3(x, 0.17f, 0.002f), new Vec3(10f, 0f, yaw),
                length: digitLen[i], baseRadius: 0.0135f, curlDegrees: digitCurl[i]);
        }
    }

    /// <summary>
    /// A six-ring tube along local Y, rigid to the hand and closed at the tip. Before placement,
    /// each point is pushed along Z by a curl that grows toward the tip. With curl 20°, length 0.28
    /// and parameter 1: sin(0.349) × 0.28 × 0.28 ≈ 0.027 m.
    /// </summary>
    private static void SplayedFinger(SkinnedMeshBuilder model, FormBone hand, Vec3 origin, Vec3 euler, float length, float baseRadius, float curlDegrees)
    {
        var place = Placement.At(origin, euler);
        var curlRad = curlDegrees * MathF.PI / 180f;
        AddTube(model, hand, Rigid(hand), segs: 5,
            new[]
            {
                new TubeRing(baseRadius * 1.15f, baseRadius * 1.05f, 0f, Paint(FleshColour, 0.80f, 0f, 0.88f), Bruised),
                new TubeRing(baseRadius * 0.90f, baseRadius * 0.86f, length * 0.28f, Paint(FleshColour, 0.28f, 0f, 0.96f), Flesh),
                new TubeRing(baseRadius * 1.06f, baseRadius * 0.96f, length * 0.42f, Paint(FleshColour, 0.72f, 0f, 0.90f), Bruised),
                new TubeRing(baseRadius * 0.76f, baseRadius * 0.72f, length * 0.65f, Paint(FleshColour, 0.42f, 0f, 0.92f), Flesh),
                new TubeRing(baseRadius * 0.84f, baseRadius * 0.78f, length * 0.78f, Paint(FleshColour, 0.86f, 0f, 0.86f), Bruised),
                new TubeRing(baseRadius * 0.36f, baseRadius * 0.32f, length, Paint(FleshColour, 0.95f, 0.35f, 0.76f), Bruised),
            },
            toBone: p =>
            {
                // Clamped so points with Y outside 0 to length bend no further than the ends.
                var parameter = Math.Clamp(p.Y / length, 0f, 1f);
                var curl = MathF.Sin(parameter * curlRad) * length * 0.28f * parameter;
                return place.Point(new Vec3(p.X, p.Y, p.Z + curl));
            },
            vOffset: 0f, closeStart: false, closeEnd: true);
    }

    /// <summary>
    /// Adds the thigh tube (capped at the top, blended into the pelvis and shin), a knee ellipsoid
    /// split evenly between thigh and shin, the shin tube, the foot and four toes. vOffset adds
    /// thighLen and then shinLen so v runs on down the leg.
    /// </summary>
    private static void Leg(SkinnedMeshBuilder model, float[] lengths, FormBone thigh, FormBone shin, FormBone foot, bool left)
    {
        var thighLen = lengths[(int)thigh];
        var shinLen = lengths[(int)shin];

        AddTube(model, thigh, Along(thigh, thighLen, FormBone.Pelvis, shin), segs: 10,
            new[]
            {
                new TubeRing(0.102f, 0.112f, -0.06f, Paint(FleshColour, 0.80f, 0f, 0.88f), Bruised),
                new TubeRing(0.096f, 0.106f, thighLen * 0.18f, Paint(FleshColour, 0.20f, 0f, 0.98f), Flesh),
                new TubeRing(0.078f, 0.086f, thighLen * 0.56f, Paint(FleshColour, 0.05f, 0f, 1.0f), Flesh),
                new TubeRing(0.066f, 0.070f, thighLen * 0.86f, Paint(FleshColour, 0.38f, 0f, 0.94f), Flesh),
                new TubeRing(0.070f, 0.072f, thighLen + 0.05f, Paint(FleshColour, 0.88f, 0f, 0.88f), Bruised),
            },
            toBone: p => p, vOffset: 0f, closeStart: true, closeEnd: false);

        AddEllipsoid(model, shin, _ => BoneWeights.Blend((int)thigh, (int)shin, 0.5f),
            new Vec3(0f, 0f, 0.028f), new Vec3(0.068f, 0.078f, 0.068f), Paint(FleshColour, 0.90f, 0f, 0.88f), Bruised, segs: 8, rings: 5);
        AddTube(model, shin, Along(shin, shinLen, thigh, foot), segs: 10,
            new[]
            {
                new TubeRing(0.068f, 0.070f, -0.05f, Paint(FleshColour, 0.88f, 0f, 0.88f), Bruised),
                new TubeRing(0.064f, 0.076f, shinLen * 0.22f, Paint(FleshColour, 0.20f, 0f, 0.98f), Flesh),
                new TubeRing(0.050f, 0.056f, shinLen * 0.62f, Paint(FleshColour, 0.08f, 0f, 0.98f), Flesh),
                new TubeRing(0.038f, 0.042f, shinLen * 0.90f, Paint(FleshColour, 0.5f, 0f, 0.92f), Flesh),
                new TubeRing(0.042f, 0.044f, shinLen + 0.04f, Paint(FleshColour, 0.88f, 0f, 0.86f), Bruised),
            },
            toBone: p => p, vOffset: thighLen, closeStart: false, closeEnd: false);

        // Each foot point is shifted 0.05 forward in Z before use, so the pole at each end shifts
        // too.
        AddTube(model, foot, Near(foot, shin), segs: 8,
            new[]
            {
                new TubeRing(0.038f, 0.032f, -0.095f, Paint(FleshColour, 0.86f, 0f, 0.86f), Bruised),
                new TubeRing(0.052f, 0.036f, 0.020f, Paint(FleshColour, 0.28f, 0f, 0.95f), Flesh),
                new TubeRing(0.048f, 0.028f, 0.155f, Paint(FleshColour, 0.40f, 0f, 0.94f), Flesh),
                new TubeRing(0.044f, 0.022f, 0.240f, Paint(FleshColour, 0.80f, 0f, 0.88f), Bruised),
            },
            toBone: p => new Vec3(p.X, p.Y, p.Z + 0.05f), vOffset: thighLen + shinLen, closeStart: true, closeEnd: true);

        var toes = new[] { -0.030f, -0.010f, 0.011f, 0.031f };
        var toeLengths = new[] { 0.12f, 0.115f, 0.10f, 0.085f };
        for (var i = 0; i < toes.Length; i++)
        {
            var x = left ? -toes[i] : toes[i];
            // Spreads the toes to -7.5°, -2.5°, 2.5° and 7.5° from the first toe to the fourth,
            // mirrored for the left foot.
            var splay = left ? -(i - 1.5f) * 5f : (i - 1.5f) * 5f;
            // Toes start at y = 0.23, just inside the foot's last ring at 0.24.
            var place = Placement.At(new Vec3(x, 0.23f, 0.062f), new Vec3(0f, 0f, splay));
            var toeLength = toeLengths[i];
            AddTube(model, foot, Rigid(foot), segs: 4,
                new[]
                {
                    new TubeRing(0.012f, 0.010f, 0f, Paint(FleshColour, 0.82f, 0f, 0.88f), Bruised),
                    new TubeRing(0.010f, 0.009f, toeLength * 0.55f, Paint(FleshColour, 0.88f, 0f, 0.86f), Bruised),
                    new TubeRing(0.0045f, 0.0045f, toeLength, Paint(FleshColour, 0.95f, 0.30f, 0.78f), Bruised),
                },
                toBone: p => place.Point(p), vOffset: 0f, closeStart: false, closeEnd: true);
        }
    }

    /// <param name="yMin">Height of the bottom cap's pole, in bone space.</param>
    /// <param name="yMax">Height of the top cap's pole, in bone space.</param>
    /// <param name="sample">
    /// Maps a point at (t, theta) on the column to its bone-space position, texture v,
    /// colour and texture group.
    /// </param>
    private static void AddSculptedColumn(SkinnedMeshBuilder model, FormBone bone, Func<Vec3, BoneWeights> weigh,
        int segs, int rings, float yMin, float yMax, bool closeBottom, bool closeTop,
        Func<float, float, (Vec3 Offset, float V, Rgb Colour, int Group)> sample)
    {
        // t spans 0 to 1 over the rings, so at least two rings are needed. With one ring, t would
        // be 0/0, which is NaN.
        var seamCols = segs + 1;
        var positions = new List<Vec3>(seamCols * rings + 2);
        var uvs = new List<Vec2>(seamCols * rings + 2);
        var colours = new List<Rgb>(seamCols * rings + 2);
        var groups = new List<int>(seamCols * rings + 2);
        for (var r = 0; r < rings; r++)
        {
            var t = r / (float)(rings - 1);
            for (var c = 0; c <= segs; c++)
            {
                var u = c / (float)segs;
                var theta = u * 2f * MathF.PI;
                var (offset, v, colour, group) = sample(t, theta);
                positions.Add(offset);
                uvs.Add(new Vec2(u, v));
                colours.Add(colour);
                groups.Add(group);
            }
        }

        var tris = new List<(int, int, int, int)>();
        for (var r = 0; r < rings - 1; r++)
        {
            var ring0 = r * seamCols;
            var ring1 = ring0 + seamCols;
            for (var c = 0; c < segs; c++)
            {
                var a = ring0 + c;
                var b = ring0 + c + 1;
                var d = ring1 + c;
                var e = ring1 + c + 1;
                // Each triangle takes the highest group of its three vertices.
                tris.Add((a, b, d, DominantGroup(groups[a], groups[b], groups[d])));
                tris.Add((b, e, d, DominantGroup(groups[b], groups[e], groups[d])));
            }
        }

        // The cap pole copies v, colour and group from vertex 0. Its fan triangles take their
        // group from the ring vertex c.
        if (closeBottom)
        {
            var pole = positions.Count;
            positions.Add(new Vec3(0f, yMin, 0f));
            uvs.Add(new Vec2(0.5f, uvs[0].Y));
            colours.Add(colours[0]);
            groups.Add(groups[0]);
            for (var c = 0; c < segs; c++)
            {
                tris.Add((pole, c + 1, c, groups[c]));
            }
        }

        if (closeTop)
        {
            var top0 = (rings - 1) * seamCols;
            var pole = positions.Count;
            positions.Add(new Vec3(0f, yMax, 0f));
            uvs.Add(new Vec2(0.5f, uvs[top0].Y));
            colours.Add(colours[top0]);
            groups.Add(groups[top0]);
            for (var c = 0; c < segs; c++)
            {
                tris.Add((top0 + c, top0 + c + 1, pole, groups[top0 + c]));
            }
        }

        // The rings start at index 0. Cap poles are added after them, so they are not welded.
        var normals = ComputeSmoothNormals(positions, tris, seamCols, 0, rings);
        model.AddSurface((int)bone, positions, normals, uvs, colours, tris, weigh);
    }

    private static void AddTube(SkinnedMeshBuilder model, FormBone bone, Func<Vec3, BoneWeights> weigh,
        int segs, TubeRing[] rings, Func<Vec3, Vec3> toBone, float vOffset, bool closeStart, bool closeEnd)
    {
        // Every ring vertex gets the ring's colour. v comes from the ring height plus vOffset. For
        // example, with upperLen 0.3, a forearm ring at 0.14 gives v = 0.44 × 1.45 ≈ 0.64.
        var seamCols = segs + 1;
        var ringCount = rings.Length;
        var positions = new List<Vec3>(seamCols * ringCount + 2);
        var uvs = new List<Vec2>(seamCols * ringCount + 2);
        var colours = new List<Rgb>(seamCols * ringCount + 2);

        for (var r = 0; r < ringCount; r++)
        {
            var ring = rings[r];
            var v = (vOffset + ring.Y) * TilePerMetre;
            for (var c = 0; c <= segs; c++)
            {
                var u = c / (float)segs;
                var theta = u * 2f * MathF.PI;
                var bonePos = new Vec3(ring.Rx * MathF.Sin(theta), ring.Y, ring.Rz * MathF.Cos(theta));
                // toBone maps the generated ring point into the bone's space, or places it for
                // fingers, toes and bridges. Bone weights are handled separately by weigh.
                positions.Add(toBone(bonePos));
                uvs.Add(new Vec2(u, v));
                colours.Add(ring.Colour);
            }
        }

        var tris = new List<(int, int, int, int)>();
        for (var r = 0; r < ringCount - 1; r++)
        {
            var ring0 = r * seamCols;
            var ring1 = ring0 + seamCols;
            // The whole band between two rings takes the higher of the two rings' groups.
            var group = DominantGroup(rings[r].Group, rings[r + 1].Group, rings[r].Group);
            for (var c = 0; c < segs; c++)
            {
                var a = ring0 + c;
                var b = ring0 + c + 1;
                var d = ring1 + c;
                var e = ring1 + c + 1;
                tris.Add((a, b, d, group));
                tris.Add((b, e, d, group));
            }
        }

        if (closeStart)
        {
            var ring = rings[0];
            var pole = positions.Count;
            // The pole runs through toBone too, so it follows the same placement and curl as its
            // ring.
            positions.Add(toBone(new Vec3(0f, ring.Y, 0f)));
            uvs.Add(new Vec2(0.5f, (vOffset + ring.Y) * TilePerMetre));
            colours.Add(ring.Colour);
            for (var c = 0; c < segs; c++)
            {
                tris.Add((pole, c + 1, c, ring.Group));
            }
        }

        if (closeEnd)
        {
            var ring = rings[ringCount - 1];
            var ring0 = (ringCount - 1) * seamCols;
            var pole = positions.Count;
            positions.Add(toBone(new Vec3(0f, ring.Y, 0f)));
            uvs.Add(new Vec2(0.5f, (vOffset + ring.Y) * TilePerMetre));
            colours.Add(ring.Colour);
            for (var c = 0; c < segs; c++)
            {
                tris.Add((ring0 + c, ring0 + c + 1, pole, ring.Group));
            }
        }

        var normals = ComputeSmoothNormals(positions, tris, seamCols, 0, ringCount);
        model.AddSurface((int)bone, positions, normals, uvs, colours, tris, weigh);
    }

    private static void AddEllipsoid(SkinnedMeshBuilder model, FormBone bone, Func<Vec3, BoneWeights> weigh,
        Vec3 centre, Vec3 radii, Rgb colour, int group, int segs, int rings)
    {
        // The same latitude–longitude layout as Head, without sculpting. It has a single colour
        // and group, and v is scaled to end at 0.6.
        var seamCols = segs + 1;
        var positions = new List<Vec3>(seamCols * (rings - 1) + 2);
        var uvs = new List<Vec2>(seamCols * (rings - 1) + 2);
        var colours = new List<Rgb>(seamCols * (rings - 1) + 2);

        var low = positions.Count;
        positions.Add(centre + new Vec3(0f, -radii.Y, 0f));
        uvs.Add(new Vec2(0.5f, 0f));
        colours.Add(colour);
        var ringStart = positions.Count;
        for (var r = 1; r < rings; r++)
        {
            var v = r / (float)rings;
            var phi = (v - 0.5f) * MathF.PI;
            var ringRadius = MathF.Cos(phi);
            var up = MathF.Sin(phi);
            for (var c = 0; c <= segs; c++)
            {
                var u = c / (float)segs;
                var theta = u * 2f * MathF.PI;
                positions.Add(centre + new Vec3(radii.X * ringRadius * MathF.Sin(theta), radii.Y * up, radii.Z * ringRadius * MathF.Cos(theta)));
                uvs.Add(new Vec2(u, v * 0.6f));
                colours.Add(colour);
            }
        }

        var high = positions.Count;
        positions.Add(centre + new Vec3(0f, radii.Y, 0f));
        uvs.Add(new Vec2(0.5f, 0.6f));
        colours.Add(colour);

        var tris = new List<(int, int, int, int)>();
        for (var c = 0; c < segs; c++)
        {
            tris.Add((low, ringStart + c + 1, ringStart + c, group));
        }

        for (var r = 0; r < rings - 2; r++)
        {
            var ring0 = ringStart + r * seamCols;
            var ring1 = ring0 + seamCols;
            for (var c = 0; c < segs; c++)
            {
                tris.Add((ring0 + c, ring0 + c + 1, ring1 + c, group));
                tris.Add((ring0 + c + 1, ring1 + c + 1, ring1 + c, group));
            }
        }

        var last = ringStart + (rings - 2) * seamCols;
        for (var c = 0; c < segs; c++)
        {
            tris.Add((last + c, last + c + 1, high, group));
        }

        var normals = ComputeSmoothNormals(positions, tris, seamCols, ringStart, rings - 1);
        model.AddSurface((int)bone, positions, normals, uvs, colours, tris, weigh);
    }

    /// <summary>
    /// Area-weighted vertex normals: face normals summed and normalised per position.
    /// The duplicated first and last column of each ring is welded so the lighting stays
    /// continuous across the wrap seam.
    /// </summary>
    private static Vec3[] ComputeSmoothNormals(List<Vec3> positions, List<(int, int, int, int)> triangles, int seamCols, int ringStart, int ringCount)
    {
        // The cross product's length is twice the triangle's area, so larger faces count for more
        // in each sum.
        var normals = new Vec3[positions.Count];
        foreach (var triangle in triangles)
        {
            var a = triangle.Item1;
            var b = triangle.Item2;
            var c = triangle.Item3;
            var face = Vec3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
            normals[a] += face;
            normals[b] += face;
            normals[c] += face;
        }

        // Indices must follow the ringStart + r * seamCols layout. The end columns are summed so
        // both copies of the seam get the same normal.
        for (var r = 0; r < ringCount; r++)
        {
            var start = ringStart + r * seamCols;
            var end = start + seamCols - 1;
            var sum = normals[start] + normals[end];
            normals[start] = sum;
            normals[end] = sum;
        }

        for (var i = 0; i < normals.Length; i++)
        {
            // Positions whose normals cancel out or are never touched fall back to Vec3.Up instead
            // of dividing by zero.
            normals[i] = normals[i].Length > 1e-12f ? normals[i].Normalized() : Vec3.Up;
        }

        return normals;
    }

    /// <summary>Blends towards the bruise and crevice colours, then darkens by the occlusion term.</summary>
    private static Rgb Paint(Rgb baseColour, float bruise, float crevice, float ao)
    {
        // The crevice blend comes second, so it overrides bruising where both are strong.
        var colour = Rgb.Lerp(baseColour, BruisedColour, Math.Clamp(bruise, 0f, 1f));
        colour = Rgb.Lerp(colour, CreviceColour, Math.Clamp(crevice, 0f, 1f));
        // The occlusion factor is floored at 0.35. An ao of 0.2 still keeps 35% of the colour.
        var shade = Math.Clamp(ao, 0.35f, 1f);
        return new Rgb(colour.R * shade, colour.G * shade, colour.B * shade);
    }

    /// <summary>
    /// The spine down the centre of the back. Cosine along the spine makes one ridge and
    /// its matching furrow; the sine term turns the single ridge into a vertebral column.
    /// </summary>
    private static float SpineRidge(float cosT, float t, float bumps, out float furrow)
    {
        // The midline mask is a smooth step on cosT between -0.82 and -0.995, the -Z side where
        // the columns put the spine.
        var midline = FormTexture.SmoothStep(-0.82f, -0.995f, cosT);
        // Ranges from 0.6 to 1.0 and repeats bumps times over the column. Pelvis passes 2.2, spine
        // 2.5, and chest and neck 4.5.
        var height = 0.6f + 0.4f * MathF.Sin(t * bumps * 2f * MathF.PI);
        // Peaks where cosT = -0.78, beside the midline. It is cut by up to 85% where the midline
        // mask is full.
        furrow = SmoothBump(cosT, -0.78f, BlendMetres) * (1f - midline * 0.85f);
        return midline * height;
    }

    /// <summary>The most extreme member of a triangle's vertex set, so a fold is not lost between vertices.</summary>
    private static int DominantGroup(int a, int b, int c) => Math.Max(a, Math.Max(b, c));

    /// <summary>
    /// A Gaussian: 1 at the centre, about 0.135 one width away, and never exactly zero.
    /// </summary>
    private static float SmoothBump(float x, float centre, float width)
    {
        var d = (x - centre) / width;
        return MathF.Exp(-d * d * 2f);
    }

    /// <summary>
    /// Not clamped, so t outside 0 to 1 extrapolates.
    /// </summary>
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// Ignores the position, so every vertex goes wholly to the bone.
    /// </summary>
    private static Func<Vec3, BoneWeights> Rigid(FormBone bone) => _ => BoneWeights.Rigid((int)bone);

    /// <summary>Blend weights between a bone and its parent or child around each joint, so no seam gaps under rotation.</summary>
    private static Func<Vec3, BoneWeights> Along(FormBone bone, float length, FormBone? parent, FormBone? child)
    {
        // Capped at 45% of the length so the lower and upper blend zones cannot overlap. A 0.3 m
        // bone gets a blend distance of 0.135.
        var blend = MathF.Min(BlendMetres, length * 0.45f);
        return at =>
        {
            if (parent is { } parentBone && at.Y < blend)
            {
                // Gives 0.5 at Y = 0 and reaches the bone's own side at Y = blend. Rings below 0
                // give less. With Y = -0.04 and blend 0.135, the weight is about 0.35.
                return BoneWeights.Blend((int)parentBone, (int)bone, 0.5f + 0.5f * at.Y / blend);
            }

            if (child is { } childBone && at.Y > length - blend)
            {
                // Gives 0.5 at Y = length. The child's lower zone also gives 0.5 at its Y = 0,
                // with the same parent-then-child order, so both sides of a joint agree on the
                // weights there.
                return BoneWeights.Blend((int)bone, (int)childBone, 0.5f * (at.Y - (length - blend)) / blend);
            }

            return BoneWeights.Rigid((int)bone);
        };
    }

    /// <summary>For a child part, vertices near its base are shared with the parent so the joint does not open a seam.</summary>
    private static Func<Vec3, BoneWeights> Near(FormBone bone, FormBone parent)
    {
        return at =>
        {
            // Uses straight-line distance from the bone origin, not height. At a distance of 0.08
            // the weight is 0.75, and from BlendMetres outward the vertex is rigid.
            var distance = at.Length;
            return distance >= BlendMetres
                ? BoneWeights.Rigid((int)bone)
                : BoneWeights.Blend((int)parent, (int)bone, 0.5f + 0.5f * distance / BlendMetres);
        };
    }

    /// <param name="rx">Semi-axis across the body.</param>
    /// <param name="rz">Semi-axis front to back.</param>
    /// <param name="y">Height in the part's own bone space.</param>
    private readonly struct TubeRing(float rx, float rz, float y, Rgb colour, int group)
    {
        public float Rx { get; } = rx;

        public float Rz { get; } = rz;

        public float Y { get; } = y;

        public Rgb Colour { get; } = colour;

        public int Group { get; } = group;
    }
}
