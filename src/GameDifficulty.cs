/// <summary>Campaign difficulty; NewGameMenu's difficulty buttons follow this order.</summary>
public enum GameDifficulty
{
    Easy,
    Medium,
    Hard
}
