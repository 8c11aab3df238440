/*
 * Reads the left mouse button each frame and, once the cooldown has passed and no swing is
 * pending, starts a melee swing. AttackStarted is raised at once, then a cancellable UniTask waits
 * hitDelay before resolving the hit. The hit pushes loose rigidbodies, sweeps a sphere along the
 * camera's forward axis, uses a centre ray to find the enemy under the crosshair, and scores the
 * remaining candidates by visibility, limb preference and distance from the aim line. The chosen
 * target takes damage or, if it is a corpse, loses a limb, and BiteHit fires in either case.
 * PerformMeleeAttack and the async sequence share isAttackInProgress and attackCancellation, and
 * the sequence clears both when it ends.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerAttack : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Camera playerCamera;
    [SerializeField] private AudioSource audioSource;

    [Header("Melee Attack Settings")]
    [SerializeField] private float attackRange = 2f;
    [SerializeField] private float attackRadius = 0.4f;
    [SerializeField] private float attackDamage = 25f;
    [SerializeField] private float attackCooldown = 0.5f;
    /// <summary>
    /// Every physics query here uses this mask: the sweep, the centre ray, the visibility ray and
    /// the push overlap. Colliders outside it can neither be hit nor block the line of sight.
    /// </summary>
    [SerializeField] private LayerMask damageableLayers = ~0;

    [Header("Push Effect")]
    [Tooltip("Радиус вокруг удара, в котором лёгкие физические предметы (бочки, обломки и т.п.) отталкиваются")]
    [SerializeField] private float pushRadius = 1.5f;
    [Tooltip("Сила лёгкого отталкивания физических предметов ударом")]
    [SerializeField] private float pushForce = 4f;

    [Header("Animation Settings")]
    [SerializeField] private float hitDelay = 0.1f;

    [Header("Sound Settings")]
    [SerializeField] private AudioClip hitSound;
    [SerializeField] private AudioClip missSound;
    [SerializeField] private float soundVolume = 1f;

    [Header("Debug")]
    [SerializeField] private bool showDebugGizmos = true;
    [SerializeField] private Color attackRangeColor = Color.red;

    private bool isAttackInProgress;
    public bool IsAttacking => isAttackInProgress;

    /// <summary>
    /// Starts in the past, so the first press passes the cooldown check at game start for any
    /// cooldown under ten seconds.
    /// </summary>
    private float lastAttackTime = -10f;
    private CancellationTokenSource attackCancellation;
    private Mouse mouse;
    private PlayerHealth playerHealth;

    /// <summary>
    /// Срабатывает в момент старта взмаха (для анимации).
    /// </summary>
    public event System.Action AttackStarted;

    /// <summary>
    /// Срабатывает, когда взмах попал по подходящей цели
    /// (живой враг или конечность трупа).
    /// </summary>
    public event System.Action BiteHit;

    private void Awake()
    {
        // Divides the serialized cooldown once, when the component wakes. With 0.5 s and a
        // multiplier of 2 the result is 0.25 s, so a higher multiplier gives faster swings.
        attackCooldown /= NewGameSettings.AttackRateMultiplier;
        playerHealth = GetComponent<PlayerHealth>();

        if (playerCamera == null)
        {
            playerCamera = GetComponentInChildren<Camera>();
        }

        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }

        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
        }
    }

    private void Update()
    {
        if (playerHealth != null && playerHealth.IsDead) return;

        mouse = Mouse.current;
        if (mouse == null)
        {
            return;
        }

        // isPressed is true for as long as the button is held, so holding it repeats swings once
        // per cooldown. With a 0.5 s cooldown and a 1.2 s hold, swings start near 0, 0.5 and 1.0
        // s.
        if (mouse.leftButton.isPressed &&
            Time.time >= lastAttackTime + attackCooldown &&
            !isAttackInProgress)
        {
            PerformMeleeAttack();
        }
    }

    /// <summary>
    /// Начинает атаку.
    /// </summary>
    private void PerformMeleeAttack()
    {
        isAttackInProgress = true;
        // The cooldown counts from the start of the swing, not from the moment of the hit.
        lastAttackTime = Time.time;

        attackCancellation?.Cancel();
        attackCancellation = new CancellationTokenSource();

        // Raised before the delay, so animation and bite sounds start hitDelay earlier than the
        // damage.
        AttackStarted?.Invoke();

        AttackSequenceAsync(attackCancellation.Token).Forget();
    }

    private async UniTaskVoid AttackSequenceAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Only OnDestroy cancels this token. The resulting exception is swallowed, so a swing
            // interrupted by destruction simply skips its hit.
            await UniTask.Delay((int)(hitDelay * 1000f), cancellationToken: cancellationToken);
            PerformHit();
        }
        catch (System.OperationCanceledException)
        {
        }
        finally
        {
            // Runs after completion and after cancellation alike, which reopens the gate in
            // Update.
            isAttackInProgress = false;
            attackCancellation?.Dispose();
            attackCancellation = null;
        }
    }

    /// <summary>
    /// Наносит урон: сфера ищет IEnemyDamageable рядом с прицелом, центральный
    /// луч определяет цель под прицелом. Оторванные конечности пропускаются,
    /// цель засчитывается только если она видна от камеры.
    /// </summary>
    private void PerformHit()
    {
        // Checked again because the player can die during the delay between the swing and the hit.
        if (playerHealth != null && playerHealth.IsDead) return;

        Vector3 origin = playerCamera.transform.position;
        Vector3 direction = playerCamera.transform.forward;

        Vector3 sweepCenter = origin + direction * attackRange;

        // Лёгкие предметы в конце удара отталкиваются до поиска целей.
        ApplyPushEffect(sweepCenter, direction);

        // Triggers are included, so trigger colliders of enemies count as candidates. In Unity, a
        // collider already overlapping the sphere at its start is reported with distance 0 and no
        // usable point, which the code handles when it computes the contact point.
        RaycastHit[] hits = Physics.SphereCastAll(
            origin, attackRadius, direction, attackRange, damageableLayers, QueryTriggerInteraction.Collide);

        if (hits.Length == 0)
        {
            Debug.Log("Промах!");
            PlayMissSound();
            return;
        }

        // Unity returns SphereCastAll hits in no fixed order. Sorting nearest-first matters
        // because the first visible enemy becomes the locked target when the centre ray found
        // none.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        IEnemyDamageable crosshairTarget = null;
        Collider crosshairCollider = null;
        // The centre ray reaches as far as the front edge of the swept sphere, for example 2 + 0.4
        // = 2.4 m.
        RaycastHit[] centerHits = Physics.RaycastAll(
            origin, direction, attackRange + attackRadius,
            damageableLayers, QueryTriggerInteraction.Collide);
        System.Array.Sort(centerHits, (a, b) => a.distance.CompareTo(b.distance));

        // The walk goes nearest-first. It skips the player's own colliders, detached limbs and
        // triggers, and takes the first collider under an enemy. It stops at the first solid
        // collider that is not an enemy, so an enemy behind a wall is never chosen as the
        // crosshair target.
        foreach (RaycastHit hit in centerHits)
        {
            if (hit.collider.transform.IsChildOf(transform))
            {
                continue;
            }

            Limb limb = hit.collider.GetComponentInParent<Limb>();
            if (limb is { IsDetached: true })
            {
                continue;
            }

            IEnemyDamageable target = hit.collider.GetComponentInParent<IEnemyDamageable>();
            if (target != null)
            {
                crosshairTarget = target;
                crosshairCollider = hit.collider;
                break;
            }

            if (hit.collider.isTrigger)
            {
                continue;
            }

            break;
        }

        bool hasDamageTarget = false;
        bool hasBiteTarget = false;
        float bestScore = float.PositiveInfinity;
        RaycastHit bestHit = default;
        Limb bestLimb = null;
        IEnemyDamageable bestEnemy = null;

        // Каждый кандидат проверяется на видимость от камеры. Конечности
        // предпочтительнее, затем — близость к линии прицела; коллайдер под
        // прицелом получает бонус.
        foreach (RaycastHit hit in hits)
        {
            Collider col = hit.collider;
            if (col.transform.IsChildOf(transform))
            {
                continue;
            }

            IEnemyDamageable enemy = col.GetComponentInParent<IEnemyDamageable>();
            if (enemy == null)
            {
                continue;
            }
            // Once a target is known, colliders of other enemies are skipped, so one swing
            // resolves against a single enemy.
            if (crosshairTarget != null && crosshairTarget != enemy)
            {
                continue;
            }

            Limb limb = col.GetComponentInParent<Limb>();
            if (limb is { IsDetached: true })
            {
                continue;
            }

            // The centre of the collider's bounds is projected onto the aim axis and clamped to
            // 0..attackRange. The result is used only for zero-distance overlaps. For example,
            // bounds centred 1.2 m ahead give a ClosestPoint query at origin + direction × 1.2.
            float distanceOnRay = Mathf.Clamp(
                Vector3.Dot(col.bounds.center - origin, direction), 0f, attackRange);
            Vector3 closestPoint = hit.distance > 0.0001f
                ? hit.point
                : col.ClosestPoint(origin + direction * distanceOnRay);

            if (!ContactVisible(origin, closestPoint, enemy))
            {
                continue;
            }
            // У трупа подходят только конечности.
            if (enemy.IsDead() && limb == null)
            {
                continue;
            }
            // The first visible candidate locks the target, so a corpse's body does not keep a
            // living enemy out.
            if (crosshairTarget == null)
            {
                crosshairTarget = enemy;
            }

            bool isBite = limb != null;
            // Lower is better. The score is the perpendicular offset from the aim line times 2,
            // plus sweep distance times 0.1, with 10 subtracted for the crosshair collider. A
            // contact 0.2 m off-axis at a sweep distance of 1.5 m scores 0.4 + 0.15 = 0.55, or
            // −9.45 if it is the collider under the crosshair.
            float score = Vector3.Cross(closestPoint - origin, direction).magnitude * 2f
                          + hit.distance * 0.1f
                          - (col == crosshairCollider ? 10f : 0f);

            bool better;
            // The first candidate always wins. After that, a limb beats a non-limb regardless of
            // score, and within the same kind the strictly lower score wins, so on a tie the
            // earlier, nearer hit stays.
            if (!hasDamageTarget)
            {
                better = true;
            }
            else if (hasBiteTarget != isBite)
            {
                better = !hasBiteTarget;
            }
            else
            {
                better = score < bestScore;
            }

            if (better)
            {
                hasDamageTarget = true;
                hasBiteTarget = isBite;
                bestScore = score;
                bestHit = hit;
                // Stores the computed contact point, so detach and damage receive a real position
                // even for hits that started inside the sphere.
                bestHit.point = closestPoint;
                bestLimb = limb;
                bestEnemy = enemy;
            }
        }

        if (hasDamageTarget)
        {
            ResolveHit(bestEnemy, bestLimb, bestHit, direction);
        }
        else
        {
            Debug.Log("Рядом нет врагов");
            PlayMissSound();
        }
    }

    /// <summary>
    /// Видима ли цель от камеры: на луче до точки контакта нет твёрдых
    /// коллайдеров, кроме самой цели. Триггеры и оторванные конечности обзор
    /// не перекрывают.
    /// </summary>
    private bool ContactVisible(Vector3 origin, Vector3 point, IEnemyDamageable target)
    {
        Vector3 toContact = point - origin;
        float maxDistance = toContact.magnitude;
        // A contact at the camera itself counts as visible, which also avoids normalising a
        // zero-length vector.
        if (maxDistance < 0.001f)
        {
            return true;
        }

        // RaycastAll results are unordered, so every hit is checked. Any solid blocker that does
        // not belong to the target and lies more than 0.025 m before the contact hides the target.
        RaycastHit[] hits = Physics.RaycastAll(origin, toContact / maxDistance,
            maxDistance, damageableLayers, QueryTriggerInteraction.Collide);
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.transform.IsChildOf(transform) || hit.collider.isTrigger)
            {
                continue;
            }

            Limb blockingLimb = hit.collider.GetComponentInParent<Limb>();
            if (blockingLimb is { IsDetached: true })
            {
                continue;
            }
            // Небольшой зазор у точки контакта, чтобы сама поверхность цели
            // не считалась помехой.
            if (hit.collider.GetComponentInParent<IEnemyDamageable>() != target
                && hit.distance < maxDistance - 0.025f)
            {
                return false;
            }
        }
        return true;
    }

    private void ResolveHit(IEnemyDamageable enemy, Limb limb, RaycastHit hit, Vector3 attackDirection)
    {
        // On a corpse only a limb can be taken; a corpse with no limb ends the hit silently.
        // Candidates like that are already filtered out during scoring.
        if (enemy.IsDead())
        {
            if (limb != null)
            {
                limb.Detach(hit.point, attackDirection);
                Debug.Log($"Оторвали конечность трупа: {hit.collider.name}");
                PlayHitSound();
                BiteHit?.Invoke();
            }
            return;
        }

        // A limb scales the base damage. With attackDamage 25 and a limb multiplier of 1.5, the
        // enemy takes 37.5.
        float multiplier = limb != null ? limb.DamageMultiplier : 1f;
        enemy.TakeDamage(attackDamage * multiplier, hit.point, attackDirection, limb);
        // Only these two enemy types heal the player. Heal itself ignores the call when the player
        // is dead or the amount is not positive.
        if (enemy is SoldierAI || enemy is EnemyManager)
        {
            playerHealth?.Heal(NewGameSettings.BiteHealing);
        }
        Debug.Log($"Попал по врагу: {hit.collider.name} (x{multiplier})");
        PlayHitSound();
        BiteHit?.Invoke();
    }

    /// <summary>
    /// Ударом отталкиваются лёгкие физические предметы (бочки, обломки).
    /// Кинематические тела и сам игрок не затрагиваются.
    /// </summary>
    private void ApplyPushEffect(Vector3 origin, Vector3 direction)
    {
        // Triggers are ignored here, unlike in the damage queries, so only solid colliders within
        // pushRadius of the sweep end are considered.
        Collider[] nearby = Physics.OverlapSphere(origin, pushRadius, damageableLayers, QueryTriggerInteraction.Ignore);
        foreach (Collider col in nearby)
        {
            // Comparing roots skips every collider under the same top-level object as the player,
            // not just the player's own children.
            if (col.transform.root == transform.root)
            {
                continue;
            }

            Rigidbody body = col.attachedRigidbody;
            if (body == null || body.isKinematic)
            {
                continue;
            }

            // An impulse that weakens with distance from the sweep end within pushRadius. The 0.3
            // upward modifier lifts objects slightly as they are pushed away.
            body.AddExplosionForce(pushForce, origin, pushRadius, 0.3f, ForceMode.Impulse);
        }
    }

    private void PlayHitSound()
    {
        if (audioSource != null && hitSound != null)
        {
            audioSource.PlayOneShot(hitSound, soundVolume);
        }
    }

    private void PlayMissSound()
    {
        if (audioSource != null && missSound != null)
        {
            // Misses play at half the configured volume, so a soundVolume of 1 gives 0.5.
            audioSource.PlayOneShot(missSound, soundVolume * 0.5f);
        }
    }

    private void OnDestroy()
    {
        // Cancelling makes a pending delay throw, so a swing that is still waiting never runs its
        // hit on a destroyed object.
        attackCancellation?.Cancel();
        attackCancellation?.Dispose();
    }

    /// <summary>
    /// Editor-only aid that draws the spheres at the start and end of the sweep and the aim line
    /// between them. It shows the hit volume, not the push radius.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (!showDebugGizmos || playerCamera == null)
        {
            return;
        }

        Gizmos.color = attackRangeColor;
        Vector3 origin = playerCamera.transform.position;
        Vector3 direction = playerCamera.transform.forward;

        Gizmos.DrawWireSphere(origin, attackRadius);
        Gizmos.DrawWireSphere(origin + direction * attackRange, attackRadius);
        Gizmos.DrawLine(origin, origin + direction * attackRange);
    }
}
