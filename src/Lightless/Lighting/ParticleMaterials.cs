/*
 * MakeAdditive rewrites a material in place: its URP surface properties, blend factors, keywords,
 * tag and render queue, so it draws as a transparent additive surface with no depth writes or
 * culling.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Lightless.Lighting;

// Switches a URP particle material to transparent additive blending.
internal static class ParticleMaterials
{
    public static void MakeAdditive(Material material)
    {
        material.SetFloat("_Surface", 1f);
        material.SetFloat("_Blend", 2f); // Additive
        material.SetFloat("_AlphaClip", 0f);
        material.SetFloat("_Cull", 0f);

        material.SetFloat("_ZWrite", 0f);
        // Colour blends as source × alpha + destination, so a particle only brightens what lies
        // behind it.
        material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        material.SetFloat("_DstBlend", (float)BlendMode.One);
        material.SetFloat("_SrcBlendAlpha", (float)BlendMode.One);
        material.SetFloat("_DstBlendAlpha", (float)BlendMode.One);

        // Alpha test, premultiply and modulate are turned off so only the additive blend applies.
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.DisableKeyword("_ALPHAMODULATE_ON");
        material.DisableKeyword("_SOFTPARTICLES_ON");
        material.DisableKeyword("_FADING_ON");
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");

        material.SetOverrideTag("RenderType", "Transparent");
        material.renderQueue = (int)RenderQueue.Transparent;
    }
}
