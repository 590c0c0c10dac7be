using System.Linq;
using UnityEngine;

namespace RavenScout;

/// <summary>
/// Decorates the roost building at prefab build time: a wooden post the raven perches on, and a frozen
/// raven figure on top.
/// </summary>
internal static class RoostModel
{
    // The post stands beside the chest and the raven sits on top of it.
    private const float PoleHeight = 2.2f;
    private const float PoleThickness = 0.2f;
    private const float BirdScale = 1f;

    private static readonly string[] s_poleCandidates = { "wood_pole2", "wood_pole", "wood_pole_log" };

    /// <summary>Adds the post and the roosting raven to a roost prefab.</summary>
    public static void Decorate(GameObject roost)
    {
        Bounds chest = LocalBounds(roost, roost.transform);
        Vector3? poleTop = AddPole(roost, chest);
        AddBird(roost, poleTop, chest);
    }

    /// <summary>
    /// Parents a wooden pole prefab under the roost with its scripts stripped off, scales it into a post
    /// and stands it beside the chest. Returns the top of the post, or null if no pole could be made.
    /// </summary>
    private static Vector3? AddPole(GameObject roost, Bounds chestBounds)
    {
        GameObject source = null;
        foreach (string name in s_poleCandidates)
        {
            source = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
            if (source)
            {
                Plugin.Log.LogInfo($"Roost post uses prefab '{name}'");
                break;
            }
        }

        if (!source)
        {
            Plugin.Log.LogWarning("No wooden pole prefab found; roost keeps the plain chest look.");
            return null;
        }

        // Use the pole's intact model if it has one, then strip its scripts so only the post is left.
        WearNTear wearNTear = source.GetComponent<WearNTear>();
        // When the pole has an intact model in m_new, that is copied instead of the whole prefab.
        GameObject post = Object.Instantiate(wearNTear && wearNTear.m_new ? wearNTear.m_new : source, roost.transform);
        post.name = "RavenScout_Pole";
        post.SetActive(true);
        // Scripts are destroyed immediately rather than deferred, since this runs at prefab build
        // time and the bounds measured next must see the post as it will stay.
        foreach (MonoBehaviour component in post.GetComponentsInChildren<MonoBehaviour>(true))
            Object.DestroyImmediate(component);
        // The transform is reset before measuring so the scale below is worked out from the
        // model's own size.
        post.transform.localPosition = Vector3.zero;
        post.transform.localRotation = Quaternion.identity;
        post.transform.localScale = Vector3.one;

        Bounds bounds = LocalBounds(post, roost.transform);
        if (bounds.size.y < 0.01f) { Object.DestroyImmediate(post); return null; }   // nothing renderable
        // The floor of 0.01 keeps a flat model from dividing by zero.
        float widest = Mathf.Max(bounds.size.x, bounds.size.z, 0.01f);
        // Girth scales the widest side to PoleThickness, e.g. a 0.4 wide model gets 0.2 / 0.4 =
        // 0.5 on both X and Z.
        float girth = PoleThickness / widest;
        // Height is scaled the same way, e.g. a 1.1 tall model gets 2.2 / 1.1 = 2 on Y.
        post.transform.localScale = new Vector3(girth, PoleHeight / bounds.size.y, girth);

        // Stand it beside the chest on its +X side, its foot level with the chest's base.
        bounds = LocalBounds(post, roost.transform);
        // The post's centre is put one half width plus a 0.05 gap past the chest's +X face, so the
        // two do not overlap.
        Vector3 target = new(chestBounds.max.x + bounds.extents.x + 0.05f - bounds.center.x,
                             chestBounds.min.y - bounds.min.y,
                             chestBounds.center.z - bounds.center.z);
        post.transform.localPosition += target;

        // Measured once more after the move, so the returned top matches where the post now
        // stands.
        bounds = LocalBounds(post, roost.transform);
        return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
    }

    /// <summary>
    /// Instantiates the perched-raven figure on top of the post (or the chest if there is no post),
    /// feet resting on it.
    /// </summary>
    private static void AddBird(GameObject roost, Vector3? poleTop, Bounds chest)
    {
        GameObject template = RavenFlight.PerchedTemplate;
        if (!template) return;

        GameObject bird = Object.Instantiate(template, roost.transform);
        bird.name = "RavenScout_PerchedRaven";
        bird.SetActive(true);
        bird.transform.localRotation = Quaternion.identity;
        bird.transform.localScale = template.transform.localScale * BirdScale;
        // Position is zeroed before measuring so the offset below is taken from the figure's own
        // bounds.
        bird.transform.localPosition = Vector3.zero;

        // Feet land on the cap.
        Bounds birdBounds = LocalBounds(bird, roost.transform);
        Vector3 top;
        if (poleTop is { } pole) top = pole;
        else
        {
            // The chest was measured before the figure was added, so the figure's own size isn't counted.
            top = new Vector3(chest.center.x, chest.max.y, chest.center.z);
        }
        // Shifting by the figure's centre and lowest point puts its feet exactly on the top point.
        bird.transform.localPosition = top - new Vector3(birdBounds.center.x, birdBounds.min.y, birdBounds.center.z);
    }

    /// <summary>
    /// Bounds of every visible mesh under <paramref name="part"/>, in <paramref name="space"/>'s local space.
    /// </summary>
    public static Bounds LocalBounds(GameObject part, Transform space)
    {
        // With no visible mesh, the default zero-size bounds at the origin is returned.
        Bounds bounds = default;
        bool any = false;
        var toSpace = space.worldToLocalMatrix;

        // Each mesh's eight bounding corners are carried into the target space, so rotated or
        // scaled parts still give a box that holds them.
        void Add(Mesh mesh, Transform t)
        {
            if (!mesh) return;
            Matrix4x4 toLocal = toSpace * t.localToWorldMatrix;
            Bounds b = mesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 p = toLocal.MultiplyPoint3x4(corner);
                if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                else bounds.Encapsulate(p);
            }
        }

        // Filters without a MeshRenderer draw nothing and are left out.
        foreach (MeshFilter filter in part.GetComponentsInChildren<MeshFilter>(true))
            if (filter.GetComponent<MeshRenderer>() && IsShown(filter.transform, part.transform))
                Add(filter.sharedMesh, filter.transform);
        foreach (SkinnedMeshRenderer smr in part.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (IsShown(smr.transform, part.transform))
                Add(smr.sharedMesh, smr.transform);
        return bounds;
    }

    /// <summary>
    /// Only activeSelf up to the root is checked, so the root's own active state and its parents do
    /// not matter; this lets inactive prefabs be measured.
    /// </summary>
    private static bool IsShown(Transform t, Transform root)
    {
        while (t && t != root)
        {
            if (!t.gameObject.activeSelf) return false;
            t = t.parent;
        }
        return true;
    }
}
