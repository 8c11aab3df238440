using UnityEngine;

/// Общие настройки аудио для всех сцен.
public static class GameAudio
{
    public const float MasterVolume = 0.5f;

    /// Срабатывает один раз при запуске игры перед загрузкой первой сцены
    /// и применяет общую громкость.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void ApplyMasterVolume()
    {
        // This runs once before the first scene loads. AudioListener.volume is global, so every
        // scene plays at half volume.
        AudioListener.volume = MasterVolume;
    }
}
