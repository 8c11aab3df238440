/*
 * Builds the new-run setup overlay: three difficulty and three ability buttons whose clicks store
 * a choice in local fields and call Refresh. Refresh recolours the selected buttons and rewrites
 * the description. Choices are copied from NewGameSettings on Open and written back only in Begin,
 * so closing with Back discards them. Begin then calls the owning MainMenuController's BeginGame,
 * which starts the scene load. Button indices map to enum values by cast, so each name array must
 * follow its enum's order.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class NewGameMenu : MonoBehaviour
{
    private GameObject panel;
    private GameDifficulty difficulty;
    private CreatureAbility ability;
    private Button[] difficulties;
    private Button[] abilities;
    private Text description;
    private MainMenuController owner;
    /// <summary>
    /// Cleared on every Open, so a reopened menu can start a game again.
    /// </summary>
    private bool starting;

    public bool IsOpen => panel != null;

    public void Open(MainMenuController controller)
    {
        // A second Open while the panel exists is ignored and keeps the original owner.
        if (panel != null)
            return;

        owner = controller;
        difficulty = NewGameSettings.Difficulty;
        ability = NewGameSettings.Ability;
        starting = false;
        panel = GameScreenUI.Overlay("New Game Screen");
        GameScreenUI.Text(panel.transform, "НОВАЯ ИГРА", 46,
                          new Vector2(0, 385), new Vector2(1100, 75));
        GameScreenUI.Text(panel.transform, "СЛОЖНОСТЬ", 18,
                          new Vector2(0, 280), new Vector2(1100, 45));
        difficulties = new Button[3];
        abilities = new Button[3];
        string[] names = { "Лёгкая", "Средняя", "Сложная" };
        for (int i = 0; i < 3; i++)
        {
            // A fresh copy is needed for each iteration, because lambdas capturing the shared
            // for-loop variable would all see its final value, 3.
            int index = i;
            difficulties[i] = Choice("Difficulty " + i, names[i],
                new Vector2((i - 1) * 370, 215),
                () => { difficulty = (GameDifficulty)index; Refresh(); });
        }
        GameScreenUI.Text(panel.transform, "ОСОБЕННОСТЬ", 18,
                          new Vector2(0, 110), new Vector2(1100, 45));
        string[] abilityNames = { "Толстый панцирь", "Быстрые ноги",
                                  "Регенератор" };
        for (int i = 0; i < 3; i++)
        {
            int index = i;
            abilities[i] = Choice("Ability " + i, abilityNames[i],
                new Vector2((i - 1) * 370, 45),
                () => { ability = (CreatureAbility)index; Refresh(); });
        }
        description = GameScreenUI.Text(panel.transform, "",
            22, new Vector2(0, -115), new Vector2(1150, 180));
        GameScreenUI.Button(panel.transform, "Start Game", "Начать игру",
                            new Vector2(230, -310), Begin);
        GameScreenUI.Button(panel.transform, "Back", "Назад",
                            new Vector2(-230, -310), Close);
        Refresh();
        // Initial focus goes to the button whose index is the current difficulty's integer value.
        EventSystem.current.SetSelectedGameObject(difficulties[(int)difficulty].gameObject);
    }

    private Button Choice(string name, string value, Vector2 pos,
                          UnityEngine.Events.UnityAction action)
    {
        Button button = GameScreenUI.Button(panel.transform, name, value, pos,
                                            action);
        // Widens both the button and its label to 340 and 330 so the longer captions fit.
        button.transform.GetComponent<RectTransform>().sizeDelta =
            new Vector2(340, 64);
        button.GetComponentInChildren<Text>().transform
            .GetComponent<RectTransform>().sizeDelta = new Vector2(330, 64);
        return button;
    }

    /// <summary>
    /// Does the same as the difficulty button clicks, for callers outside the overlay.
    /// </summary>
    public void ChooseDifficulty(GameDifficulty value)
    {
        difficulty = value;
        Refresh();
    }

    public void ChooseAbility(CreatureAbility value)
    {
        ability = value;
        Refresh();
    }

    private void Refresh()
    {
        if (panel == null)
            return;
        // In each row, only the button whose index equals the enum's integer value gets the
        // lighter colour.
        for (int i = 0; i < 3; i++)
        {
            difficulties[i].GetComponent<Image>().color =
                (int)difficulty == i
                    ? new Color(.48f, .50f, .38f)
                    : new Color(.15f, .18f, .17f);
            abilities[i].GetComponent<Image>().color =
                (int)ability == i
                    ? new Color(.48f, .50f, .38f)
                    : new Color(.15f, .18f, .17f);
        }
        string[] difficultyText =
        {
            "Гарнизоны вдвое меньше (округление вниз). Больше безоружных рабочих.",
            "Обычные гарнизоны. Дополнительные безоружные рабочие.",
            "Гарнизоны вдвое больше. Меньше безоружных рабочих."
        };
        string[] abilityText =
        {
            "Толстый панцирь: +25% к максимальному здоровью.",
            "Быстрые ноги: +5% к скорости, +15% к дальности Leap, +10% к скорости атак.",
            "Регенератор: +1 HP за укус живого врага — всего 2 HP за попадание."
        };
        // Joins both choices' descriptions, separated by a blank line.
        description.text = difficultyText[(int)difficulty] + "\n\n" +
            abilityText[(int)ability];
    }

    public void Begin()
    {
        if (starting)
            return;
        starting = true;
        // The global settings change only here.
        NewGameSettings.Select(difficulty, ability);
        owner.BeginGame();
    }

    public void Close()
    {
        if (panel != null)
            Destroy(panel);
        panel = null;
        // Focus returns to a GameObject found by the name "Play". If none exists, Find returns
        // null and the selection is cleared.
        EventSystem.current?.SetSelectedGameObject(GameObject.Find("Play"));
    }

    private void OnDestroy()
    {
        if (panel != null)
            Destroy(panel);
    }
}
