/*
 * Switches a lamp's child Light and its renderers' emission according to GeneratorBlackout.IsDark
 * at the lamp's position. Enabled lamps register in a static list, and RefreshAll reapplies power
 * to each one. ApplyPower writes overrides only while the lamp is unpowered or after an earlier
 * override; when power returns it copies each renderer's emission back from its shared material
 * and clears the flag.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Потолочная лампа, зависящая от питания. Если GeneratorBlackout считает
/// точку обесточенной, выключаются Light-компонент и emission материалов.
/// Статический реестр позволяет обновить все лампы разом через RefreshAll.
/// </summary>
[DisallowMultipleComponent]
public class PoweredCeilingLamp : MonoBehaviour
{
    private static readonly List<PoweredCeilingLamp> lamps = new List<PoweredCeilingLamp>();

    private Light source;
    private Renderer[] renderers;
    private MaterialPropertyBlock block;
    private bool emissionOverride;

    public bool IsPowered => !GeneratorBlackout.IsDark(transform.position);

    /// <summary>
    /// Runs at play start before scenes load, so the static list begins empty even when static
    /// state survives between play sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRegistry()
    {
        lamps.Clear();
    }

    private void OnEnable()
    {
        source = GetComponentInChildren<Light>();
        renderers = GetComponentsInChildren<Renderer>();
        block = new MaterialPropertyBlock();
        if (!lamps.Contains(this)) lamps.Add(this);
        ApplyPower();
    }

    private void OnDisable()
    {
        lamps.Remove(this);
    }

    /// <summary> Перепроверить все плафоны — вызывать после изменения питания.</summary>
    public static void RefreshAll()
    {
        foreach (PoweredCeilingLamp lamp in lamps)
        {
            if (lamp != null) lamp.ApplyPower();
        }
    }

    private void ApplyPower()
    {
        bool powered = IsPowered;
        // A powered lamp with no earlier override has nothing to undo. A lamp that starts powered
        // therefore never touches its Light or property blocks.
        if (powered && !emissionOverride) return;
        if (source != null) source.enabled = powered;

        foreach (Renderer renderer in renderers)
        {
            renderer.GetPropertyBlock(block);
            var sharedMaterial = renderer.sharedMaterial;
            // When unpowered, or when the material lacks the property, the emission is set to
            // black; otherwise the material's own colour is restored.
            Color emission = powered && sharedMaterial != null && sharedMaterial.HasProperty("_EmissionColor")
                ? sharedMaterial.GetColor("_EmissionColor")
                : Color.black;
            block.SetColor("_EmissionColor", emission);
            renderer.SetPropertyBlock(block);
            block.Clear();
        }
        emissionOverride = !powered;
    }
}
