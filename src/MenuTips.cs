/*
 * Shows a tips overlay, built at runtime through GameScreenUI, when the tips button is clicked.
 * The panel field both holds the overlay and keeps it from being built twice. Close destroys the
 * overlay and returns UI selection to the tips button, and OnDestroy removes a panel that is still
 * open when the component goes away.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MenuTips : MonoBehaviour
{
    [SerializeField] private Button tipsButton;
    private GameObject panel;

    private void Start()
    {
        tipsButton.onClick.AddListener(Show);
    }

    public void Show()
    {
        if (panel != null)
            return;

        panel = GameScreenUI.Overlay("Tips Screen");
        GameScreenUI.Text(panel.transform,
            "СОВЕТЫ",
            46,
            new Vector2(0, 300),
            new Vector2(1100, 80));
        GameScreenUI.Text(panel.transform,
            "Уничтожь четыре генератора. Маркер указывает на одну из целей.\n\n" +
            "Используй стены, потолок и вентиляцию, чтобы обходить патрули.\n\n" +
            "Удерживай ЛКМ для атак. Укус живого врага лечит на 1 HP (2 HP с Регенератором).\n\n" +
            "Space — прыжок. ПКМ — бросок вперёд.\n\n" +
            "Сломанный генератор гасит лампы поблизости. В темноте враги видят хуже.\n\n" +
            "Рабочие убегают, солдаты зовут свой отряд. За углом погоня не заканчивается.",
            23,
            new Vector2(0, 15),
            new Vector2(1100, 440)).alignment = TextAnchor.MiddleLeft;

        Button backButton = GameScreenUI.Button(panel.transform,
                                                "Back",
                                                "Назад",
                                                new Vector2(0f, -300f),
                                                Close);
        // Moves focus to Back so that keyboard or gamepad navigation starts on it.
        EventSystem.current.SetSelectedGameObject(backButton.gameObject);
    }

    public void Close()
    {
        if (panel != null)
            Destroy(panel);
        // Destroy takes effect only at the end of the frame, so clearing the field here lets Show
        // build a new panel straight away.
        panel = null;
        EventSystem.current?.SetSelectedGameObject(tipsButton.gameObject);
    }

    private void OnDestroy()
    {
        if (panel != null)
            Destroy(panel);
    }
}
