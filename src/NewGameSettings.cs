/*
 * Holds the chosen difficulty and ability as static state and derives gameplay multipliers from
 * them on every read, so the values follow Select immediately. Reset restores the Medium and
 * ThickShell defaults at subsystem registration, which runs at startup even when the editor's
 * domain reload is disabled.
 */
using UnityEngine;

/// <summary>Difficulty and ability chosen for the new run; reset on each play session.</summary>
public static class NewGameSettings
{
    public static GameDifficulty Difficulty { get; private set; } =
        GameDifficulty.Medium;
    public static CreatureAbility Ability { get; private set; } =
        CreatureAbility.ThickShell;

    public static float HealthMultiplier =>
        Ability == CreatureAbility.ThickShell ? 1.25f : 1f;
    public static float MovementMultiplier =>
        Ability == CreatureAbility.FastLegs ? 1.05f : 1f;
    public static float LeapMultiplier =>
        Ability == CreatureAbility.FastLegs ? 1.15f : 1f;
    public static float AttackRateMultiplier =>
        Ability == CreatureAbility.FastLegs ? 1.1f : 1f;
    public static float BiteHealing =>
        Ability == CreatureAbility.Regenerator ? 2f : 1f;
    /// <summary>
    /// Easy gives 8, Medium gives 4, and Hard or any other value gives 0.
    /// </summary>
    public static int ExtraWorkers =>
        Difficulty == GameDifficulty.Easy ? 8 :
        Difficulty == GameDifficulty.Medium ? 4 : 0;

    public static int GarrisonSize(int original)
    {
        // Integer division halves the size, rounding down, with a floor of 1: 5 becomes 2, and 1
        // becomes 0, which is raised to 1. Hard doubles it, so 3 becomes 6.
        if (Difficulty == GameDifficulty.Easy)
            return Mathf.Max(1, original / 2);
        if (Difficulty == GameDifficulty.Hard)
            return original * 2;
        return original;
    }

    public static void Select(GameDifficulty difficulty,
                              CreatureAbility ability)
    {
        Difficulty = difficulty;
        Ability = ability;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        Select(GameDifficulty.Medium, CreatureAbility.ThickShell);
    }
}
