/*
 * Drives the title screen. Play does not load the game directly; it opens a NewGameMenu, adding
 * one if absent, and that menu calls BeginGame back. BeginGame checks that the scene can be
 * loaded, disables both buttons and starts an asynchronous load. Once loading starts, the loading
 * flag turns further Play or BeginGame calls into no-ops.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class MainMenuController : MonoBehaviour
{
    [SerializeField] private string gameplayScene = "SampleScene";
    [SerializeField] private Button playButton;
    [SerializeField] private Button quitButton;
    [SerializeField] private Text status;

    private bool loading;

    private void Start()
    {
        // Restores normal time and an unlocked, visible cursor, so the menu works even if the
        // scene is entered paused or with the cursor locked.
        Time.timeScale = 1f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        playButton.onClick.AddListener(Play);
        quitButton.onClick.AddListener(Quit);

        EventSystem.current?.SetSelectedGameObject(
            playButton.gameObject);
    }

    public void Play()
    {
        if (loading)
            return;

        NewGameMenu menu = GetComponent<NewGameMenu>();
        if (menu == null)
            menu = gameObject.AddComponent<NewGameMenu>();
        menu.Open(this);
    }

    public void BeginGame()
    {
        if (loading)
            return;

        // On failure, loading stays false and the buttons stay active, so the player can try
        // again.
        if (!Application.CanStreamedLevelBeLoaded(gameplayScene))
        {
            status.text = "Игровая сцена недоступна";
            return;
        }

        loading = true;
        playButton.interactable = quitButton.interactable = false;
        status.text = "Загрузка…";

        SceneManager.LoadSceneAsync(gameplayScene);
    }

    public void Quit()
    {
        Application.Quit();
    }
}
