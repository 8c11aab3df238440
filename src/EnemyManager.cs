/*
 * Drives a non-hostile NPC that wanders the nav mesh, notices the player in a vision cone, and
 * runs away while it remembers the player. Each Update runs vision, then memory decay, then a
 * stuck check, then the handler for the current state. The animator crossfades only when the state
 * changes. Memory of the player comes from sight or from taking damage and lasts memoryDuration
 * seconds. Death is tracked by the isDead flag; it stops the agent, hands the body to the ragdoll,
 * and schedules destruction.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

public class EnemyManager : MonoBehaviour, IEnemyDamageable
{
    [Header("Health Settings")]
    [SerializeField] private float maxHealth = 100f;
    
    [Header("References")]
    [SerializeField] private NavMeshAgent navMeshAgent;
    [SerializeField] private Animator animator;
    [SerializeField] private Transform playerTransform;
    /// <summary>
    /// Serialized for inspection only, because Awake overwrites it with maxHealth.
    /// </summary>
    [SerializeField] private float currentHealth;

    [Header("Wander Settings")]
    [SerializeField] private float wanderRadius = 10f;
    [SerializeField] private float idleTimeMin = 2f;
    [SerializeField] private float idleTimeMax = 5f;
    [SerializeField] private float walkSpeed = 2f;
    [SerializeField] private float fleeSpeed = 6f;
    
    [Header("Animation Settings")]
    [SerializeField] private float animationCrossfade = 0.2f;
    [SerializeField] private string hitTriggerName = "Hit";

    [Header("Vision Settings")]
    [SerializeField] private float visionRadius = 15f;
    [SerializeField] private float visionAngle = 60f;
    [SerializeField] private float eyeHeight = 1.7f;
    [SerializeField] private LayerMask obstacleLayers = ~0;

    [Header("Memory Settings")]
    [SerializeField] private float memoryDuration = 5f;
    [SerializeField] private float fleeRadius = 20f;
    [SerializeField] private float minFleeDistance = 10f;
    [SerializeField] private float fleeDestinationUpdateInterval = 2f;

    [Header("Death Settings")]
    [SerializeField] private float deathRagdollForce = 15f;
    [Tooltip("Через сколько секунд труп (рэгдолл) исчезает после смерти")]
    [SerializeField] private float destroyAfterDeath = 180f;
    [Header("Debug")]
    [SerializeField] private bool showDebugGizmos = true;
    [SerializeField] private Color wanderAreaColor = new Color(0f, 1f, 0f, 0.3f);
    [SerializeField] private Color fleeAreaColor = new Color(1f, 0f, 0f, 0.3f);

    public bool IsPlayerVisible { get; private set; }
    public float DistanceToPlayer { get; private set; }
    
    public bool HasMemoryOfPlayer => hasMemoryOfPlayer;
    public float CurrentHealth => currentHealth;
    public float MaxHealth => maxHealth;
    /// <summary>
    /// Vision radius scaled by the blackout factor at this position. A factor of 0.5 turns the
    /// default 15 into 7.5.
    /// </summary>
    public float EffectiveVisionRange => visionRadius * GeneratorBlackout.VisibilityMultiplier(transform.position);

    private enum EnemyState
    {
        Idle,
        Walking,
        Fleeing,
        Dead
    }

    /// <summary>
    /// Both states start at the enum default, Idle. Start switches to Walking, so the first Update
    /// sees a change and crossfades to Walk.
    /// </summary>
    private EnemyState currentState;
    private EnemyState previousState;
    private float idleTimer;
    private Vector3 currentDestination;
    private float memoryTimer;
    private bool hasMemoryOfPlayer;
    private Vector3 lastKnownPlayerPosition;
    private float fleeUpdateTimer;
    private float stuckTimer;
    private Vector3 lastPosition;
    private bool isDead;
    private EnemyRagdoll enemyRagdoll;
    /// <summary>
    /// Reused buffer for line-of-sight raycasts. A completely full buffer triggers an allocating
    /// fallback.
    /// </summary>
    private readonly RaycastHit[] visionHits = new RaycastHit[32];

    private void Awake()
    {
        if (navMeshAgent == null)
            navMeshAgent = GetComponent<NavMeshAgent>();
            
        if (animator == null)
            animator = GetComponent<Animator>();

        if (enemyRagdoll == null)
            enemyRagdoll = GetComponent<EnemyRagdoll>();

        if (playerTransform == null)
        {
            PlayerHealth player = FindFirstObjectByType<PlayerHealth>();
            if (player != null)
                playerTransform = player.transform;
        }
        
        currentHealth = maxHealth;
    }

    private void Start()
    {
        navMeshAgent.speed = walkSpeed;
        // With autoBraking off, the agent keeps speed up to its targets, and HasReachedDestination
        // decides arrival.
        navMeshAgent.autoBraking = false;
        navMeshAgent.acceleration = 10f;
        navMeshAgent.angularSpeed = 360f;
        // Root motion is off so the NavMeshAgent alone moves the body.
        if (animator != null) animator.applyRootMotion = false;
        
        lastPosition = transform.position;
        
        SetRandomDestination();
        SetState(EnemyState.Walking);
    }

    private void Update()
    {
        if (isDead) return;

        // Vision runs before memory decay, so a sighting this frame refreshes the timer before it
        // is decremented. CheckIfStuck compares against the position stored at the end of the
        // previous Update.
        CheckVision();
        UpdateMemory();
        CheckIfStuck();
        
        switch (currentState)
        {
            case EnemyState.Idle:
                HandleIdle();
                break;
            case EnemyState.Walking:
                HandleWalking();
                break;
            case EnemyState.Fleeing:
                HandleFleeing();
                break;
        }

        // Crossfading only on transitions keeps the current clip from restarting every frame.
        if (previousState != currentState)
        {
            UpdateAnimator();
            previousState = currentState;
        }
        
        lastPosition = transform.position;
    }

    private void CheckVision()
    {
        IsPlayerVisible = false;

        if (playerTransform == null)
            return;

        Vector3 eyePosition = transform.position + Vector3.up * eyeHeight;
        // Aims at a point 1 unit above the player's pivot.
        Vector3 playerCenter = playerTransform.position + Vector3.up * 1.0f;
        
        Vector3 directionToPlayer = playerCenter - eyePosition;
        float distanceToPlayer = directionToPlayer.magnitude;
        
        // Updated before the range test, so it is valid even when the player is out of range.
        DistanceToPlayer = distanceToPlayer;

        if (distanceToPlayer > EffectiveVisionRange)
            return;

        float angleToPlayer = Vector3.Angle(transform.forward, directionToPlayer.normalized);
        // The cone is split around forward, so 60 degrees means 30 on each side.
        if (angleToPlayer > visionAngle / 2f)
            return;

        if (!HasClearLineOfSight(eyePosition, directionToPlayer.normalized, distanceToPlayer))
            return;

        IsPlayerVisible = true;
        lastKnownPlayerPosition = playerCenter;
        memoryTimer = memoryDuration;
        hasMemoryOfPlayer = true;
    }

    private bool HasClearLineOfSight(Vector3 eyePosition, Vector3 direction, float maxDistance)
    {
        int count = Physics.RaycastNonAlloc(eyePosition, direction, visionHits, maxDistance, obstacleLayers);
        RaycastHit[] hits = visionHits;
        // A full buffer may mean hits were cut off, so all hits are fetched again with an
        // allocating call.
        if (count == visionHits.Length)
        {
            hits = Physics.RaycastAll(eyePosition, direction, maxDistance, obstacleLayers);
            count = hits.Length;
        }
        float nearestDistance = float.PositiveInfinity;
        Transform nearest = null;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hits[i];
            // Hits are not assumed sorted, so the nearest is searched. Colliders whose root is
            // this enemy's transform are ignored.
            if (hit.transform.root == transform || hit.distance >= nearestDistance) continue;
            nearestDistance = hit.distance;
            nearest = hit.transform;
        }
        // Sight is clear when nothing is hit, or when the nearest hit's transform is exactly
        // playerTransform.
        return nearest == null || nearest == playerTransform;
    }

    private void UpdateMemory()
    {
        if (hasMemoryOfPlayer)
        {
            memoryTimer -= Time.deltaTime;
            // Memory running out while fleeing sends the NPC back to wandering. In other states
            // the flag is simply cleared.
            if (memoryTimer <= 0f)
            {
                hasMemoryOfPlayer = false;
                if (currentState == EnemyState.Fleeing)
                {
                    SetRandomDestination();
                    SetState(EnemyState.Walking);
                }
            }
        }
    }

    private void CheckIfStuck()
    {
        if (currentState == EnemyState.Fleeing)
        {
            // Less than 1 cm of movement per frame with no path pending, sustained past 1 second,
            // forces a wider emergency flee search.
            if (Vector3.Distance(transform.position, lastPosition) < 0.01f && !navMeshAgent.pathPending)
            {
                stuckTimer += Time.deltaTime;
                if (stuckTimer > 1f)
                {
                    SetFleeDestination(true);
                    stuckTimer = 0f;
                }
            }
            else
            {
                stuckTimer = 0f;
            }
        }
    }

    private void HandleIdle()
    {
        navMeshAgent.isStopped = true;
        idleTimer -= Time.deltaTime;

        // Memory is checked before the idle timer, so a remembered player interrupts idling at
        // once.
        if (hasMemoryOfPlayer)
        {
            SetState(EnemyState.Fleeing);
            return;
        }

        if (idleTimer <= 0f)
        {
            SetRandomDestination();
            SetState(EnemyState.Walking);
        }
    }

    private void HandleWalking()
    {
        navMeshAgent.isStopped = false;
        navMeshAgent.speed = walkSpeed;

        if (hasMemoryOfPlayer)
        {
            SetState(EnemyState.Fleeing);
            return;
        }

        if (HasReachedDestination())
        {
            // Each stop lasts a random time between idleTimeMin and idleTimeMax.
            idleTimer = UnityEngine.Random.Range(idleTimeMin, idleTimeMax);
            SetState(EnemyState.Idle);
        }
    }

    private void HandleFleeing()
    {
        navMeshAgent.isStopped = false;
        navMeshAgent.speed = fleeSpeed;

        fleeUpdateTimer -= Time.deltaTime;
        // SetState zeroes fleeUpdateTimer, so the first fleeing frame picks a destination
        // immediately, then repeats every fleeDestinationUpdateInterval.
        if (fleeUpdateTimer <= 0f)
        {
            SetFleeDestination(false);
            fleeUpdateTimer = fleeDestinationUpdateInterval;
        }
    }

    private void SetFleeDestination(bool emergency)
    {
        if (playerTransform == null) return;

        Vector3 fleeDirection;
        if (IsPlayerVisible)
        {
            // Flees from the live player position when seen, otherwise from the last remembered
            // point.
            fleeDirection = (transform.position - playerTransform.position).normalized;
        }
        else
        {
            fleeDirection = (transform.position - lastKnownPlayerPosition).normalized;
        }
        
        // The vector is flattened after normalizing, so a player mostly above or below leaves a
        // short vector. Below 0.1 the NPC's own forward is used instead.
        fleeDirection.y = 0f;
        if (fleeDirection.magnitude < 0.1f)
        {
            fleeDirection = transform.forward;
        }
        fleeDirection.Normalize();

        // Emergency searches try 15 samples within ±80°; normal ones try 8 within ±45°.
        int maxAttempts = emergency ? 15 : 8;
        float bestDistance = -1f;
        Vector3 bestPosition = Vector3.zero;

        for (int i = 0; i < maxAttempts; i++)
        {
            float angleRange = emergency ? 80f : 45f;
            float randomAngle = UnityEngine.Random.Range(-angleRange, angleRange);
            Quaternion rotation = Quaternion.Euler(0, randomAngle, 0);
            
            Vector3 candidateDirection = rotation * fleeDirection;
            
            // With defaults, each candidate lies 10 to 20 units out along its rotated direction.
            float distance = UnityEngine.Random.Range(minFleeDistance, fleeRadius);
            Vector3 candidatePosition = transform.position + candidateDirection * distance;

            if (NavMesh.SamplePosition(candidatePosition, out NavMeshHit hit, 5f, NavMesh.AllAreas))
            {
                float distanceFromPlayer = Vector3.Distance(hit.position, playerTransform.position);
                
                // Keeps the valid sample farthest from the player.
                if (distanceFromPlayer > bestDistance)
                {
                    bestDistance = distanceFromPlayer;
                    bestPosition = hit.position;
                }
            }
        }

        // A positive best distance means at least one sample reached the nav mesh. Otherwise it
        // tries one point straight along the flee direction, searching up to fleeRadius for a
        // valid spot.
        if (bestDistance > 0f)
        {
            currentDestination = bestPosition;
            navMeshAgent.SetDestination(currentDestination);
        }
        else
        {
            Vector3 emergencyPosition = transform.position + fleeDirection * fleeRadius;
            if (NavMesh.SamplePosition(emergencyPosition, out NavMeshHit hit, fleeRadius, NavMesh.AllAreas))
            {
                currentDestination = hit.position;
                navMeshAgent.SetDestination(currentDestination);
            }
        }
    }

    private void SetRandomDestination()
    {
        // The sphere sample includes vertical offset, so the nav mesh search uses the full
        // wanderRadius to find a nearby surface.
        Vector3 randomPoint = UnityEngine.Random.insideUnitSphere * wanderRadius + transform.position;

        if (NavMesh.SamplePosition(randomPoint, out NavMeshHit hit, wanderRadius, NavMesh.AllAreas))
        {
            currentDestination = hit.position;
            navMeshAgent.SetDestination(currentDestination);
        }
        else
        {
            // Retries every 0.5 seconds until a point is found. The state stays Walking meanwhile.
            Invoke(nameof(SetRandomDestination), 0.5f);
        }
    }

    private bool HasReachedDestination()
    {
        // Arrival needs a settled path within stopping distance, and then either no path or a
        // squared speed below 0.1 (about 0.32 units per second).
        if (!navMeshAgent.pathPending &&
            navMeshAgent.remainingDistance <= navMeshAgent.stoppingDistance)
        {
            if (!navMeshAgent.hasPath || navMeshAgent.velocity.sqrMagnitude < 0.1f)
            {
                return true;
            }
        }
        return false;
    }

    private void SetState(EnemyState newState)
    {
        // Re-entering the same state does not reset the flee and stuck timers.
        if (currentState == newState) return;
        
        currentState = newState;
        fleeUpdateTimer = 0f;
        stuckTimer = 0f;
    }

    private void UpdateAnimator()
    {
        string animationName = GetAnimationName(currentState);
        // Targets animator states by name, so the controller must contain Idle, Walk and Run.
        animator.CrossFade(animationName, animationCrossfade);
    }

    private string GetAnimationName(EnemyState state)
    {
        switch (state)
        {
            case EnemyState.Idle:
                return "Idle";
            case EnemyState.Walking:
                return "Walk";
            case EnemyState.Fleeing:
                return "Run";
            default:
                return "Idle";
        }
    }

    public void TakeDamage(float damage, Vector3 hitPoint = default, Vector3 forceDirection = default, Limb hitLimb = null)
    {
        // Rejects zero, negative, NaN and infinite damage, and any hit after death.
        if (isDead || damage <= 0f || !float.IsFinite(damage)) return;

        GetComponent<GeneratorWorkerAI>()?.NotifyDamaged();
        
        currentHealth -= damage;
        // Health is floored at 0, so overkill damage still leaves exactly 0.
        currentHealth = Mathf.Max(0f, currentHealth);
        
        Debug.Log($"Враг получил {damage} урона. Осталось HP: {currentHealth}/{maxHealth}");
        
        if (animator != null && !string.IsNullOrEmpty(hitTriggerName))
        {
            animator.SetTrigger(hitTriggerName);
        }

        // Taking damage counts as seeing the player at their pivot position, so the next Update
        // switches to fleeing.
        if (playerTransform != null)
        {
            hasMemoryOfPlayer = true;
            lastKnownPlayerPosition = playerTransform.position;
            memoryTimer = memoryDuration;
        }

        if (currentHealth <= 0f)
        {
            Die(hitLimb, hitPoint, forceDirection);
        }
    }

    public void Heal(float amount)
    {
        if (isDead) return;
        
        // Capped at maxHealth and ignored after death.
        currentHealth = Mathf.Min(maxHealth, currentHealth + amount);
    }

    public void Die(Limb killingLimb = null, Vector3 hitPoint = default, Vector3 forceDirection = default)
    {
        if (isDead) return;

        var generatorZone = GetComponentInParent<GeneratorZone>();
        // Wakes the squad simulation under the parent generator zone, if there is one, before the
        // enemy is marked dead.
        generatorZone?.GetComponentInChildren<SquadDistanceSimulation>()?.WakeForInteraction();

        isDead = true;

        if (navMeshAgent != null)
        {
            navMeshAgent.isStopped = true;
        }

        if (animator != null)
        {
            // The animator is turned off so it does not override the ragdoll's physics pose.
            animator.enabled = false;
        }

        if (killingLimb != null)
        {
            killingLimb.Detach(hitPoint, forceDirection);
        }

        if (enemyRagdoll != null)
        {
            Vector3 deathForce = playerTransform != null 
                ? (transform.position - playerTransform.position).normalized 
                : forceDirection;
            // The y is set after normalizing, so a horizontal (1, 0, 0) becomes (1, 0.5, 0) and
            // gains an upward lift. Without a player the incoming hit direction is used.
            deathForce.y = 0.5f;
            
            enemyRagdoll.ActivateRagdoll(deathForce, deathRagdollForce);
        }

        // The corpse is removed after destroyAfterDeath seconds, 180 by default.
        Destroy(gameObject, destroyAfterDeath);
    }

    public bool IsDead()
    {
        return isDead;
    }

    /// <summary>
    /// Clearing memory keeps HandleIdle from switching straight back to fleeing.
    /// </summary>
    public void StopEnemy()
    {
        navMeshAgent.isStopped = true;
        idleTimer = UnityEngine.Random.Range(idleTimeMin, idleTimeMax);
        hasMemoryOfPlayer = false;
        SetState(EnemyState.Idle);
    }

    /// <summary>
    /// Picks a new wander point and resumes walking.
    /// </summary>
    public void ResumePatrol()
    {
        SetRandomDestination();
        SetState(EnemyState.Walking);
    }

    /// <summary>
    /// Draws the wander area, the flee radius while memory is held, the current destination, and
    /// the vision cone. The cone is drawn with the base visionRadius, not the blackout-scaled
    /// range.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (!showDebugGizmos) return;

        Gizmos.color = wanderAreaColor;
        Gizmos.DrawSphere(transform.position, wanderRadius);

        if (hasMemoryOfPlayer)
        {
            Gizmos.color = fleeAreaColor;
            Gizmos.DrawWireSphere(transform.position, fleeRadius);
        }

        // A destination at the world origin is treated as unset and not drawn.
        if (currentDestination != Vector3.zero)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(currentDestination, 0.5f);
            Gizmos.DrawLine(transform.position, currentDestination);
        }

        Vector3 eyePos = transform.position + Vector3.up * eyeHeight;
        Vector3 forward = transform.forward;
        float halfAngle = visionAngle / 2f;
        
        Gizmos.color = IsPlayerVisible ? Color.red : Color.green;
        Gizmos.DrawRay(eyePos, forward * visionRadius);
        
        Vector3 leftBoundary = Quaternion.Euler(0, -halfAngle, 0) * forward;
        Vector3 rightBoundary = Quaternion.Euler(0, halfAngle, 0) * forward;
        
        Gizmos.DrawRay(eyePos, leftBoundary * visionRadius);
        Gizmos.DrawRay(eyePos, rightBoundary * visionRadius);
        
        // The arc between the cone edges is drawn with 20 straight segments.
        int segments = 20;
        Vector3 prevPoint = eyePos + leftBoundary * visionRadius;
        for (int i = 1; i <= segments; i++)
        {
            float t = (float)i / segments;
            float angle = -halfAngle + (visionAngle * t);
            Vector3 direction = Quaternion.Euler(0, angle, 0) * forward;
            Vector3 currentPoint = eyePos + direction * visionRadius;
            
            Gizmos.DrawLine(prevPoint, currentPoint);
            prevPoint = currentPoint;
        }

        if (IsPlayerVisible && playerTransform != null)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawLine(eyePos, playerTransform.position + Vector3.up * 1.0f);
        }
    }
}
