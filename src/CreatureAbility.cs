/// <summary>The creature's ability for a run; NewGameMenu's ability buttons follow this order.</summary>
public enum CreatureAbility
{
    ThickShell,
    FastLegs,
    Regenerator
}
