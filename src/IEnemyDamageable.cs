using UnityEngine;

/// <summary>
/// Anything the player's bite can hurt: roaming workers, soldiers and generators.
/// </summary>
public interface IEnemyDamageable
{
    void TakeDamage(float damage, Vector3 hitPoint = default, Vector3 forceDirection = default, Limb hitLimb = null);

    bool IsDead();
}
