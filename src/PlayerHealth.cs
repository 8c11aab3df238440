using UnityEngine;

/// <summary>
/// Здоровье игрока.
///
/// При смерти отпускаем захват, выключаем движение, шлём Died — другие
/// системы (экран поражения и т.п.) подхватывают это событие и реагируют.
/// </summary>
[DisallowMultipleComponent]
public class PlayerHealth : MonoBehaviour
{
	[SerializeField, Min(1f)] private float maxHealth = 100f;
	[SerializeField] private float currentHealth = 100f;

	private FPSController movement;

	#region Public API

	public float MaxHealth => maxHealth;
	public float CurrentHealth => currentHealth;

	/// <summary> 0..1, для UI-хелф-бара. </summary>
	public float NormalizedHealth => Mathf.Clamp01(currentHealth / maxHealth);

	public bool IsDead => currentHealth <= 0f;

	#endregion

	#region Events

	/// <summary>
	/// Текущее здоровье и максимум. Срабатывает на каждое реальное изменение
	/// здоровья.
	/// </summary>
	public event System.Action<float, float> HealthChanged;

	/// <summary> Сигнал смерти — подписаться можно из любого места игры. </summary>
	public event System.Action Died;

	#endregion

	private void Awake()
	{
		movement = GetComponent<FPSController>();
		// The multiplier is applied once, to at least 1. currentHealth is reset to the maximum, so
		// its serialized value is only used in the editor.
		maxHealth = Mathf.Max(1f, maxHealth * NewGameSettings.HealthMultiplier);
		currentHealth = maxHealth;
	}

	/// <summary>
	/// Наносит урон игроку (атака врага и т.д.).
	/// </summary>
	public void TakeDamage(float amount)
	{
		// Rejects damage to a dead player, zero or negative amounts, NaN and infinity.
		if (IsDead || amount <= 0f || !float.IsFinite(amount)) return;

		currentHealth = Mathf.Max(0f, currentHealth - amount);
		HealthChanged?.Invoke(currentHealth, maxHealth);

		// Died fires only once, because after death the guard above drops every later call.
		if (IsDead)
		{
			if (movement != null)
			{
				// The player is detached before movement is switched off.
				movement.ForceDetach();
				movement.SetMovementEnabled(false);
			}
			Died?.Invoke();
		}
	}

	/// <summary>
	/// Восстанавливает здоровье игрока (укус врага).
	/// </summary>
	public void Heal(float amount)
	{
		if (IsDead || amount <= 0f || !float.IsFinite(amount)) return;

		float next = Mathf.Min(maxHealth, currentHealth + amount);
		// Healing at full health does not raise HealthChanged.
		if (Mathf.Approximately(next, currentHealth)) return;
		currentHealth = next;
		HealthChanged?.Invoke(currentHealth, maxHealth);
	}

	private void OnValidate()
	{
		// OnValidate runs only in the editor and does not replace the clamp in Awake.
		maxHealth = Mathf.Max(1f, maxHealth);
		currentHealth = Mathf.Clamp(currentHealth, 0f, maxHealth);
	}
}
