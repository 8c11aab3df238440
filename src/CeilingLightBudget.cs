/*
 * Limits how many ceiling lights render by enabling only the nearest powered, active lights within
 * range of a viewer. The refresh runs on a timer in Update, and Configure can also trigger it
 * directly. Each refresh picks the closest candidates into a small sorted table, then switches
 * every light on or off to match that table. The lamp power controllers are looked up once per
 * light array and cached alongside it.
 */
using UnityEngine;

/// <summary>
/// Keeps ceiling lights cheap by rendering only the nearest few flames/lamps.
/// </summary>
[DisallowMultipleComponent]
public class CeilingLightBudget : MonoBehaviour
{
    /// <summary>
    /// RefreshBudget clamps this again to 1..16, so values set from code outside the inspector
    /// range are still bounded.
    /// </summary>
    [SerializeField, Range(1, 16)] private int maximumActiveLights = 8;
    /// <summary>
    /// Compared as a square against squared distances, so no square root is taken per light.
    /// </summary>
    [SerializeField, Min(5f)] private float activationDistance = 45f;
    [SerializeField, Min(0.1f)] private float refreshInterval = 0.35f;
    [SerializeField] private Light[] lights;
    [SerializeField] private Transform viewer;
    /// <summary>
    /// Holds light indices parallel to distances, sorted nearest first. A value of -1 marks a slot
    /// no light has filled.
    /// </summary>
    private int[] selected;
    private float[] distances;
    private float nextRefresh;
    /// <summary>
    /// Same length and order as lights, holding each light's parent PoweredCeilingLamp or null. It
    /// is rebuilt whenever the lengths differ.
    /// </summary>
    private PoweredCeilingLamp[] powerControllers;

    /// <summary>Number of lights enabled by the last refresh.</summary>
    public int ActiveLightCount { get; private set; }
    public int FixtureCount => lights != null ? lights.Length : 0;

    /// <summary>
    /// Clearing powerControllers forces the cache to be rebuilt for the new sources even if the
    /// array length is unchanged. The refresh then applies the new budget at once.
    /// </summary>
    public void Configure(Light[] sources, Transform cameraTransform)
    {
        lights = sources;
        powerControllers = null;
        viewer = cameraTransform;
        RefreshBudget();
    }

    /// <summary>
    /// Zeroing the timer makes the first Update after enabling refresh immediately.
    /// </summary>
    private void OnEnable() => nextRefresh = 0f;

    private void Update()
    {
        // Unscaled time keeps refreshes running while Time.timeScale is 0.
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + refreshInterval;
        RefreshBudget();
    }

    public void RefreshBudget()
    {
        // Falls back to the main camera when no viewer has been assigned.
        if (viewer == null && Camera.main != null) viewer = Camera.main.transform;
        if (lights == null || viewer == null) return;
        if (powerControllers == null || powerControllers.Length != lights.Length)
        {
            powerControllers = new PoweredCeilingLamp[lights.Length];
            for (int i = 0; i < lights.Length; i++)
                powerControllers[i] = lights[i] != null ? lights[i].GetComponentInParent<PoweredCeilingLamp>() : null;
        }

        int count = Mathf.Clamp(maximumActiveLights, 1, 16);
        if (selected == null || selected.Length != count)
        {
            selected = new int[count]; distances = new float[count];
        }
        for (int i = 0; i < count; i++) { selected[i] = -1; distances[i] = float.PositiveInfinity; }
        // For the default 45 this gives 2025, matching the squared distance computed per light.
        float maximumDistance = activationDistance * activationDistance;
        for (int i = 0; i < lights.Length; i++)
        {
            Light candidate = lights[i];
            // Inactive and unpowered lights are never candidates. A light with no power controller
            // counts as powered.
            if (candidate == null || !candidate.gameObject.activeInHierarchy) continue;
            if (powerControllers[i] != null && !powerControllers[i].IsPowered) continue;
            float distance = (candidate.transform.position - viewer.position).sqrMagnitude;
            if (distance > maximumDistance) continue;
            // Insertion into the sorted table. With count 3 and distances [4, 9, ∞], a new 6 lands
            // in slot 1 and shifts 9 to slot 2, giving [4, 6, 9]. A value pushed past the last
            // slot is dropped, and ties keep the earlier light.
            for (int slot = 0; slot < count; slot++)
            {
                if (distance >= distances[slot]) continue;
                for (int moved = count - 1; moved > slot; moved--)
                {
                    distances[moved] = distances[moved - 1];
                    selected[moved] = selected[moved - 1];
                }
                distances[slot] = distance; selected[slot] = i;
                break;
            }
        }
        ActiveLightCount = 0;
        // Every non-null light is set to match the table. Writing enabled only when it changes
        // avoids redundant property sets.
        for (int i = 0; i < lights.Length; i++)
        {
            if (lights[i] == null) continue;
            bool on = false;
            for (int slot = 0; slot < count; slot++)
                if (selected[slot] == i) { on = true; break; }
            if (lights[i].enabled != on) lights[i].enabled = on;
            if (on) ActiveLightCount++;
        }
    }

    /// <summary>
    /// All lights are left off while the component is disabled, until the next refresh after
    /// re-enabling.
    /// </summary>
    private void OnDisable()
    {
        if (lights == null) return;
        foreach (Light light in lights) if (light != null) light.enabled = false;
    }
}
