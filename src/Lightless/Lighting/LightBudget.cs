/*
 * While darkness is on and the player is on the island or in a dark airport, Tick raises the
 * active URP asset's additional-light limit to 8 if it is lower, remembering the value it found.
 * When the pipeline asset changes, or those conditions end, Restore first puts the remembered
 * value back, so only one asset is altered at a time.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Lightless.Darkness;

namespace Lightless.Lighting;

internal static class LightBudget
{
    // Unity's per-object ceiling for additional lights.
    private const int MaxLightsPerObject = 8;

    private static UniversalRenderPipelineAsset _pipeline;
    private static int _vanillaLimit;

    public static void Tick()
    {
        if (!Plugin.Settings.DarknessEnabled.Value || (!GameHandler.IsOnIsland && !NightOverride.AirportDark))
        {
            Restore();
            return;
        }

        var current = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        if (current != _pipeline)
        {
            Restore();
            _pipeline = current;
            if (current != null)
            {
                _vanillaLimit = current.maxAdditionalLightsCount;
            }
        }

        if (_pipeline != null && _pipeline.maxAdditionalLightsCount < MaxLightsPerObject)
        {
            _pipeline.maxAdditionalLightsCount = MaxLightsPerObject;
        }
    }

    public static void Restore()
    {
        if (_pipeline != null)
        {
            _pipeline.maxAdditionalLightsCount = _vanillaLimit;
        }
        _pipeline = null;
    }
}
