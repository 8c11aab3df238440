using UnityEngine;

/// <summary>
/// A room's generator. The player bites it as an enemy, with no healing; every hit alerts the room,
/// and once destroyed it darkens the lamps near it and counts toward the objective.
/// </summary>
[DisallowMultipleComponent]
public class GeneratorHealth : MonoBehaviour, IEnemyDamageable
{
    [SerializeField, Min(1f)] private float maxHealth = 150f;
    [SerializeField, Min(0f)] private float blackoutRadius = 12f;

    private float currentHealth;
    private bool destroyedByPlayer;
    private GeneratorZone zone;

    public float CurrentHealth => currentHealth;
    public float BlackoutRadius => blackoutRadius;

    private void Awake()
    {
        currentHealth = maxHealth;
        zone = GetComponentInParent<GeneratorZone>();
    }

    private void OnEnable() => GeneratorBlackout.Register(this);

    private void OnDisable() => GeneratorBlackout.Unregister(this);

    public void TakeDamage(float damage, Vector3 hitPoint = default, Vector3 forceDirection = default, Limb hitLimb = null)
    {
        // Rejects hits on a destroyed generator and zero, negative, NaN and infinite damage.
        if (destroyedByPlayer || damage <= 0f || !float.IsFinite(damage)) return;

        currentHealth = Mathf.Max(0f, currentHealth - damage);
        Debug.Log($"Генератор получил {damage} урона. Осталось HP: {currentHealth}/{maxHealth}");
        if (zone != null) zone.NotifyGeneratorAttacked();
        if (currentHealth > 0f) return;

        destroyedByPlayer = true;
        GeneratorObjectives objectives = FindFirstObjectByType<GeneratorObjectives>();
        if (objectives != null) objectives.NotifyDestroyed();
        PoweredCeilingLamp.RefreshAll();
    }

    public bool IsDead() => destroyedByPlayer;
}
