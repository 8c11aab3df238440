/*
 * Shows a death overlay when the player's PlayerHealth raises Died, unless a victory screen is
 * already visible. It disables movement, attack and leap, freezes time, and frees the cursor
 * before building the overlay. The overlay reports generator progress and offers retry or return
 * to the main menu, and both buttons go through one guarded scene load.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

/// <summary>
/// Stops combat and presents two choices: retry the current valley or return to the main menu.
/// </summary>
[RequireComponent(typeof(PlayerHealth))]
public class DeathScreen : MonoBehaviour
{
    private PlayerHealth health;
    private GameObject screen;
    private Button retry;
    private Button menu;
    private bool loading;
    /// <summary>
    /// True from the moment the overlay is built, and it stays true because the overlay is only
    /// destroyed with this component.
    /// </summary>
    public bool IsVisible => screen != null;

    private void Awake() => health = GetComponent<PlayerHealth>();

    /// <summary>
    /// Subscribing in OnEnable and unsubscribing in OnDisable keeps Show from running while this
    /// component is disabled.
    /// </summary>
    private void OnEnable() => health.Died += Show;

    private void OnDisable() => health.Died -= Show;

    private void Show()
    {
        // Repeated Died events after the first do nothing.
        if (screen != null) return;
        VictoryScreen victory = FindFirstObjectByType<VictoryScreen>();
        // A visible victory screen takes precedence, so no death screen appears over it.
        if (victory != null && victory.IsVisible) return;
        FPSController controller = GetComponent<FPSController>();
        if (controller != null) { controller.SetMovementEnabled(false); controller.enabled = false; }
        PlayerAttack attack = GetComponent<PlayerAttack>();
        if (attack != null) attack.enabled = false;
        Leap leap = GetComponent<Leap>();
        if (leap != null) leap.enabled = false;
        // A time scale of 0 halts scaled-time gameplay. The cursor is unlocked so the buttons can
        // be clicked.
        Time.timeScale = 0f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        screen = GameScreenUI.Overlay("Death Screen");
        GameScreenUI.Text(screen.transform, "COLONY 343", 20, new Vector2(0, 180), new Vector2(900, 45));
        GameScreenUI.Text(screen.transform, "ВЫ ПОГИБЛИ", 60, new Vector2(0, 85), new Vector2(1000, 110));
        GeneratorObjectives objectives = FindFirstObjectByType<GeneratorObjectives>();
        GameScreenUI.Text(
            screen.transform,
            objectives != null ? $"Генераторы уничтожены: {objectives.DestroyedCount} / {objectives.TotalCount}" : "Охота окончена.",
            23, new Vector2(0, -10), new Vector2(900, 60));
        retry = GameScreenUI.Button(screen.transform, "Retry", "Повторить", new Vector2(0, -120), Retry);
        menu = GameScreenUI.Button(screen.transform, "Return to Menu", "В главное меню", new Vector2(0, -200), ReturnToMenu);
        // Selecting Retry gives keyboard and gamepad navigation a starting focus.
        EventSystem.current.SetSelectedGameObject(retry.gameObject);
    }

    public void Retry() => Load(SceneManager.GetActiveScene().name);
    public void ReturnToMenu() => Load("MainMenu");

    private void Load(string scene)
    {
        // The loading flag makes double clicks harmless. A scene that cannot be loaded leaves the
        // screen open and the buttons active.
        if (loading || !Application.CanStreamedLevelBeLoaded(scene)) return;
        loading = true;
        retry.interactable = menu.interactable = false;
        // Time is restored before loading so the next scene does not start frozen.
        Time.timeScale = 1f;
        SceneManager.LoadSceneAsync(scene);
    }

    private void OnDestroy()
    {
        if (screen != null) Destroy(screen);
    }
}
