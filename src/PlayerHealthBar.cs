/*
 * Keeps a UI bar in step with a PlayerHealth. OnEnable binds the serialized reference or, failing
 * that, the first PlayerHealth found in the scene. Bind drops any earlier subscription, then
 * subscribes to HealthChanged and draws the current value at once.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Полоска здоровья игрока в уровне.
///
/// Привязывается к <see cref="PlayerHealth"/> и растягивает fill по
/// anchorMax.x пропорционально здоровью; подпись показывает текущее
/// значение и максимум.
/// </summary>
[DisallowMultipleComponent]
public class PlayerHealthBar : MonoBehaviour
{
    [SerializeField] private PlayerHealth playerHealth;
    [SerializeField] private RectTransform fill;
    [SerializeField] private Text percentageLabel;

    private PlayerHealth subscribedHealth;

    private void OnEnable()
    {
        Bind(playerHealth != null ? playerHealth : FindFirstObjectByType<PlayerHealth>());
    }

    public void Bind(PlayerHealth target)
    {
        Unsubscribe();
        playerHealth = target;
        subscribedHealth = target;
        if (subscribedHealth == null) return;
        subscribedHealth.HealthChanged += UpdateFill;
        UpdateFill(subscribedHealth.CurrentHealth, subscribedHealth.MaxHealth);
    }

    private void UpdateFill(float current, float maximum)
    {
        // A non-positive maximum draws an empty bar instead of dividing by zero.
        float normalized = maximum > 0f ? Mathf.Clamp01(current / maximum) : 0f;
        if (percentageLabel != null)
            percentageLabel.text = Mathf.RoundToInt(current) + " / " + Mathf.RoundToInt(maximum);
        if (fill == null) return;
        // Sets only the right anchor. 30 of 120 puts anchorMax.x at 0.25 with full height.
        fill.anchorMax = new Vector2(normalized, 1f);
    }

    private void OnDisable()
    {
        Unsubscribe();
    }

    private void Unsubscribe()
    {
        if (subscribedHealth != null) subscribedHealth.HealthChanged -= UpdateFill;
        subscribedHealth = null;
    }
}
