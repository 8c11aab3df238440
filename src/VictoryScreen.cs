using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

/// <summary>
/// Shown once every generator is destroyed: stops the player and presents two choices, retry the
/// level or return to the main menu.
/// </summary>
public class VictoryScreen : MonoBehaviour
{
    private GameObject screen;
    private Button retry;
    private Button menu;
    private bool loading;
    public bool IsVisible => screen != null;

    public void Show()
    {
        if (screen != null) return;
        FPSController controller = GetComponent<FPSController>();
        if (controller != null) { controller.SetMovementEnabled(false); controller.enabled = false; }
        PlayerAttack attack = GetComponent<PlayerAttack>();
        if (attack != null) attack.enabled = false;
        Leap leap = GetComponent<Leap>();
        if (leap != null) leap.enabled = false;
        // Load restores the time scale to 1, since timeScale carries over between scenes.
        Time.timeScale = 0f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        screen = GameScreenUI.Overlay("Victory Screen");
        GameScreenUI.Text(screen.transform, "ПОБЕДА", 60, new Vector2(0, 85), new Vector2(1000, 110));
        GeneratorObjectives objectives = FindFirstObjectByType<GeneratorObjectives>();
        GameScreenUI.Text(screen.transform,
            $"Генераторы уничтожены: {objectives.DestroyedCount} / {objectives.TotalCount}",
            23, new Vector2(0, -10), new Vector2(900, 60));
        retry = GameScreenUI.Button(screen.transform, "Retry", "Повторить", new Vector2(0, -120), Retry);
        menu = GameScreenUI.Button(screen.transform, "Return to Menu", "В главное меню", new Vector2(0, -200), ReturnToMenu);
        EventSystem.current.SetSelectedGameObject(retry.gameObject);
    }

    public void Retry() => Load(SceneManager.GetActiveScene().name);
    public void ReturnToMenu() => Load("MainMenu");

    private void Load(string scene)
    {
        // As on the death screen, a second click or a scene that cannot be loaded is ignored.
        if (loading || !Application.CanStreamedLevelBeLoaded(scene)) return;
        loading = true;
        retry.interactable = menu.interactable = false;
        Time.timeScale = 1f;
        SceneManager.LoadSceneAsync(scene);
    }

    private void OnDestroy()
    {
        if (screen != null) Destroy(screen);
    }
}
