/*
 * Replaces the look of a cloned item with a modded model and can undo it again. Apply looks the
 * model up, undoes any earlier dressing of the same clone, and surveys the source item's renderers
 * and colliders by transform path. It fits the model to the surveyed bounds and right-hand point,
 * then builds a mesh, recoloured material copies and an icon. Dress then replays the survey's
 * paths on the template and, for database items, on every live copy with the same item id. Each
 * dressing is kept in a static list so that Release, or a second Apply, can undress the targets
 * and destroy the assets made here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Lightless.Models;
using UnityEngine;

namespace Lightless.Items;

/// <summary>
/// Puts a modded model on a cloned item. The source's model renderers are parked or turned
/// off, its loose colliders destroyed, and a child with the model's mesh, recoloured copies of
/// the source's materials and a fitted collider is added. Grip points and child points are
/// moved to fit the model, and a drawn icon replaces the item's own. Everything can be undone.
/// </summary>
internal static class ItemModels
{
    /// <summary>The name of the child the model's renderers are put on, so it can be found again.</summary>
    public const string ModelObjectName = $"{AssetPrefix}Model";

    /// <summary>The name of the child the model's colliders are put on, so it can be found again.</summary>
    private const string ColliderObjectName = $"{AssetPrefix}{nameof(Collider)}";

    /// <summary>Prefixed to the assets made here, so only those are ever destroyed as stale.</summary>
    private const string AssetPrefix = $"{nameof(Lightless)}.";

    /// <summary>The shader on the game's own parts, which are the ones to replace.</summary>
    private const string ItemShaderPrefix = "W/Peak_";

    /// <summary>The game's standard item shader, used when the source has no material to copy.</summary>
    private const string BaseShaderName = $"{ItemShaderPrefix}Standard";

    /// <summary>The character shader, whose renderers are never hidden.</summary>
    private const string CharacterShaderName = "W/Character";

    /// <summary>The icon's side in pixels.</summary>
    private const int IconSize = 256;

    /// <summary>The smoothness given to the model's materials.</summary>
    private const float ModelSmoothness = 0.2f;

    /// <summary>
    /// Property IDs are looked up once here. Recolour checks each one with HasProperty, so a copied
    /// shader that lacks any of them is simply left alone on that property.
    /// </summary>
    private static readonly int TintProperty = Shader.PropertyToID("_Tint");
    private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorProperty = Shader.PropertyToID("_Color");
    private static readonly int MetallicProperty = Shader.PropertyToID("_BaseMetallic");
    private static readonly int SmoothnessProperty = Shader.PropertyToID("_BaseSmooth");
    private static readonly int SpecularProperty = Shader.PropertyToID("_AddSpecular");

    /// <summary>Detail colours whose alpha is zeroed, so they tint nothing.</summary>
    private static readonly int[] DetailColourProperties =
    [
        Shader.PropertyToID("_Color1"),
        Shader.PropertyToID("_Color2"),
        Shader.PropertyToID("_Color3")
    ];

    /// <summary>Every dressed item, so the release can undo them.</summary>
    private static readonly List<Dressing> Dressed = [];

    /// <summary>Everything needed to put a source and a model on a clone, and to take it off again.</summary>
    private sealed class Dressing(
            ClonedItem item,
            ItemModel model,
            SourceSurvey survey,
            bool untintHands)
    {
        /// <summary>
        /// Fixed by the primary constructor. UntintHands decides whether Dress copies the source's
        /// materials back onto the other renderers.
        /// </summary>
        public ClonedItem Item { get; } = item;
        public ItemModel Model { get; } = model;
        public SourceSurvey Survey { get; } = survey;
        public bool UntintHands { get; } = untintHands;

        /// <summary>
        /// These are set together in the object initializer in Apply. If any builder there throws,
        /// the Dressing is never assigned, so a Dressing that exists already has its mesh,
        /// materials, collider and placement.
        /// </summary>
        public Mesh Mesh { get; init; } = null!;
        public Material[] Materials { get; init; } = Array.Empty<Material>();
        public ColliderSpec Collider { get; init; }
        public Placement Placement { get; init; } = Placement.Identity;
        /// <summary>
        /// Settable because the icon is drawn after construction. It is null when drawing failed;
        /// Dress then leaves the item's icons alone and ShowIconInInventory does nothing.
        /// </summary>
        public Texture2D? Icon { get; set; }
    }

    /// <summary>
    /// What a source item is made of: which renderers carry its model, which objects can be
    /// parked and which colliders must be destroyed, and what to copy onto the model.
    /// </summary>
    private sealed class SourceSurvey
    {
        /// <summary>
        /// BaseMaterial comes from PickBase. FirstModelRenderer is the first model renderer in
        /// GetComponentsInChildren order, and it sets ModelLayer. PhysicsMaterial and ColliderLayer
        /// come from the first active collider. RightHand is null when the root has no Hand_R
        /// child.
        /// </summary>
        public Material? BaseMaterial { get; private set; }
        public Renderer? FirstModelRenderer { get; private set; }
        public PhysicsMaterial? PhysicsMaterial { get; private set; }
        public int ModelLayer { get; private set; }
        public int ColliderLayer { get; private set; }
        public Vec3? RightHand { get; private set; }

        /// <summary>
        /// Paths are relative to the source root, and "" stands for the root itself. Because they
        /// are paths rather than references, they can be replayed through Find on the template and
        /// each live copy.
        /// </summary>
        public List<string> ModelRendererPaths { get; } = [];
        public List<string> OtherLookPaths { get; } = [];
        /// <summary>
        /// A set, because the renderer scan and the collider scan can each add the same path.
        /// </summary>
        public HashSet<string> ParkPaths { get; } = [];
        /// <summary>
        /// A list with a manual duplicate check, so first-seen order is kept. ColliderState relies
        /// on that order when it takes the first active collider.
        /// </summary>
        public List<string> ColliderPaths { get; } = [];
        /// <summary>
        /// Colliders on objects that cannot be switched off whole. Dress destroys these instead of
        /// parking them.
        /// </summary>
        public HashSet<string> LooseColliderPaths { get; } = [];
        /// <summary>
        /// Keeps the source's renderer beside its path, so Dress can copy that renderer's shared
        /// materials onto the renderer at the same path on a target.
        /// </summary>
        public List<(string Path, Renderer Renderer)> OtherRenderers { get; } = [];
        public List<string> OtherRendererNames { get; } = [];
        public List<string> ColliderNames { get; } = [];
        public List<string> ChildNames { get; } = [];
        /// <summary>
        /// The distinct non-null shared materials of the model renderers, in the order they were
        /// first seen.
        /// </summary>
        public List<Material> Materials { get; } = [];
        /// <summary>
        /// When no model renderer has a mesh, the bounds stay a zero-size box at the origin.
        /// </summary>
        public Bounds3 Bounds { get; private set; } = Bounds3.Around(Vec3.Zero);

        /// <summary>
        /// Labels each path with what Dress does to it: parked paths have their whole object
        /// deactivated, and the others only have their renderer disabled. For example, ["Body", ""]
        /// with Body parked gives "Body parked, (root) disabled".
        /// </summary>
        public string Describe(IEnumerable<string> paths)
        {
            List<string> parts = [];
            foreach (string path in paths)
            {
                parts.Add((path.Length == 0 ? "(root)" : path) + " " + (ParkPaths.Contains(path) ? "parked" : "disabled"));
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// A single pass over renderers sorts each one into model, other or other-look. A second
        /// pass over colliders sorts each one into parked or loose. Both passes include inactive
        /// objects, then filter them with ActiveUnder.
        /// </summary>
        public static SourceSurvey Of(Item source, bool hideOtherLooks)
        {
            SourceSurvey survey = new();
            Transform root = source.transform;
            // Both layers start as the root's layer. They are overwritten by the first model
            // renderer and by the first active collider when those exist.
            survey.ModelLayer = source.gameObject.layer;
            survey.ColliderLayer = source.gameObject.layer;

            foreach (Transform child in root)
            {
                survey.ChildNames.Add(child.name);
            }

            // A plain name with no slash makes Transform.Find search only the root's direct
            // children.
            Transform? hand = root.Find("Hand_R");
            if (hand is not null)
            {
                survey.RightHand = FromUnity(hand.localPosition);
            }

            Matrix4x4 toRoot = root.worldToLocalMatrix;
            Bounds3? bounds = null;
            // The true argument includes inactive renderers. They are then sorted as not shown and
            // end up among the other renderers.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Every renderer found here lies under the root, so PathOf returns a path; an
                // empty path means the renderer sits on the root.
                string path = PathOf(renderer.transform, root) ?? "";
                // A renderer counts as shown only if it is enabled and every object from it up to
                // the root is active.
                bool shown = renderer.enabled && ActiveUnder(renderer.transform, root);
                bool isMesh = renderer is MeshRenderer || renderer is SkinnedMeshRenderer;

                if (!isMesh)
                {
                    // Renderers that are neither MeshRenderer nor SkinnedMeshRenderer never join
                    // the model. With hideOtherLooks, the shown ones are queued to be hidden,
                    // except particle systems and anything using the character shader.
                    if (hideOtherLooks && shown && renderer is not ParticleSystemRenderer &&
                        !UsesShader(renderer, CharacterShaderName))
                    {
                        survey.OtherLookPaths.Add(path);
                    }
                }
                else if (!shown || !UsesItemShader(renderer))
                {
                    // Mesh renderers that are hidden, or that have no W/Peak_ material at all, are
                    // kept as other renderers. Renderers using the character shader land here too,
                    // and they are left visible.
                    survey.OtherRenderers.Add((path, renderer));
                    survey.OtherRendererNames.Add(renderer.name);
                    if (hideOtherLooks && shown && !UsesShader(renderer, CharacterShaderName))
                    {
                        survey.OtherLookPaths.Add(path);
                    }
                }
                else
                {
                    // What remains is a shown mesh renderer with at least one item-shader
                    // material. This is the look the model replaces.
                    survey.ModelRendererPaths.Add(path);
                    if (survey.FirstModelRenderer == null)
                    {
                        survey.FirstModelRenderer = renderer;
                        survey.ModelLayer = renderer.gameObject.layer;
                    }

                    // Renderers use the default rendererIsModel of true, so their own MeshRenderer
                    // does not stop them from being parked.
                    if (Parkable(renderer.transform, root))
                    {
                        survey.ParkPaths.Add(path);
                    }

                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (material != null && !survey.Materials.Contains(material))
                        {
                            survey.Materials.Add(material);
                        }
                    }

                    // A skinned renderer carries its own mesh. A mesh renderer needs a MeshFilter.
                    // Without either, the renderer adds nothing to the bounds.
                    Mesh? mesh = renderer is SkinnedMeshRenderer skinned
                        ? skinned.sharedMesh
                        : renderer.TryGetComponent(out MeshFilter? filter) ? filter.sharedMesh : null;
                    if (mesh != null)
                    {
                        // The mesh's box corners, taken into the root's space.
                        Matrix4x4 toSource = toRoot * renderer.transform.localToWorldMatrix;
                        // toSource maps the renderer's local space through world space into the
                        // root's local space, so bounds from nested or rotated children land in
                        // one frame.
                        UnityEngine.Bounds local = mesh.bounds;
                        // Bits 0, 1 and 2 of the corner choose minus or plus extent on x, y and z.
                        // Corner 5 (binary 101), for example, is (+x, −y, +z).
                        for (int corner = 0; corner < 8; corner++)
                        {
                            Vector3 point = local.center + Vector3.Scale(local.extents, new Vector3(
                                (corner & 1) == 0 ? -1f : 1f,
                                (corner & 2) == 0 ? -1f : 1f,
                                (corner & 4) == 0 ? -1f : 1f));
                            Vec3 placed = FromUnity(toSource.MultiplyPoint3x4(point));
                            // The first corner starts the box and later corners grow it. The box
                            // is aligned to the root's axes, so a rotated child contributes a box
                            // larger than its mesh.
                            bounds = bounds.HasValue ? bounds.Value.Encapsulate(placed) : Bounds3.Around(placed);
                        }
                    }
                }
            }

            if (bounds.HasValue)
            {
                survey.Bounds = bounds.Value;
            }

            // PickBase runs only after every model material has been collected.
            survey.BaseMaterial = PickBase(survey.Materials);

            bool seenCollider = false;
            // Inactive colliders are skipped through ActiveUnder, so a switched-off collider is
            // neither parked nor destroyed.
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                if (!ActiveUnder(collider.transform, root))
                {
                    continue;
                }

                string path = PathOf(collider.transform, root) ?? "";
                if (!survey.ColliderPaths.Contains(path))
                {
                    survey.ColliderPaths.Add(path);
                }

                // Passing whether this path is also a model renderer matters. An object whose mesh
                // renderer is not part of the model, such as one using the character shader, can't
                // be parked without hiding that renderer, so its collider becomes loose and is
                // destroyed.
                bool parked = Parkable(collider.transform, root, survey.ModelRendererPaths.Contains(path));
                if (parked)
                {
                    survey.ParkPaths.Add(path);
                }
                else
                {
                    survey.LooseColliderPaths.Add(path);
                }

                survey.ColliderNames.Add(
                    $"{collider.GetType().Name} on {(path.Length == 0 ? "(root)" : path)} {(parked ? "parked" : "destroyed")}");

                // Only the first active collider in GetComponentsInChildren order supplies the
                // layer and physics material copied onto the model's collider.
                if (!seenCollider)
                {
                    seenCollider = true;
                    survey.ColliderLayer = collider.gameObject.layer;
                    survey.PhysicsMaterial = collider.sharedMaterial;
                }
            }

            return survey;
        }

        /// <summary>The standard item material if there is one, else the first that is not glass.</summary>
        private static Material? PickBase(List<Material> materials)
        {
            // The first pass looks for the exact standard item shader. The second takes the first
            // material whose shader name does not contain "Glass" in any case. Null means every
            // material is glass-shaded or there are none, and BuildMaterials then makes a fresh
            // material.
            foreach (Material material in materials)
            {
                if (material.shader != null && material.shader.name == BaseShaderName)
                {
                    return material;
                }
            }

            foreach (Material material in materials)
            {
                if (material.shader != null &&
                    !material.shader.name.Contains("Glass", StringComparison.OrdinalIgnoreCase))
                {
                    return material;
                }
            }

            return null;
        }

        private static bool UsesShader(Renderer renderer, string shaderName)
        {
            // An exact name match on any slot is enough. Null materials or shaders are skipped
            // rather than treated as a mismatch.
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material != null && material.shader != null && material.shader.name == shaderName)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool UsesItemShader(Renderer renderer)
        {
            // One slot with a W/Peak_ shader is enough to make the renderer count as part of the
            // model, even if its other slots use other shaders.
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material != null && material.shader != null &&
                    material.shader.name.StartsWith(ItemShaderPrefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether the object can be switched off whole: not the root, no children, not a grip
        /// point, and nothing on it but a transform, mesh filter, colliders and, where the
        /// renderer is part of the model, its renderer.
        /// </summary>
        private static bool Parkable(Transform transform, Transform root, bool rendererIsModel = true)
        {
            // The root, any object with children, and the hand points are never parked, because
            // deactivating them would also take their children or grip points with them.
            if (transform == root || transform.childCount > 0 ||
                transform.name == "Hand_R" || transform.name == "Hand_L")
            {
                return false;
            }

            // Any other component, for example a script or a light, makes the object unparkable,
            // because deactivating the object would switch that component off too.
            foreach (Component component in transform.GetComponents<Component>())
            {
                if (component is Transform || component is MeshFilter || component is Collider)
                {
                    continue;
                }

                if ((component is MeshRenderer || component is SkinnedMeshRenderer) && rendererIsModel)
                {
                    continue;
                }

                return false;
            }

            return true;
        }
    }

    /// <summary>Dresses the item with the named model, or says why it can't.</summary>
    /// <param name="untintHands">
    /// Copies the source's own materials back onto the item's other renderers.
    /// </param>
    public static void Apply(ClonedItem item, string name, bool untintHands = true)
    {
        // A null result means no model is defined under the name. The item is then left exactly as
        // it is and nothing is recorded.
        ItemModel? model = ItemModelCatalog.Create(name);
        if (model == null)
        {
            Plugin.Log.LogWarning($"Model {name}: no model is defined under that name, the item keeps its cloned look.");
            return;
        }

        // Reapplying to the same clone first undoes the previous dressing. That removes its
        // children from the targets and destroys its mesh, materials and icon before new ones are
        // built.
        int existing = Dressed.FindIndex(d => ReferenceEquals(d.Item, item));
        if (existing >= 0)
        {
            Undo(Dressed[existing]);
            Dressed.RemoveAt(existing);
        }

        Dressing? dressing = null;
        try
        {
            // The survey reads the untouched source, not the template. Its paths are then looked
            // up on each target, and any path a target lacks is skipped by the null checks in
            // Dress.
            SourceSurvey survey = SourceSurvey.Of(item.Source, model.Fit.HideOtherLooks);
            FittedModel fitted = ModelFitting.Fit(model, survey.Bounds, survey.RightHand);

            // Collects BuildMaterials' notes for the final log line.
            StringBuilder materials = new();
            dressing = new Dressing(item, model, survey, untintHands)
            {
                Mesh = BuildMesh(model.Name, fitted.Mesh),
                Materials = BuildMaterials(model, survey, materials),
                Collider = fitted.Collider,
                Placement = fitted.Placement
            };

            // Before the dressings: the icons are drawn from their own meshes.
            dressing.Icon = RenderIcon(model);
            // Targets puts the template first and then the live copies. That is why Count − 1 is
            // logged as the number of spawned copies dressed.
            List<(Item Target, bool Live)> targets = Targets(item);
            foreach ((Item target, bool live) in targets)
            {
                Dress(dressing, target, live);
            }

            // The dressing is recorded only after every target has been dressed. If a target
            // throws, the catch below undoes whatever was dressed so far instead.
            Dressed.Add(dressing);
            // Without a replacing texture, the inventory slots are matched by their prefab being
            // the template.
            ShowIconInInventory(item.Template, dressing.Icon);
            Plugin.Log.LogInfo(Describe(dressing, fitted, materials, targets.Count - 1));
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"Model {name}: could not be applied, the item keeps its cloned look.\n{exception}");
            // When the failure comes before the Dressing exists, there is nothing to undo. An undo
            // failure is caught on its own so it only logs.
            if (dressing != null)
            {
                try
                {
                    Undo(dressing);
                }
                catch (Exception undoException)
                {
                    Plugin.Log.LogWarning($"Model {name}: undoing the partial apply failed too.\n{undoException}");
                }
            }
        }
    }

    /// <summary>Keeps a held dressed item's rigidbody from colliding with characters.</summary>
    public static void AfterStateChanged(Item item, ItemState state)
    {
        // Set while held and cleared in any other state. The exclusion is also cleared in Undress.
        if (item == null || !IsDressed(item))
        {
            return;
        }

        // Only the Held state sets the exclusion; every other state clears it.
        ExcludeCharacterCollisions(item, exclude: state == ItemState.Held);
    }

    private static bool IsDressed(Item item)
    {
        // A linear scan over the recorded dressings that stops at the first match.
        foreach (Dressing dressing in Dressed)
        {
            if (dressing.Item.Is(item))
            {
                return true;
            }
        }

        return false;
    }

    private static void ExcludeCharacterCollisions(Item item, bool exclude)
    {
        // An item with no rigidbody has nothing to exclude.
        if (item.rig == null)
        {
            return;
        }

        // NameToLayer returns −1 when no layer is named Character, and then nothing changes.
        int character = LayerMask.NameToLayer("Character");
        if (character < 0)
        {
            return;
        }

        // For layer 9, bit is 512. OR sets only that bit, and AND with its complement clears only
        // it, so other excluded layers are kept and repeated calls change nothing more.
        int bit = 1 << character;
        item.rig.excludeLayers = exclude
            ? item.rig.excludeLayers | bit
            : item.rig.excludeLayers & ~bit;
    }

    /// <summary>The release's own undo: puts every dressed item back as the game made it.</summary>
    public static void Release()
    {
        // Each dressing is undone in its own try, so one failure does not stop the rest. The list
        // is cleared afterwards either way.
        foreach (Dressing dressing in Dressed)
        {
            try
            {
                Undo(dressing);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"Model {dressing.Model.Name}: release failed.\n{exception}");
            }
        }

        Dressed.Clear();
    }

    private static void Undo(Dressing dressing)
    {
        // Everything that touches the game's objects is skipped when they are gone. The mesh,
        // materials and icon made here are still destroyed below.
        Item template = dressing.Item.Template;

        // The game's objects may have gone already on a quit.
        if (template != null && dressing.Item.Source != null)
        {
            // Targets is computed again at this point, so it covers the live copies that exist now
            // rather than the ones present at apply time.
            foreach ((Item target, bool live) in Targets(dressing.Item))
            {
                Undress(dressing, target, live);
            }
            // This must follow the Undress calls. They have already put the source's icon back
            // into template.UIData.icon, which is then shown in every slot still displaying the
            // model's icon.
            ShowIconInInventory(template, template.UIData.icon, replacing: dressing.Icon);
        }

        // Object.Destroy is deferred to the end of the frame. Destroying a null icon is skipped by
        // DestroyAsset.
        DestroyAsset(dressing.Mesh);
        foreach (Material material in dressing.Materials)
        {
            DestroyAsset(material);
        }
        DestroyAsset(dressing.Icon);
    }

    /// <summary>
    /// The template, and, where the item is in the database, every live copy of it with the
    /// same item id.
    /// </summary>
    private static List<(Item Target, bool Live)> Targets(ClonedItem item)
    {
        // With no template, nothing is dressed or undressed, although Apply still records the
        // dressing.
        List<(Item, bool)> targets = [];
        if (item.Template == null)
        {
            return targets;
        }

        targets.Add((item.Template, false));

        if (item.InDatabase)
        {
            foreach (Item candidate in Item.ALL_ITEMS)
            {
                // Live copies are matched on item id alone, the template itself excluded.
                if (candidate != null && candidate != item.Template &&
                    candidate.itemID == item.Template.itemID)
                {
                    targets.Add((candidate, true));
                }
            }
        }

        return targets;
    }

    /// <summary>
    /// The order matters. Current visibility and collider state are read first. Then the source
    /// look is parked, hidden or destroyed, the model and collider children are built, the
    /// colliders are registered again, and finally grips, child points and icons are moved or
    /// swapped.
    /// </summary>
    private static void Dress(Dressing dressing, Item target, bool live)
    {
        SourceSurvey survey = dressing.Survey;
        Transform root = target.transform;
        // Leftovers of an earlier dressing are found by name as direct children of the root and
        // reused.
        Transform? existing = root.Find(ModelObjectName);
        Transform? ourCollider = root.Find(ColliderObjectName);

        // The model takes the target's current visibility: that of its existing model renderer, or
        // else that of the first active source model renderer. An item that is hidden stays
        // hidden.
        bool renderersEnabled;
        if (existing != null && existing.TryGetComponent(out MeshRenderer? modelRenderer))
            renderersEnabled = modelRenderer.enabled;
        else
            renderersEnabled = FirstModelRendererEnabled(survey, root);

        (bool sourceEnabled, bool sourceTrigger) = ColliderState(survey, root, ourCollider);

        if (live)
        {
            // Before any collider below is destroyed.
            UnregisterColliders(target);
        }

        // Deactivating a parked object switches off its renderer and colliders together.
        foreach (string path in survey.ParkPaths)
        {
            Transform? child = Find(root, path);
            child?.gameObject.SetActive(false);
        }

        // Model renderers whose objects can't be parked only have their first Renderer component
        // disabled.
        foreach (string path in survey.ModelRendererPaths)
        {
            if (!survey.ParkPaths.Contains(path))
            {
                Transform? child = Find(root, path);
                if (child is not null && child.TryGetComponent(out Renderer? renderer))
                    renderer.enabled = false;
            }
        }

        // This list is empty unless the model's fit asked for other looks to be hidden.
        foreach (string path in survey.OtherLookPaths)
        {
            Transform? child = Find(root, path);
            if (child is not null && child.TryGetComponent(out Renderer? renderer))
                renderer.enabled = false;
        }

        // Colliders that can't be parked with their object are destroyed.
        foreach (string path in survey.LooseColliderPaths)
        {
            Transform? child = Find(root, path);
            if (child is not null)
            {
                foreach (Collider loose in child.GetComponents<Collider>())
                {
                    // DestroyImmediate removes the colliders at once, so RegisterColliders later
                    // in this method no longer finds them. A deferred Destroy would still leave
                    // them present.
                    UnityEngine.Object.DestroyImmediate(loose);
                }
            }
        }

        if (dressing.UntintHands)
        {
            // The other renderers get the source's own materials back.
            foreach ((string path, Renderer renderer) in survey.OtherRenderers)
            {
                Transform? child = Find(root, path);
                if (child is not null && child.TryGetComponent(out Renderer? copy))
                {
                    // Puts back the source renderer's shared materials on the renderer at the same
                    // path of the target.
                    copy.sharedMaterials = renderer.sharedMaterials;
                }
            }
        }

        // A leftover model object is reused; otherwise a new one is made under the shared name,
        // which Undress and a later Dress look for.
        GameObject model = existing != null ? existing.gameObject : new GameObject(ModelObjectName);
        // The model is reset to the root's own frame, since the fitted mesh is already expressed
        // in the root's space. It is then made the root's first child.
        PlaceChild(model.transform, root);
        model.transform.SetSiblingIndex(0);
        model.layer = survey.ModelLayer;

        MeshFilter filter = GetOrAdd<MeshFilter>(model);
        // The mesh is swapped only when it differs. The old one is destroyed only if it carries
        // the asset prefix, so a mesh the game made is never destroyed here.
        if (filter.sharedMesh != dressing.Mesh)
        {
            DestroyStale(filter.sharedMesh);
            filter.sharedMesh = dressing.Mesh;
        }

        MeshRenderer meshRenderer = GetOrAdd<MeshRenderer>(model);
        // Earlier materials that are not part of this dressing are destroyed when they carry the
        // prefix. The current ones stay.
        foreach (Material material in meshRenderer.sharedMaterials)
        {
            if (Array.IndexOf(dressing.Materials, material) < 0)
            {
                DestroyStale(material);
            }
        }
        meshRenderer.sharedMaterials = dressing.Materials;

        // Drawn like the source's first model renderer.
        Renderer? sourceRenderer = survey.FirstModelRenderer;
        if (sourceRenderer is not null)
        {
            meshRenderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
            meshRenderer.receiveShadows = sourceRenderer.receiveShadows;
            meshRenderer.renderingLayerMask = sourceRenderer.renderingLayerMask;
            meshRenderer.lightProbeUsage = sourceRenderer.lightProbeUsage;
            meshRenderer.reflectionProbeUsage = sourceRenderer.reflectionProbeUsage;
        }
        // Applied after the settings copy, using the visibility read at the start.
        meshRenderer.enabled = renderersEnabled;

        GameObject collider = ourCollider != null ? ourCollider.gameObject : new GameObject(ColliderObjectName);
        PlaceChild(collider.transform, root);
        collider.layer = survey.ColliderLayer;

        ColliderSpec spec = dressing.Collider;
        // Colliders of the wrong shape are removed immediately, so GetOrAdd finds only the right
        // type. For example, a spec that changed from capsule to box drops the old
        // CapsuleCollider.
        foreach (Collider existingCollider in collider.GetComponents<Collider>())
        {
            if (spec.Shape == ColliderShape.Box ? existingCollider is not BoxCollider : existingCollider is not CapsuleCollider)
            {
                UnityEngine.Object.DestroyImmediate(existingCollider);
            }
        }

        Collider dressed;
        if (spec.Shape == ColliderShape.Box)
        {
            BoxCollider box = GetOrAdd<BoxCollider>(collider);
            box.center = ToUnity(spec.Centre);
            box.size = ToUnity(spec.Size);
            dressed = box;
        }
        else
        {
            CapsuleCollider capsule = GetOrAdd<CapsuleCollider>(collider);
            capsule.center = ToUnity(spec.Centre);
            // Unity reads a capsule's direction as 0 for x, 1 for y and 2 for z.
            capsule.direction = spec.Axis;
            capsule.radius = spec.Radius;
            capsule.height = spec.Height;
            dressed = capsule;
        }

        // The collider takes the source's physics material and the enabled and trigger state read
        // before the source colliders went off.
        dressed.sharedMaterial = survey.PhysicsMaterial;
        dressed.enabled = sourceEnabled;
        dressed.isTrigger = sourceTrigger;

        if (live)
        {
            // Registration runs after the loose colliders are gone and the new one exists, so the
            // item's collider list and the game's lookup match what is on the object now.
            RegisterColliders(target);
            target.mainRenderer = meshRenderer;

            // An item that is already held when dressed gets the exclusion now, because
            // AfterStateChanged runs only when the state changes.
            if (target.itemState == ItemState.Held)
            {
                ExcludeCharacterCollisions(target, exclude: true);
            }
        }

        // Grip points and child points follow the model.
        ModelFit modelFit = dressing.Model.Fit;
        // SetGrip does nothing for a grip the fit leaves null, so that hand keeps its pose.
        SetGrip(root, "Hand_R", modelFit.GripRight);
        SetGrip(root, "Hand_L", modelFit.GripLeft);

        foreach (ChildPoint child in modelFit.ChildPoints)
        {
            Transform? point = Find(root, child.Path);
            if (point is not null && point != root)
            {
                // Placement.Point maps a model-space point into the root's space, and
                // TransformPoint turns it into the world position being set. The point != root
                // guard stops an empty path from moving the item itself.
                point.position = root.TransformPoint(ToUnity(dressing.Placement.Point(child.Point)));
            }
        }

        if (dressing.Icon != null)
        {
            target.UIData.icon = dressing.Icon;
            // The alternate icon is replaced only where the item uses an alternate or colour-blind
            // icon.
            if (target.UIData.hasAltIcon || target.UIData.hasColorBlindIcon)
            {
                target.UIData.altIcon = dressing.Icon;
            }
        }
    }

    /// <summary>
    /// Mirrors Dress. State is read from the model's children first, the source look is brought
    /// back, the model's children are removed, colliders are registered again, and then child
    /// points, grips and icons are restored from the source.
    /// </summary>
    private static void Undress(Dressing dressing, Item target, bool live)
    {
        SourceSurvey survey = dressing.Survey;
        Transform root = target.transform;
        Transform? ours = root.Find(ModelObjectName);
        Transform? ourCollider = root.Find(ColliderObjectName);

        // With no model renderer left, the source's renderers come back visible.
        bool renderersEnabled;
        if (ours != null && ours.TryGetComponent(out MeshRenderer? renderer))
            renderersEnabled = renderer.enabled;
        else
            renderersEnabled = true;

        // With no collider of ours, the source's colliders come back enabled and solid.
        bool sourceEnabled, sourceTrigger;
        if (ourCollider != null && ourCollider.TryGetComponent(out Collider? collider))
            (sourceEnabled, sourceTrigger) = (collider.enabled, collider.isTrigger);
        else
            (sourceEnabled, sourceTrigger) = (true, false);

        if (live)
        {
            UnregisterColliders(target);
        }

        // On a live copy that still has our collider, that collider is kept, and the reactivated
        // source colliders are left disabled. On the template, the source colliders take our
        // collider's state and ours is removed below when any other collider remains.
        bool keepOurCollider = live && ourCollider != null;

        foreach (string path in survey.ParkPaths)
        {
            Transform? child = Find(root, path);
            if (child is not null)
            {
                // Reactivating a parked object also switches its renderer on. The model renderer
                // loop below then sets that renderer to the carried-over visibility.
                child.gameObject.SetActive(true);
                foreach (Collider sourceCollider in child.GetComponents<Collider>())
                {
                    sourceCollider.enabled = sourceEnabled && !keepOurCollider;
                    sourceCollider.isTrigger = sourceTrigger;
                }
            }
        }

        // Covers parked and unparked model renderers alike, so every one of them ends with the
        // same visibility.
        foreach (string path in survey.ModelRendererPaths)
        {
            Transform? child = Find(root, path);
            if (child is not null && child.TryGetComponent(out Renderer? modelRenderer))
                modelRenderer.enabled = renderersEnabled;
        }

        foreach (string path in survey.OtherLookPaths)
        {
            Transform? child = Find(root, path);
            if (child is not null && child.TryGetComponent(out Renderer? lookRenderer))
                lookRenderer.enabled = renderersEnabled;
        }

        if (ours != null)
        {
            // Stale materials not in the current dressing are destroyed with the object.
            if (ours.TryGetComponent(out MeshRenderer? ourRenderer))
            {
                foreach (Material made in ourRenderer.sharedMaterials)
                {
                    if (Array.IndexOf(dressing.Materials, made) < 0)
                    {
                        DestroyStale(made);
                    }
                }
            }

            // DestroyImmediate removes the model at once, so RegisterColliders and
            // FirstMeshRenderer below do not see it.
            UnityEngine.Object.DestroyImmediate(ours.gameObject);

            // On live copies, the cooking component's setup flag is cleared whenever the model
            // object was removed.
            if (live && target.cooking != null)
            {
                target.cooking.setup = false;
            }
        }

        // Ours is kept where it would be the only collider left.
        if (!keepOurCollider && ourCollider != null && CountColliders(root, except: ourCollider) > 0)
        {
            UnityEngine.Object.DestroyImmediate(ourCollider.gameObject);
        }

        if (live)
        {
            RegisterColliders(target);
            // The main renderer falls back to the first active mesh renderer now that the model is
            // gone.
            target.mainRenderer = FirstMeshRenderer(root);

            if (target.itemState == ItemState.Held)
            {
                ExcludeCharacterCollisions(target, exclude: false);
            }
        }

        ModelFit modelFit = dressing.Model.Fit;
        // Undo calls this only while the source still exists. Each child point and grip is copied
        // back from the same path on the source.
        Transform source = dressing.Item.Source.transform;
        foreach (ChildPoint child in modelFit.ChildPoints)
        {
            Transform? point = Find(root, child.Path);
            if (point is not null && point != root)
            {
                Transform? original = Find(source, child.Path);
                if (original is not null)
                {
                    point.localPosition = original.localPosition;
                }
            }
        }

        // Grips are restored only for the hands whose pose the fit had changed.
        if (modelFit.GripRight != null)
        {
            RestoreGrip(root, source, "Hand_R");
        }

        if (modelFit.GripLeft != null)
        {
            RestoreGrip(root, source, "Hand_L");
        }

        // The source's icons go back wherever the model's still shows.
        Item.ItemUIData icons = dressing.Item.Source.UIData;
        // An icon is reset only while it is still the model's, so an icon changed since the
        // dressing is left in place.
        if (target.UIData.icon == dressing.Icon)
        {
            target.UIData.icon = icons.icon;
        }

        if (target.UIData.altIcon == dressing.Icon)
        {
            target.UIData.altIcon = icons.altIcon;
        }
    }

    private static Mesh BuildMesh(string name, ModelMesh model)
    {
        // Normals are read at the same indices as positions, one per vertex.
        int n = model.Positions.Count;
        List<Vector3> positions = new(n);
        List<Vector3> normals = new(n);
        List<Color32> colours = new(n);
        for (int i = 0; i < n; i++)
        {
            positions.Add(ToUnity(model.Positions[i]));
            normals.Add(ToUnity(model.Normals[i]));

            // Kept white: the materials carry the colour.
            colours.Add(new Color32(255, 255, 255, 255));
        }

        // The prefix lets DestroyStale recognise this mesh later as one made here.
        Mesh mesh = new() { name = AssetPrefix + name };
        mesh.SetVertices(positions);
        mesh.SetNormals(normals);
        mesh.SetColors(colours);

        // One submesh per group.
        mesh.subMeshCount = model.GroupCount;
        for (int group = 0; group < model.GroupCount; group++)
        {
            // Each group's indices are copied into an int[] for SetTriangles. Per-submesh bounds
            // are skipped, and the bounds are computed once after all groups are set.
            IReadOnlyList<int> triangles = model.Triangles(group);
            int[] converted = new int[triangles.Count];
            for (int i = 0; i < converted.Length; i++)
                converted[i] = triangles[i];
            mesh.SetTriangles(converted, group, calculateBounds: false);
        }

        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// One copy of a source material per group, the hinted one or else the base, recoloured
    /// and with its colour textures cleared. Without a base material a new one is made from
    /// the standard item shader.
    /// </summary>
    private static Material[] BuildMaterials(ItemModel model, SourceSurvey survey, StringBuilder log)
    {
        // The surveyed base is the copy source. When there is none, a temporary material is made
        // from the standard shader.
        Material? basis = survey.BaseMaterial;
        Material? created = null;
        if (basis == null)
        {
            // Shader.Find returns null when the shader is not loaded. The throw then lands in
            // Apply's catch, and the item keeps its cloned look.
            Shader? shader = Shader.Find(BaseShaderName);
            if (shader == null)
            {
                throw new InvalidOperationException(
                    $"The source has no {ItemShaderPrefix}* material and {BaseShaderName} is not loaded.");
            }

            // The temporary material only serves as a copy source and is destroyed at the end, so
            // the returned array never includes it.
            basis = created = new Material(shader);
            log.Append($"base material: new {BaseShaderName}");
        }
        else
        {
            log.Append($"base material: {basis.name} <{basis.shader.name}>");
        }

        // One material per model group, in the same order as model.Groups.
        Material[] materials = new Material[model.Groups.Count];
        for (int i = 0; i < materials.Length; i++)
        {
            ModelGroup group = model.Groups[i];
            // A hinted source material is used when the source has one; otherwise the base is
            // used.
            Material? match = FindHinted(survey.Materials, group.MaterialHint) ?? basis;

            // Copied so the source's shared material is never recoloured. The prefixed name lets
            // DestroyStale remove it later.
            Material copy = new(match);
            copy.name = AssetPrefix + model.Name + "." + group.Name;
            Recolour(copy, group.Colour);
            string dropped = ClearColourTextures(copy);

            // Logged for the first group and for any not made from the base.
            if (i == 0 || match != basis)
            {
                log.Append($"; {group.Name} from {match.name}, textures [{dropped}]");
            }
            materials[i] = copy;
        }

        if (created != null)
        {
            UnityEngine.Object.Destroy(created);
        }

        return materials;
    }

    /// <summary>The source material with the hinted one's name or shader, if the source has it.</summary>
    private static Material? FindHinted(List<Material> materials, string? hint)
    {
        if (string.IsNullOrEmpty(hint))
        {
            return null;
        }

        foreach (Material material in materials)
        {
            // A case-insensitive substring of either the material's name or its shader's name. The
            // first match in survey order wins. For example, the hint "glass" matches a shader
            // named "W/Peak_Glass".
            if (material.name.Contains(hint, StringComparison.OrdinalIgnoreCase) ||
                material.shader.name.Contains(hint, StringComparison.OrdinalIgnoreCase))
            {
                return material;
            }
        }

        return null;
    }

    /// <summary>
    /// Repaints a copy of one of the source's own materials. Metallic and specular are zeroed,
    /// smoothness set, and the detail colours made transparent. The colour goes on the tint,
    /// with the base colour turned white behind it; where there is no tint it goes on
    /// <c>_BaseColor</c>, or else <c>_Color</c>.
    /// </summary>
    internal static void Recolour(Material material, Rgb colour)
    {
        // Metallic and specular are zeroed and smoothness is set to 0.2, giving the model a
        // uniform matte finish whatever the copied material had.
        if (material.HasProperty(MetallicProperty))
        {
            material.SetFloat(MetallicProperty, 0f);
        }

        if (material.HasProperty(SmoothnessProperty))
        {
            material.SetFloat(SmoothnessProperty, ModelSmoothness);
        }

        if (material.HasProperty(SpecularProperty))
        {
            material.SetFloat(SpecularProperty, 0f);
        }

        foreach (int detail in DetailColourProperties)
        {
            if (material.HasProperty(detail))
            {
                // Only the alpha is zeroed, so the detail colour's RGB stays while tinting
                // nothing.
                Color masked = material.GetColor(detail);
                masked.a = 0f;
                material.SetColor(detail, masked);
            }
        }

        // The colour's R, G and B go straight into the Color, with full alpha.
        Color painted = new(colour.R, colour.G, colour.B, 1f);

        // With a tint property, the base colour becomes white so the tint alone gives the colour.
        // A tint whose alpha was 0.5, for example, receives (R, G, B, 0.5).
        if (material.HasProperty(TintProperty))
        {
            // The tint's own alpha is kept.
            painted.a = material.GetColor(TintProperty).a;
            material.SetColor(TintProperty, painted);

            if (material.HasProperty(BaseColorProperty))
            {
                material.SetColor(BaseColorProperty, Color.white);
            }
        }
        else if (material.HasProperty(BaseColorProperty))
        {
            material.SetColor(BaseColorProperty, painted);
        }
        else if (material.HasProperty(ColorProperty))
        {
            material.SetColor(ColorProperty, painted);
        }
    }

    /// <summary>
    /// Drops normal and bump maps, turns colour textures white and keeps the rest, returning
    /// what was done to each.
    /// </summary>
    private static string ClearColourTextures(Material material)
    {
        // Property names are compared in lower case, and slots without a texture are skipped and
        // not noted.
        List<string> notes = [];
        foreach (string property in material.GetTexturePropertyNames())
        {
            Texture? texture = material.GetTexture(property);
            if (texture == null)
            {
                continue;
            }

            string name = property.ToLowerInvariant();
            // The normal and bump check comes first, so a name matching both lists, such as
            // "_BaseNormal", is dropped rather than whitened.
            if (name.Contains("normal") || name.Contains("bump"))
            {
                material.SetTexture(property, null);
                notes.Add($"{property}={texture.name} dropped");
            }
            else if (name.Contains("base") || name.Contains("main") || name.Contains("albedo") ||
                     name.Contains("diffuse") || name.Contains("color") || name.Contains("colour") ||
                     name == "_texture")
            {
                // Texture2D.whiteTexture is Unity's built-in white texture, shared and not copied.
                material.SetTexture(property, Texture2D.whiteTexture);
                notes.Add($"{property}={texture.name} white");
            }
            else
            {
                notes.Add($"{property}={texture.name} kept");
            }
        }

        return string.Join(", ", notes);
    }

    /// <summary>Draws the model's icon, or returns null if it can't be drawn.</summary>
    private static Texture2D? RenderIcon(ItemModel model)
    {
        try
        {
            // The raster is raw RGBA32 bytes for a square IconSize by IconSize image, which is
            // what SetPixelData expects at mip level 0.
            byte[] raster = IconRaster.Render(model.Mesh, model.Colours, model.Fit.IconRotation, IconSize);

            Texture2D icon = new(IconSize, IconSize, TextureFormat.RGBA32, mipChain: true)
            {
                name = AssetPrefix + model.Name + ".Icon",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            icon.SetPixelData(raster, mipLevel: 0);
            // Mipmaps are built from level 0, and the CPU-side copy is released, so the icon can't
            // be read back afterwards.
            icon.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return icon;
        }
        catch (Exception exception)
        {
            // A failure here only costs the icon: Apply carries on with a null icon.
            Plugin.Log.LogWarning($"Model {model.Name}: icon could not be drawn, the item keeps its cloned icon.\n{exception}");
            return null;
        }
    }

    /// <summary>
    /// Sets the icon on the inventory slots showing the template, or, with
    /// <paramref name="replacing"/>, on those showing that texture.
    /// </summary>
    private static void ShowIconInInventory(Item template, Texture2D? icon, Texture2D? replacing = null)
    {
        if (icon == null)
        {
            return;
        }

        // Inactive slots are included, so hidden inventory panels are updated too.
        foreach (InventoryItemUI slot in UnityEngine.Object.FindObjectsByType<InventoryItemUI>(
            FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Slots are matched in one of two ways: by the texture being replaced when undoing, or
            // by the slot's prefab being the template when applying.
            if (slot.icon != null &&
                (replacing != null ? slot.icon.texture == replacing : slot._itemPrefab == template))
            {
                slot.icon.texture = icon;
            }
        }
    }

    /// <summary>Whether the first model renderer on an active object is drawn; true if there is none.</summary>
    private static bool FirstModelRendererEnabled(SourceSurvey survey, Transform root)
    {
        foreach (string path in survey.ModelRendererPaths)
        {
            Transform? child = Find(root, path);
            // Only the object's own activeSelf is checked here, not its parents.
            if (child is not null && child.gameObject.activeSelf &&
                child.TryGetComponent(out Renderer? renderer))
            {
                return renderer.enabled;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether and how the collider is on: ours if there is one, else the first of the source's
    /// on an active object, else enabled and solid.
    /// </summary>
    private static (bool Enabled, bool Trigger) ColliderState(SourceSurvey survey, Transform root, Transform? ours)
    {
        if (ours != null && ours.TryGetComponent(out Collider? ourCollider))
        {
            return (ourCollider.enabled, ourCollider.isTrigger);
        }

        foreach (string path in survey.ColliderPaths)
        {
            Transform? child = Find(root, path);
            // As in FirstModelRendererEnabled, only the object's own activeSelf is checked, and
            // ColliderPaths' first-seen order decides which collider wins.
            if (child is not null && child.gameObject.activeSelf &&
                child.TryGetComponent(out Collider? collider))
            {
                return (collider.enabled, collider.isTrigger);
            }
        }

        return (true, false);
    }

    /// <summary>Forgets this item's colliders in the game's collider lookup.</summary>
    private static void UnregisterColliders(Item item)
    {
        if (item.colliders == null)
        {
            return;
        }

        foreach (Collider collider in item.colliders)
        {
            // "is not null" is a plain reference check, so colliders Unity has already destroyed
            // are still removed from the lookup.
            if (collider is not null)
            {
                Item.COLLIDER_TO_ITEM.Remove(collider);
            }
        }
    }

    /// <summary>Collects the colliders on active objects under the item and registers them with the game.</summary>
    private static void RegisterColliders(Item item)
    {
        List<Collider> colliders = [];
        Transform root = item.transform;
        foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
        {
            if (ActiveUnder(collider.transform, root))
            {
                colliders.Add(collider);
                // The indexer overwrites any existing entry for the collider.
                Item.COLLIDER_TO_ITEM[collider] = item;
            }
        }

        // Replaces the item's collider list with only the colliders that are active now.
        item.colliders = colliders.ToArray();
    }

    /// <summary>How many colliders on active objects under the root, besides the given one.</summary>
    private static int CountColliders(Transform root, Transform except)
    {
        int count = 0;
        foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
        {
            // Compares transforms, so every collider on the excepted object is left out of the
            // count.
            if (!ReferenceEquals(collider.transform, except) && ActiveUnder(collider.transform, root))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>The first mesh renderer on an active object under the root, else any renderer.</summary>
    private static Renderer? FirstMeshRenderer(Transform root)
    {
        foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (ActiveUnder(renderer.transform, root))
            {
                return renderer;
            }
        }

        // The fallback includes inactive objects and any renderer type, and returns null when
        // there is no renderer at all.
        return root.GetComponentInChildren<Renderer>(true);
    }

    private static void SetGrip(Transform root, string name, GripPose? pose)
    {
        if (pose == null)
        {
            return;
        }

        Transform? grip = root.Find(name);
        if (grip is not null)
        {
            grip.localPosition = ToUnity(pose.Value.Position);
            // The pose's angles are Euler degrees, applied through Quaternion.Euler.
            grip.localRotation = Quaternion.Euler(ToUnity(pose.Value.EulerDegrees));
        }
    }

    private static void RestoreGrip(Transform root, Transform sourceRoot, string name)
    {
        Transform? grip = root.Find(name), original = sourceRoot.Find(name);
        if (grip is not null && original is not null)
        {
            grip.localPosition = original.localPosition;
            grip.localRotation = original.localRotation;
        }
    }

    private static void PlaceChild(Transform child, Transform root)
    {
        // Parented without keeping its world position, then reset, so the child sits exactly at
        // the root's origin with no rotation and unit scale.
        child.SetParent(root, worldPositionStays: false);
        child.localPosition = Vector3.zero;
        child.localRotation = Quaternion.identity;
        child.localScale = Vector3.one;
    }

    private static void DestroyStale(UnityEngine.Object? asset)
    {
        // Only assets carrying the prefix are destroyed, so materials or meshes the game made are
        // never touched.
        if (asset != null && asset.name.StartsWith(AssetPrefix, StringComparison.Ordinal))
        {
            UnityEngine.Object.Destroy(asset);
        }
    }

    /// <summary>
    /// Destroys anything non-null, for assets known to have been made here.
    /// </summary>
    private static void DestroyAsset(UnityEngine.Object? asset)
    {
        if (asset != null)
        {
            UnityEngine.Object.Destroy(asset);
        }
    }

    private static T GetOrAdd<T>(GameObject gameObject) where T : Component
    {
        return gameObject.TryGetComponent(out T? existing) ? existing : gameObject.AddComponent<T>();
    }

    internal static Transform? Find(Transform? root, string path)
    {
        if (root == null || path == null)
        {
            return null;
        }

        // An empty path means the root itself. A path containing slashes is walked level by level
        // by Transform.Find.
        return path.Length == 0 ? root : root.Find(path);
    }

    private static bool ActiveUnder(Transform transform, Transform root)
    {
        // Walks from the transform upwards. The first inactive object gives false, and reaching
        // the root gives true. If the walk passes the top without meeting the root, the result is
        // also true.
        for (Transform? node = transform; node != null; node = node.parent)
        {
            if (!node.gameObject.activeSelf)
            {
                return false;
            }

            if (ReferenceEquals(node, root))
            {
                return true;
            }
        }

        return true;
    }

    /// <summary>Path-style name, '/'-joined below <paramref name="root"/>, or null if it isn't one.</summary>
    internal static string? PathOf(Transform target, Transform root)
    {
        if (target == null)
        {
            return null;
        }

        List<string> segments = [];
        // Names are gathered from the target upwards and reversed once the root is reached. For
        // root/Body/Mesh with target Mesh the result is "Body/Mesh"; for the root itself it is "".
        for (Transform? node = target; node != null; node = node.parent)
        {
            if (ReferenceEquals(node, root))
            {
                segments.Reverse();
                return string.Join("/", segments);
            }
            segments.Add(node.name);
        }

        // Reached only when the root is not an ancestor of the target.
        return null;
    }

    /// <summary>
    /// Component-wise copies between the model's vector type and Unity's.
    /// </summary>
    private static Vector3 ToUnity(Vec3 v) => new(v.X, v.Y, v.Z);
    private static Vec3 FromUnity(Vector3 v) => new(v.x, v.y, v.z);

    /// <summary>
    /// Builds a single log line covering the survey, the fit, the materials, the collider, the
    /// grips, the icon and the number of live copies dressed.
    /// </summary>
    private static string Describe(
            Dressing dressing, FittedModel fitted, StringBuilder materials, int liveCount)
    {
        SourceSurvey survey = dressing.Survey;
        ModelFit modelFit = dressing.Model.Fit;

        StringBuilder text = new();
        text.Append(FormattableString.Invariant(
            $"Model {dressing.Model.Name}: source {dressing.Item.Source.name} bounds {survey.Bounds}"));
        text.Append(FormattableString.Invariant(
            $"; model renderers [{survey.Describe(survey.ModelRendererPaths)}]"));
        text.Append(FormattableString.Invariant(
            $"; other renderers [{string.Join(", ", survey.OtherRendererNames)}]"));
        if (modelFit.HideOtherLooks)
        {
            text.Append(FormattableString.Invariant(
                $"; other looks hidden [{string.Join(", ", survey.OtherLookPaths)}]"));
        }

        if (modelFit.ChildPoints.Count > 0)
        {
            List<string> moved = [];
            foreach (ChildPoint child in modelFit.ChildPoints)
            {
                moved.Add(FormattableString.Invariant($"{child.Path} to {fitted.Placement.Point(child.Point)}"));
            }
            text.Append(FormattableString.Invariant($"; children moved [{string.Join(", ", moved)}]"));
        }
        text.Append(FormattableString.Invariant($"; colliders [{string.Join(", ", survey.ColliderNames)}]"));
        text.Append(FormattableString.Invariant($"; children [{string.Join(", ", survey.ChildNames)}]"));
        text.Append(FormattableString.Invariant($"; Hand_R {survey.RightHand?.ToString() ?? "none"}"));
        text.Append("; ").Append(materials);
        // The placement's X scale is reported as the applied scale, next to the fit's requested
        // Scale and whether that scale was relative to the source's longest side.
        text.Append(FormattableString.Invariant(
            $"; fit rotation {modelFit.Rotation}, scale {fitted.Placement.Scale.X:0.###} (Scale {modelFit.Scale:0.###}{(modelFit.MatchSourceSize ? " of the source's longest side" : " absolute")}), anchor {fitted.AnchorUsed}, offset {modelFit.Offset}"));
        text.Append(FormattableString.Invariant(
            $"; fitted bounds {fitted.Mesh.Bounds}; collider {fitted.Collider}"));
        text.Append(FormattableString.Invariant(
            $"; grips {(modelFit.GripRight == null && modelFit.GripLeft == null ? "unchanged" : "set")}"));
        text.Append(FormattableString.Invariant(
            $"; icon {(dressing.Icon != null ? $"{IconSize} px" : "kept from the clone")}"));
        text.Append(FormattableString.Invariant(
            $"; {fitted.Mesh.TriangleCount} triangles; template and {liveCount} spawned dressed."));
        return text.ToString();
    }
}
