using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Darkness left by destroyed generators: lamps within a generator's blackout radius lose power and
/// enemies standing there see only half as far. Only the generators live now are read, so a
/// reloaded level starts fully lit.
/// </summary>
public static class GeneratorBlackout
{
    private static readonly List<GeneratorHealth> generators = new List<GeneratorHealth>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRegistry()
    {
        // Cleared on play, as PoweredCeilingLamp clears its own registry.
        generators.Clear();
    }

    internal static void Register(GeneratorHealth generator)
    {
        if (!generators.Contains(generator)) generators.Add(generator);
    }

    internal static void Unregister(GeneratorHealth generator) => generators.Remove(generator);

    public static bool IsDark(Vector3 position)
    {
        foreach (GeneratorHealth generator in generators)
        {
            if (generator == null || !generator.IsDead()) continue;
            float radius = generator.BlackoutRadius;
            if ((position - generator.transform.position).sqrMagnitude <= radius * radius) return true;
        }
        return false;
    }

    public static float VisibilityMultiplier(Vector3 position) => IsDark(position) ? 0.5f : 1f;
}
