/*
 * Checks the custom skinned body that replaces the scoutmaster's look on a client. The 17-bone
 * mesh must follow the game's body parts, and the vanilla renderer is hidden while the form is
 * worn. In the dark the skin tint dims over frames, and switching the form off brings the vanilla
 * look back. The twitch rules are checked alone, sampled over time for each mood.
 */
using Lightless.Stalker.Form;
using UnityEngine;
using Xunit;
using static Lightless.Tests.StalkerKit;

namespace Lightless.Tests;

public class StalkerFormTests : StalkerOnClient
{
    MeshRenderer _vanilla;

    /// <summary>
    /// A plain renderer named Mesh stands in for the vanilla look, so the test can watch it being
    /// hidden and restored.
    /// </summary>
    protected override void Dress(Character body)
    {
        var look = new GameObject("Mesh");
        look.transform.SetParent(body.transform, false);
        _vanilla = look.AddComponent<MeshRenderer>();
    }

    static Transform Bone(string name) => GameObject.Find("Lightless.StalkerForm").transform.Find(name);

    [Fact]
    public void TheScoutmasterWearsItsOwnSkinnedBodyPosedAfterTheGame()
    {
        Join(new Vector3(0f, 0f, 8f));

        var form = Part<SkinnedMeshRenderer>("Lightless.StalkerForm", "Body");
        Assert.True(form.enabled);
        // The vanilla renderer is hidden with forceRenderingOff, not disabled, so it can simply be
        // turned back on.
        Assert.True(_vanilla.forceRenderingOff);
        // Bones, bind poses and per-vertex weights must line up, or the skinning breaks.
        Assert.Equal(17, form.bones.Length);
        Assert.Equal(17, form.sharedMesh.bindposes.Length);
        Assert.Equal(form.sharedMesh.vertexCount, form.sharedMesh.boneWeights.Length);
        Assert.Equal(3, form.sharedMaterials.Length);
        var skin = (Texture2D)form.sharedMaterials[0].GetTexture("_BaseTexture");
        Assert.Equal((512, 512), (skin.width, skin.height));

        MoveBody(new Vector3(3f, 0f, 8f));
        Frames(1);
        // After a move, the pelvis, skull and left foot bones must sit close to the game's centre,
        // head and foot.
        Assert.True(Vector3.Distance(Bone("Pelvis").position, Body.Center) < 0.3f);
        Assert.True(Vector3.Distance(Bone("Skull").position, Body.Head) < 0.5f);
        Assert.True(Vector3.Distance(Bone("FootL").position, Body.GetBodypart(BodypartType.Foot_L).transform.position) < 0.3f);

        MoveBody(Character.ScoutmasterHideySpot);
        Frames(1);
        // Parking the body disables the form's renderer.
        Assert.False(form.enabled);
    }

    [Fact]
    public void InTheDarkItsSkinDimsAtTheScoutsPace()
    {
        Join(new Vector3(0f, 0f, 8f));
        Frames(10);

        var form = Part<SkinnedMeshRenderer>("Lightless.StalkerForm", "Body");
        var block = new MaterialPropertyBlock();
        form.GetPropertyBlock(block, 0);
        var tint = Shader.PropertyToID("_Tint");
        // Brightness is the red channel of the per-renderer tint over the material's own tint, so
        // the material's base colour cancels out.
        var brightness = block.GetColor(tint).r / form.sharedMaterials[0].GetColor(tint).r;
        // 12 frames at 2 steps per second over 60 frames per second gives 1 − 0.4 = 0.6.
        Assert.Equal(1f - 12 * 2f / 60f, brightness, 2); // 12 frames at two full steps a second
    }

    [Fact]
    public void TurnedOffTheVanillaLookComesBack()
    {
        Join(new Vector3(0f, 0f, 8f));
        // Switching the setting off at runtime removes the form and unhides the vanilla renderer.
        Plugin.Settings.StalkerForm.Value = false;
        Frames(1);
        Assert.Null(GameObject.Find("Lightless.StalkerForm"));
        Assert.False(_vanilla.forceRenderingOff);
    }

    [Fact]
    public void ItTwitchesOftenAndHardWhileItBurnsAndNeverAtStrengthZero()
    {
        // Counts the non-zero twitch samples over 70 s taken every 0.05 s, 1400 samples in all.
        int Fits(TwitchMood mood, float strength)
        {
            var count = 0;
            for (var t = 0.0; t < 70.0; t += 0.05)
                if (!TwitchRules.Sample(t, strength, mood).IsZero) count++;
            return count;
        }

        Assert.Equal(TwitchMood.Burning, TwitchRules.Mood(true, false, 5f));
        Assert.Equal(TwitchMood.Moving, TwitchRules.Mood(false, false, 1f));
        Assert.Equal(TwitchMood.Still, TwitchRules.Mood(false, true, 0.2f));
        // At strength zero even the burning mood never twitches.
        Assert.Equal(0, Fits(TwitchMood.Burning, 0f));
        // The mood order is fixed: still twitches more than moving, and burning more than still.
        Assert.True(Fits(TwitchMood.Still, 1f) > Fits(TwitchMood.Moving, 1f));
        Assert.True(Fits(TwitchMood.Burning, 1f) > Fits(TwitchMood.Still, 1f));
    }
}
