using System.Linq;

namespace Lightless.Models;

/// <summary>Turns, scales and places a model onto its source item.</summary>
internal static class ModelFitting
{
    /// <summary>
    /// The model turned by Fit.Rotation and scaled by Fit.Scale (of the source's longest side
    /// when MatchSourceSize). With a RightHand anchor and a hand, the anchor point lands on the
    /// hand plus Offset; otherwise the model is centred on the source's bounds plus Offset.
    /// </summary>
    public static FittedModel Fit(ItemModel model, Bounds3 sourceBounds, Vec3? rightHand)
    {
        ModelFit fit = model.Fit;
        Placement turn = Placement.At(Vec3.Zero, fit.Rotation);
        Bounds3 turned = Bounds3.Of(model.Mesh.Positions.Select(turn.Rotate).ToArray());

        // A source without a mesh has a box of zero size; the scale then stays absolute rather
        // than shrinking the model to a point.
        float scale = fit.Scale;
        float longest = turned.LongestSide;
        if (fit.MatchSourceSize && longest > 1e-6f && sourceBounds.LongestSide > 1e-6f)
        {
            scale = fit.Scale * sourceBounds.LongestSide / longest;
        }

        Vec3 position;
        FitAnchor used;
        if (fit.Anchor == FitAnchor.RightHand && rightHand.HasValue)
        {
            // Point(AnchorPoint) = position + R(scale · AnchorPoint) = hand + Offset.
            position = rightHand.Value + fit.Offset - turn.Rotate(fit.AnchorPoint * scale);
            used = FitAnchor.RightHand;
        }
        else
        {
            // The turned and scaled box's centre lands on the source's.
            position = sourceBounds.Centre + fit.Offset - turned.Centre * scale;
            used = FitAnchor.Bounds;
        }

        Placement placement = Placement.At(position, fit.Rotation, new Vec3(scale, scale, scale));
        ModelMesh mesh = model.Mesh.Placed(placement);
        return new FittedModel(mesh, ColliderSpec.Around(mesh.Bounds, fit.Collider, fit.ColliderScale), placement, used);
    }
}
