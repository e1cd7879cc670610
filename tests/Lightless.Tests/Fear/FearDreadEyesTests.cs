/*
 * Checks the dread eyes, a pair of eyes placed in the dark, in view but off centre, once fear is
 * high. The scene tests load in the dark, hold fear near its maximum and wait for the eyes object.
 * They then check placement, opening and blinking, each vanish reason, and the cliff face option.
 * The last tests drive EyeLife and EyeRules directly: the phase machine with its random draw
 * injected, and the plain rules for vanish reasons, placement bearings and vanish distance.
 */
using Lightless.Dread;
using Lightless.Lighting;
using UnityEngine;
using Xunit;

namespace Lightless.Tests;

public class FearDreadEyesTests : FearScene
{
    /// <summary>
    /// Fear is held at 0.99 with the sounds off, so the eyes are the only thing reacting, and the
    /// eyes interval is set to 5 s.
    /// </summary>
    void LoadAfraid(Vector3 at = default)
    {
        LoadInTheDark(at);
        Plugin.Settings.DreadEyesInterval.Value = 5f;
        Plugin.Settings.DreadSoundsEnabled.Value = false;
        HoldFear(0.99f);
    }

    /// <summary>
    /// Waits for the eyes object by name for up to the given seconds, and returns null if it never
    /// appears, as the cliff test with walls off relies on.
    /// </summary>
    static Transform WaitForEyes(float seconds = 8f) => RunUntil(() => Find("Lightless.DreadEyes"), seconds);

    static Transform View => MainCamera.instance.transform;

    [Fact]
    public void EyesOpenOnDarkGroundInViewButOffCentreAndBlink()
    {
        LoadAfraid();
        var eyes = WaitForEyes();
        Assert.NotNull(eyes);

        var position = eyes.position;
        // The eyes must be 12 to 42 degrees from the view direction, never dead centre, and still
        // pass the 0.9 field of view check.
        Assert.InRange(Vector3.Angle(View.forward, position - View.position), 12f, 42f);
        Assert.True(MainCamera.PointWouldBeInFieldOfView(View.position, View.rotation, position, 0.9f));
        Assert.InRange(Vector3.Distance(View.position, position), 9.9f, 25.1f);   // EyesMinDistance to EyesMaxDistance
        Assert.InRange(position.y, 0.4f, 1.6f);                                     // above the ground at 0
        Assert.Equal(0f, LitQuery.AreaLightLevel(position));

        var left = eyes.Find("Left");
        var right = eyes.Find("Right");
        Assert.NotNull(right);
        // The left eye's y scale starts at 0.001, a shut eye; fully open it is 0.6 of the x scale.
        Assert.Equal(0.001f, left.localScale.y);                                    // opening from shut
        Run(1.2f);
        Assert.Equal(left.localScale.x * 0.6f, left.localScale.y, 4);              // open
        var material = left.GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal("Universal Render Pipeline/Unlit", material.shader.name);
        Assert.Equal(1f, material.GetColor("_BaseColor").a);

        // The loop covers 7 s in 0.05 s steps and stops early if the eyes are destroyed; a
        // height-to-width ratio under 0.3 shows a blink happened.
        float narrowest = 1f;                                                       // a blink comes 3 to 6 s later
        for (int frame = 0; frame < 140 && eyes != null; frame++)
        {
            Engine.Step(0.05f);
            if (eyes != null) narrowest = Mathf.Min(narrowest, left.localScale.y / left.localScale.x);
        }
        Assert.True(narrowest < 0.3f, $"narrowest {narrowest}");
    }

    [Theory]
    [InlineData("FearFaded")]
    [InlineData("Lit")]
    [InlineData("StaredAt")]
    [InlineData("Approached")]
    [InlineData("Expired")]
    public void EyesCloseAndVanish(string reason)
    {
        LoadAfraid();
        var eyes = WaitForEyes();
        Run(1f);
        switch (reason)
        {
            case "FearFaded":
                HoldFear(0.5f);                                                     // Uneasy: no tremor
                break;
            case "Lit":
                // A lit lantern placed at the eyes' position makes their spot lit.
                var lantern = Object.Instantiate(GameItems.Prefab(GameItems.Lantern).gameObject, eyes.position, Quaternion.identity);
                lantern.GetComponent<Lantern>().lit = true;
                break;
            case "StaredAt":
                View.rotation = Quaternion.LookRotation(eyes.position - View.position);
                break;
            case "Approached":
                // Moves the view to 5 m from the eyes, along the same line it looked from.
                View.position = eyes.position + (View.position - eyes.position).normalized * 5f;
                break;
        }

        // Expired needs the eyes' age to pass the limit, which the rule cases put between 11 and
        // 13 s; the other reasons only need 2 s for the closing to finish.
        Run(reason == "Expired" ? 12f : 2f);

        Assert.True(eyes == null, "the eyes are still there");
        // Each vanish is logged with its reason, using the same names as the EyeVanish values.
        Assert.Contains(Logged, line => line.StartsWith($"Info: Dread eyes: vanished ({reason})"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void EyesWatchFromACliffFaceWhenEnabled(bool onWalls)
    {
        // Off the island's ground: nothing below, a cliff face 15.5 m ahead.
        var at = new Vector3(1000f, 0f, 0f);
        LoadAfraid(at);
        Plugin.Settings.DreadEyesOnWalls.Value = onWalls;
        View.SetPositionAndRotation(at + new Vector3(0f, 1.6f, 0f), Quaternion.identity);
        var cliff = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // A slab 60 by 60 and 1 thick, centred 16 ahead, has its near face 15.5 ahead, and the
        // eyes must sit 0.35 off that face.
        cliff.transform.position = at + new Vector3(0f, 0f, 16f);
        cliff.transform.localScale = new Vector3(60f, 60f, 1f);

        // With walls off, a shorter wait is enough to show that nothing appears.
        var eyes = WaitForEyes(onWalls ? 8f : 4f);

        Assert.Equal(onWalls, eyes != null);
        if (!onWalls) return;
        Assert.Equal(15.5f - 0.35f, eyes.position.z, 2);                            // just off the rock
        Assert.Contains(Logged, line => line.StartsWith("Info: Dread eyes: eyes at") && line.Contains("on a cliff face"));
    }

    [Fact]
    public void EyesOpenOverASecondAndBlinkShut()
    {
        var life = new EyeLife(() => 0f);                                           // blinks 3 s apart
        // Opening takes 1 s, so half a second gives an openness of 0.5.
        life.Step(0.5f, EyeVanish.None);
        Assert.Equal((EyePhase.Opening, 0.5f), (life.Phase, life.Openness));
        life.Step(0.5f, EyeVanish.None);
        Assert.Equal((EyePhase.Watching, 1f), (life.Phase, life.Openness));
        // After the full second of opening, 3 s of watching and then 0.1 s reach a blink that is
        // fully shut at that step; 0.2 s later the eyes are open again.
        life.Step(3f, EyeVanish.None);
        life.Step(0.1f, EyeVanish.None);
        Assert.Equal((EyePhase.Blinking, 0f), (life.Phase, life.Openness));
        life.Step(0.2f, EyeVanish.None);
        Assert.Equal((EyePhase.Watching, 1f), (life.Phase, life.Openness));
    }

    [Fact]
    public void AClosingKeepsItsFirstReasonAndFadesOut()
    {
        var life = new EyeLife(() => 0.5f);
        life.Step(1f, EyeVanish.None);
        // Step returns true only on the step that starts the closing, and a later reason is
        // ignored in favour of the first.
        Assert.True(life.Step(0.1f, EyeVanish.Lit));
        Assert.False(life.Step(0.1f, EyeVanish.StaredAt));
        // 0.1 s into closing the openness is already 0 and the brightness is 0.75; 0.3 s more
        // brings the brightness to 0 and the phase to Gone.
        Assert.Equal((EyePhase.Closing, EyeVanish.Lit, 0f, 0.75f), (life.Phase, life.Reason, life.Openness, life.Brightness));
        life.Step(0.3f, EyeVanish.None);
        Assert.Equal((EyePhase.Gone, 0f), (life.Phase, life.Brightness));
    }

    [Theory]
    [InlineData(true, 2f, 3f, 13f, 0f, false, "FearFaded")]
    [InlineData(true, 2f, 3f, 13f, 0f, true, "Lit")]          // a probe's pair ignores the fear
    [InlineData(false, 2f, 3f, 13f, 1f, false, "Approached")]
    [InlineData(false, 2f, 10f, 13f, 1f, false, "StaredAt")]
    [InlineData(false, 1f, 10f, 13f, 1f, false, "Expired")]
    [InlineData(false, 1.4f, 10f, 11f, 1f, false, "None")]
    public void VanishReasonsRankFearLightApproachStareAge(bool lit, float stare, float distance, float age, float strength, bool ignoreFear, string reason)
    {
        // VanishDistance(5) is 3.5, so a distance of 3 counts as approached and 10 does not. The
        // cases rank the reasons: fear gone beats light unless the fear is ignored, light beats
        // approach, approach beats a 2 s stare, and a stare beats age. Age 13 is expired while 11
        // is not, and a 1.4 s stare is not enough.
        var senses = new EyeSenses(lit, stare, distance, EyeRules.VanishDistance(5f), age, strength, ignoreFear);
        Assert.Equal(reason, EyeRules.VanishReason(in senses).ToString());
    }

    [Theory]
    [InlineData(90f, 39f, 10f, 8f)]
    [InlineData(30f, 12f, 5f, 3.5f)]
    [InlineData(60f, 24f, 1f, 0f)]
    public void PlacementWindows(float fieldOfView, float farBearing, float minDistance, float vanishDistance)
    {
        // The near bearing is 12 degrees for every field of view, while the far one follows it: 90
        // gives 39, 60 gives 24 and 30 gives 12. A minimum distance of 10 gives a vanish distance
        // of 8, 5 gives 3.5, and 1 gives 0.
        Assert.Equal((12f, farBearing), EyeRules.Bearings(fieldOfView));
        Assert.Equal(vanishDistance, EyeRules.VanishDistance(minDistance));
    }
}
