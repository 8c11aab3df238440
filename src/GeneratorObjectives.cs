/*
 * Tracks the level's goal by recounting the scene's generators each time it is asked, with no
 * stored tally. When the destroyed count reaches the total, NotifyDestroyed shows the
 * VictoryScreen.
 */
using UnityEngine;

/// <summary>
/// The level's goal: every generator destroyed. The last one opens the victory screen.
/// </summary>
[DisallowMultipleComponent]
public class GeneratorObjectives : MonoBehaviour
{
    public int TotalCount => FindObjectsByType<GeneratorHealth>(FindObjectsSortMode.None).Length;

    public int DestroyedCount
    {
        get
        {
            int count = 0;
            foreach (GeneratorHealth generator in FindObjectsByType<GeneratorHealth>(FindObjectsSortMode.None))
                if (generator.IsDead()) count++;
            return count;
        }
    }

    public void NotifyDestroyed()
    {
        Debug.Log($"Генераторы уничтожены: {DestroyedCount} / {TotalCount}");
        if (DestroyedCount < TotalCount) return;
        VictoryScreen victory = FindFirstObjectByType<VictoryScreen>();
        if (victory != null) victory.Show();
    }
}
