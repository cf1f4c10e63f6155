using UnityEngine;

namespace HighSeatPlus.Meshes;

// One detail distance factor for every combined group, taken from the LOD bias and the
// camera's field of view and read again at most once a second.
internal static class GroupLod
{
    /// <summary>
    /// K is recomputed at most this often, except while it is still 0.
    /// </summary>
    private const float CheckSeconds = 1f;

    // Changes smaller than this share of K are ignored.
    private const float ChangeShare = 0.02f;

    private const float DefaultFov = 65f;
    private const float MinHeight = 0.00001f;
    private const float MinFactor = 0.01f;
    private const float MinReach = 1f;
    private static float _nextCheck;

    public static float K { get; private set; }

    public static bool Refresh(float now)
    {
        if (K > 0f && now < _nextCheck)
        {
            return false;
        }
        _nextCheck = now + CheckSeconds;
        Camera camera = Utils.GetMainCamera();
        float fov = camera != null ? camera.fieldOfView : DefaultFov;
        // Example: lodBias 1 and a 65° field of view give 1 / (2 × tan 32.5°) ≈ 1 / 1.274 ≈ 0.785.
        float current = QualitySettings.lodBias / (2f * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad));
        // At K 0.785, a new value within 0.0157 of it keeps the old K, so small changes do not
        // trigger rebuilds.
        if (K > 0f && Mathf.Abs(current - K) <= K * ChangeShare)
        {
            return false;
        }
        // The first computation, while K is 0, reports no change. Only a later shift beyond 2%
        // returns true.
        bool changed = K > 0f;
        K = Mathf.Max(current, MinFactor);
        return changed;
    }

    public static void Fill(LOD[] lods, float detail, float cull, float radius)
    {
        // Example: radius 4 at K 0.8 adds 5 to both the detail and the cull distance.
        float reach = radius / Mathf.Max(K, MinFactor);
        if (lods.Length == 1)
        {
            lods[0].screenRelativeTransitionHeight = Height(cull + reach, 1f);
            return;
        }
        float low = Height(detail + reach, 1f);
        lods[0].screenRelativeTransitionHeight = low;
        lods[1].screenRelativeTransitionHeight = Height(cull + reach, low);
    }

    public static void Reset()
    {
        K = 0f;
        _nextCheck = 0f;
    }

    // The height for a reach, held strictly below the level above's height.
    private static float Height(float reach, float below)
    {
        float height = Mathf.Clamp(1f / Mathf.Max(reach, MinReach), MinHeight, 1f);
        // Heights must fall level by level, so a height that would reach the level above is pushed
        // just under it.
        return height >= below ? below * 0.999f : height;
    }
}
