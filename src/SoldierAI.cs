/*
 * Drives a NavMesh rifleman each frame: Update first pulls it back inside an optional
 * GeneratorZone, then tests sight and picks Combat, SearchForPlayer or Patrol, and finally syncs
 * the animator. Seeing or being hit refreshes a memory deadline and reports the contact to an
 * optional SoldierSquad, and ReceiveSquadContact merges an outside contact into the same memory.
 * Every route the agent follows is set by SetReachableDestination, which validates a sampled path
 * first, while nextPath throttles repathing and is cleared on each state change. TakeDamage can
 * switch the soldier to Dead, after which Update does nothing.
 */
using UnityEngine;
using UnityEngine.AI;

// Rifleman AI: default patrol and combat relocation, player-first targeting,
// line-of-sight checks and visible gunfire.
[DisallowMultipleComponent]
[RequireComponent(typeof(NavMeshAgent))]
public class SoldierAI : MonoBehaviour, IEnemyDamageable
{
    /// <summary>
    /// Dead is set only by TakeDamage, directly rather than through SetState, and both Update and
    /// TakeDamage return early once it is set, so it is never left.
    /// </summary>
    public enum Behaviour { Patrol, Search, Approach, Retreat, Fire, Dead }
    [Header("References")]
    [SerializeField] private Animator animator;
    [SerializeField] private Transform playerTransform;
    [SerializeField] private Transform muzzle;
    [SerializeField] private Material tracerMaterial;
    [Header("Gunshot Audio")]
    [SerializeField] private AudioSource gunshotSource;
    [SerializeField] private AudioClip[] gunshotClips;
    [SerializeField, Range(0f, 1f)] private float gunshotVolume = 0.8f;
    [Header("Health")]
    [SerializeField, Min(1f)] private float maxHealth = 100f;
    [SerializeField, Min(0f)] private float corpseLifetime = 180f;
    [SerializeField, Min(1f)] private float patrolRadius = 12f;
    [SerializeField, Min(.1f)] private float walkSpeed = 2f;
    [SerializeField, Min(.1f)] private float runSpeed = 4.5f;
    [SerializeField, Min(0f)] private float patrolPause = 2f;
    [Header("Patrol")]
    [Tooltip("Optional ordered route; otherwise patrol around the spawn point.")]
    [SerializeField] private Transform[] patrolPoints;

    [Header("Detection")]
    [SerializeField, Min(1f)] private float visionRange = 30f;
    [SerializeField, Range(1f, 360f)] private float visionAngle = 130f;
    [SerializeField] private float eyeHeight = 1.6f;
    [SerializeField, Min(0f)] private float memoryDuration = 10f;
    /// <summary>
    /// ~0 selects every layer; the same mask is used for both the sight ray and the shot ray in
    /// FirstHit.
    /// </summary>
    [SerializeField] private LayerMask sightAndShotLayers = ~0;

    [Header("Combat")]
    [SerializeField, Min(1f)] private float preferredDistance = 10f;
    [SerializeField, Min(.1f)] private float distanceTolerance = 2f;
    [SerializeField, Min(1f)] private float fireRange = 30f;
    [SerializeField, Min(.05f)] private float shotInterval = .45f;
    [SerializeField, Min(0f)] private float reactionTime = .4f;
    [SerializeField, Min(0f)] private float shotDamage = 2f;
    [SerializeField, Min(1f)] private float turnSpeed = 360f;
    [SerializeField, Min(.1f)] private float repathInterval = .4f;

    private NavMeshAgent agent;
    private PlayerHealth playerHealth;
    private Collider playerCollider;
    private EnemyRagdoll ragdoll;
    private NavMeshPath candidatePath;
    /// <summary>
    /// Reused buffer for FirstHit; when all 32 slots fill, FirstHit falls back to an allocating
    /// RaycastAll.
    /// </summary>
    private readonly RaycastHit[] rayHits = new RaycastHit[32];
    private Vector3 patrolOrigin, lastSeenPosition;
    /// <summary>
    /// memoryUntil is the time the soldier stops remembering the player, shootAfter is the reaction
    /// delay, and nextPath is the one repath throttle shared by Patrol, MoveTo, SearchForPlayer and
    /// FindRetreatPoint.
    /// </summary>
    private float health, memoryUntil, shootAfter, nextShot, nextPath, pauseUntil;
    /// <summary>
    /// lastGunshot starts at -1 so the first random clip can never count as a repeat.
    /// </summary>
    private int patrolIndex, animationHash, lastGunshot = -1;
    private bool hasPatrolDestination;
    private Vector3 lastSeenDirection;
    private bool reachedLastSeenPosition;
    private int searchAttempt;
    private SoldierSquad squad;
    /// <summary>
    /// While true, OnDisable keeps the soldier registered with its squad.
    /// </summary>
    public bool IsDistanceSimulated { get; private set; }
    public float PatrolSpeed => walkSpeed;
    /// <summary>
    /// The configured range is scaled by the GeneratorBlackout multiplier at the soldier's current
    /// position, so it can change as the soldier moves.
    /// </summary>
    public float EffectiveVisionRange => visionRange *
        GeneratorBlackout.VisibilityMultiplier(transform.position);
    private GeneratorZone generatorZone;
    public Behaviour State { get; private set; }
    public bool IsPlayerVisible { get; private set; }
    public float CurrentHealth => health;
    public int ShotsFired { get; private set; }
    public event System.Action ShotFired;
    public SoldierSquad Squad => squad;
    public bool TargetIsAlive => playerHealth != null && !playerHealth.IsDead;
    /// <summary>
    /// Besides routing Update to the search, this also removes the view cone in CanSeePlayer, so an
    /// alerted soldier sees in every direction.
    /// </summary>
    private bool HasCombatMemory => Time.time < memoryUntil ||
        (squad != null && squad.IsAlerted);
    private bool Navigable => agent != null && agent.enabled && agent.isOnNavMesh;
    /// <summary>
    /// Falls back to the player's transform position when there is no collider, so it needs a
    /// non-null playerTransform.
    /// </summary>
    private Vector3 TargetPoint => playerCollider != null ?
        playerCollider.bounds.center : playerTransform.position;

    /// <summary>
    /// When no player is assigned, the first PlayerHealth in the scene is used, and its health and
    /// collider are resolved once here rather than each frame.
    /// </summary>
    void Awake()
    {
        agent = GetComponent<NavMeshAgent>();
        generatorZone = GetComponentInParent<GeneratorZone>();
        ragdoll = GetComponent<EnemyRagdoll>();
        if (animator == null) animator = GetComponentInChildren<Animator>();
        if (playerTransform == null)
        {
            PlayerHealth detected = FindFirstObjectByType<PlayerHealth>();
            if (detected != null) playerTransform = detected.transform;
        }
        if (playerTransform != null)
        {
            playerHealth = playerTransform.GetComponentInParent<PlayerHealth>();
            playerCollider = playerTransform.GetComponent<Collider>();
        }
        candidatePath = new NavMeshPath();
        health = maxHealth;
        patrolOrigin = transform.position;
        // Starting at negative infinity makes HasCombatMemory false until a sighting, a hit or a
        // squad alert.
        memoryUntil = float.NegativeInfinity;
        // Root motion is off so that only the NavMeshAgent moves the soldier.
        if (animator != null) animator.applyRootMotion = false;
        agent.updateRotation = true;
    }

    void OnEnable()
    {
        // Registration repeats on every enable; the squad field itself is set only through
        // AssignSquad.
        SoldierSquad activeSquad = GetComponentInParent<SoldierSquad>();
        if (activeSquad != null) activeSquad.Register(this);
    }
    internal void AssignSquad(SoldierSquad value) { squad = value; }
    internal void ReceiveSquadContact(Vector3 position, Vector3 direction, float expires)
    {
        if (IsDead()) return;
        // Computed before memoryUntil is extended, so the reaction delay is reset only when the
        // soldier had no memory at all.
        bool newContact = !HasCombatMemory;
        // Max keeps a later deadline, so an older contact never shortens the memory.
        memoryUntil = Mathf.Max(memoryUntil, expires);
        if (newContact) shootAfter = Time.time + reactionTime;
        // Its own sighting takes precedence over the reported position.
        if (IsPlayerVisible) return;
        // A contact more than 2 m away (squared 4) restarts the walk to the last-seen spot and
        // lifts the repath throttle.
        if ((lastSeenPosition - position).sqrMagnitude > 4f)
        {
            reachedLastSeenPosition = false;
            nextPath = 0f;
        }
        lastSeenPosition = position;
        lastSeenDirection = direction;
    }

    void Update()
    {
        if (IsDead()) return;
        // Outside the zone by more than the 0.3 margin, the soldier forgets the player and runs
        // back toward the zone's transform, and no sight test runs that frame.
        if (generatorZone != null &&
            !generatorZone.Contains(transform.position, .3f))
        {
            IsPlayerVisible = false;
            SetState(Behaviour.Patrol);
            MoveTo(generatorZone.transform.position, runSpeed);
            UpdateAnimation();
            return;
        }

        bool wasVisible = IsPlayerVisible;
        IsPlayerVisible = CanSeePlayer();

        if (IsPlayerVisible)
        {
            // The reaction delay applies only on the frame the player becomes visible, not on
            // every visible frame.
            if (!wasVisible) shootAfter = Time.time + reactionTime;
            memoryUntil = Time.time + memoryDuration;
            // Horizontal movement since the previous frame's lastSeenPosition; the direction
            // changes only when the player was also seen last frame, so a first sighting keeps any
            // direction reported earlier.
            Vector3 movement = Vector3.ProjectOnPlane(
                playerTransform.position - lastSeenPosition,
                Vector3.up);
            // Preserve the observed route when the target stops in cover.
            if (wasVisible && movement.sqrMagnitude > .00001f)
                lastSeenDirection = movement.normalized;
            lastSeenPosition = playerTransform.position;
            if (squad != null) squad.ReportContact(
                this, lastSeenPosition, lastSeenDirection);
            Combat();
        }
        else if (TargetIsAlive && HasCombatMemory)
            SearchForPlayer();
        else Patrol();
        UpdateAnimation();
    }

    bool CanSeePlayer()
    {
        // Range is checked with squared lengths, measured from eye height to the player's body
        // centre.
        if (playerTransform == null || playerHealth == null || playerHealth.IsDead)
            return false;
        Vector3 eyes = transform.position + Vector3.up * eyeHeight, target = TargetPoint;
        Vector3 toTarget = target - eyes;
        float visibleRange = EffectiveVisionRange;
        if (toTarget.sqrMagnitude > visibleRange * visibleRange) return false;
        // The cone applies only without memory: with visionAngle 130 the player must lie within
        // 65° of forward.
        if (!HasCombatMemory &&
            Vector3.Angle(transform.forward, toTarget) > visionAngle * .5f)
            return false;
        // Visible when nothing blocks the ray or when the first thing hit belongs to the same
        // PlayerHealth.
        return !FirstHit(eyes, toTarget.normalized, toTarget.magnitude, out RaycastHit hit) ||
               hit.collider.GetComponentInParent<PlayerHealth>() == playerHealth;
    }

    // Investigates the last known position before resuming the normal patrol.
    void SearchForPlayer()
    {
        SetState(Behaviour.Search);
        agent.updateRotation = true;
        if (!Navigable) return;
        agent.speed = runSpeed;
        // After arrival with no path left, the soldier turns in place at a quarter of turnSpeed,
        // 90°/s with the default 360.
        if (reachedLastSeenPosition && !agent.hasPath)
            transform.Rotate(Vector3.up, turnSpeed * .25f * Time.deltaTime);
        if (Time.time < nextPath) return;
        nextPath = Time.time + repathInterval;

        Vector3 flatToMemory = Vector3.ProjectOnPlane(
            transform.position - lastSeenPosition, Vector3.up);
        if (!reachedLastSeenPosition)
        {
            // 1.44 is 1.2 squared, so arrival means within 1.2 m horizontally; a partial path that
            // ends within 0.6 m also counts as arrival when the spot itself cannot be reached.
            bool arrived = flatToMemory.sqrMagnitude < 1.44f;
            bool navigationCompleted = agent.hasPath && !agent.pathPending &&
                agent.pathStatus == NavMeshPathStatus.PathPartial &&
                agent.remainingDistance < .6f;
            reachedLastSeenPosition = arrived || navigationCompleted;
            if (!reachedLastSeenPosition)
            {
                // Partial paths are allowed here so the soldier can get as close as the NavMesh
                // allows.
                SetReachableDestination(lastSeenPosition, true);
                return;
            }
        }
        // While the current sweep leg still has more than 0.6 m left, no new point is picked.
        if (agent.hasPath && !agent.pathPending && agent.remainingDistance > .6f)
            return;

        Vector3 travelDirection = lastSeenDirection.sqrMagnitude > .1f ?
            lastSeenDirection : transform.forward;
        for (int checks = 0; checks < 8; checks++)
        {
            // searchAttempt carries over between calls and is reset only by SetState, so every leg
            // continues the pattern: attempts 0..8 give 0°/4 m, 45°/5 m, 90°/6 m, 135°/4 m, 180°/5
            // m, 225°/6 m, 270°/4 m, 315°/5 m, then 0°/6 m.
            int attempt = searchAttempt++;
            // Cover the last movement direction first, then sweep around it.
            float sweepAngle = (attempt % 8) * 45f;
            float distance = 4f + attempt % 3;
            Vector3 candidate = lastSeenPosition +
                Quaternion.Euler(0f, sweepAngle, 0f) * travelDirection * distance;
            // Candidates within about 1.4 m (squared 2) of the soldier are skipped as not worth
            // walking to.
            if (Vector3.ProjectOnPlane(candidate - transform.position,
                    Vector3.up).sqrMagnitude < 2f) continue;
            if (SetReachableDestination(candidate)) return;
        }
        // If none of the eight candidates is reachable, the soldier stands still until the next
        // repath.
        StopMovement();
    }

    bool FirstHit(Vector3 origin, Vector3 direction, float distance, out RaycastHit nearest)
    {
        int count = Physics.RaycastNonAlloc(origin, direction, rayHits, distance,
            sightAndShotLayers, QueryTriggerInteraction.Ignore);
        RaycastHit[] hits = rayHits;
        // A full buffer may have dropped hits, possibly including the nearest, so the whole ray is
        // queried again.
        if (count == rayHits.Length) // Preserve occlusion semantics in crowds.
        {
            hits = Physics.RaycastAll(origin, direction, distance, sightAndShotLayers,
                QueryTriggerInteraction.Ignore);
            count = hits.Length;
        }
        nearest = default;
        float nearestDistance = float.PositiveInfinity;
        // The results are not assumed to be ordered, so the nearest hit is chosen explicitly, and
        // the soldier's own colliders are skipped.
        for (int i = 0; i < count; i++)
        {
            if (hits[i].collider.transform.IsChildOf(transform)) continue;
            if (hits[i].distance >= nearestDistance) continue;
            nearest = hits[i];
            nearestDistance = hits[i].distance;
        }
        return nearestDistance < float.PositiveInfinity;
    }

    void Combat()
    {
        // The agent stops turning so the soldier can keep facing the player while it moves.
        agent.updateRotation = false;
        Vector3 toTarget = TargetPoint - transform.position;
        Vector3 flat = Vector3.ProjectOnPlane(toTarget, Vector3.up);
        if (flat.sqrMagnitude > .001f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(flat), turnSpeed * Time.deltaTime);

        float distance = flat.magnitude;
        // With preferredDistance 10 and tolerance 2, the soldier retreats under 8 m, approaches
        // over 12 m or when beyond fireRange in 3D, and otherwise holds and fires; the lower bound
        // never drops below 1 m.
        float tooClose = Mathf.Max(1f, preferredDistance - distanceTolerance);
        if (distance < tooClose)
        {
            SetState(Behaviour.Retreat);
            if (Time.time >= nextPath) FindRetreatPoint(flat);
        }
        else if (distance > preferredDistance + distanceTolerance ||
                 toTarget.magnitude > fireRange)
        {
            SetState(Behaviour.Approach);
            MoveTo(playerTransform.position, runSpeed);
        }
        else
        {
            SetState(Behaviour.Fire);
            StopMovement();
        }

        // Firing is independent of the movement choice, so the soldier can shoot while approaching
        // or retreating, once the reaction delay and shot interval have passed and it faces within
        // 12° of the player.
        if (toTarget.magnitude <= fireRange && Time.time >= shootAfter &&
            Time.time >= nextShot &&
            (flat.sqrMagnitude < .001f || Vector3.Angle(transform.forward, flat) < 12f))
            Shoot();
    }

    void Shoot()
    {
        // The next shot is scheduled first, so the interval holds even when the shot hits nothing.
        nextShot = Time.time + shotInterval;
        Vector3 origin = muzzle != null ? muzzle.position :
            transform.position + Vector3.up * 1.35f;
        Vector3 direction = (TargetPoint - origin).normalized;
        Vector3 travelEnd = origin + direction * fireRange;

        // The tracer ends at the first obstruction, and damage is dealt only when that obstruction
        // belongs to the tracked player.
        if (FirstHit(origin, direction, fireRange, out RaycastHit hit))
        {
            travelEnd = hit.point;
            PlayerHealth target = hit.collider.GetComponentInParent<PlayerHealth>();
            if (target != null && target == playerHealth) target.TakeDamage(shotDamage);
        }
        ShotsFired++;
        PlayGunshot();
        ShotFired?.Invoke();
        // The shared caller-owned tracer material remains shared; Destroy only
        // the temporary renderer/GameObject.
        if (tracerMaterial == null) return;
        GameObject tracer = new GameObject("Soldier shot");
        LineRenderer line = tracer.AddComponent<LineRenderer>();
        line.sharedMaterial = tracerMaterial;
        line.positionCount = 2;
        line.startWidth = .025f;
        line.endWidth = .008f;
        line.SetPosition(0, origin);
        line.SetPosition(1, travelEnd);
        // The tracer lasts 0.055 s.
        Destroy(tracer, .055f);
    }

    // Small random pitch variation avoids identical one-shots from sounding
    // robotic; the project-provided clips supply the timbre.
    void PlayGunshot()
    {
        if (gunshotSource == null || gunshotClips == null || gunshotClips.Length == 0)
            return;
        int index = Random.Range(0, gunshotClips.Length);
        // Adding 1 to n-1 modulo n always gives a different clip: with 4 clips and a repeat of 2,
        // the result is 3, 0 or 1.
        if (gunshotClips.Length > 1 && index == lastGunshot)
            index = (index + Random.Range(1, gunshotClips.Length)) %
                gunshotClips.Length;
        // The index is recorded even when the clip is null, which then plays nothing.
        lastGunshot = index;
        AudioClip clip = gunshotClips[index];
        if (clip == null) return;
        gunshotSource.pitch = Random.Range(.97f, 1.03f);
        gunshotSource.PlayOneShot(clip, gunshotVolume);
    }

    void Patrol()
    {
        SetState(Behaviour.Patrol);
        agent.updateRotation = true;
        if (!Navigable) return;
        // A squad member follows only the squad's order, standing still without one, and never
        // uses its own route.
        if (squad != null)
        {
            squad.GetPatrolOrder(this, out Vector3 target, out bool hasOrder,
                out bool run);
            if (hasOrder)
                MoveTo(target, run ? runSpeed : walkSpeed);
            else StopMovement();
            return;
        }
        agent.speed = walkSpeed;
        // Arrival means within 0.5 m or a lost path; it starts a patrolPause wait before the next
        // destination.
        if (hasPatrolDestination && !agent.pathPending &&
            (!agent.hasPath || agent.remainingDistance <= .5f))
        {
            hasPatrolDestination = false;
            pauseUntil = Time.time + patrolPause;
            StopMovement();
        }
        if (hasPatrolDestination || Time.time < pauseUntil || Time.time < nextPath)
            return;
        // Waypoint picking is limited to once per second.
        nextPath = Time.time + 1f;

        if (patrolPoints != null && patrolPoints.Length > 0)
        {
            // Waypoints cycle in order; a null entry still uses up its turn and yields no
            // destination, so the next one is tried a second later.
            Transform point = patrolPoints[patrolIndex++ % patrolPoints.Length];
            if (point != null) hasPatrolDestination = SetReachableDestination(point.position);
            return;
        }
        // Up to eight random points within patrolRadius of the spawn point, ignoring any within 2
        // m of the soldier.
        for (int attempts = 0; attempts < 8 && !hasPatrolDestination; attempts++)
        {
            Vector2 offset = Random.insideUnitCircle * patrolRadius;
            Vector3 candidate = patrolOrigin + new Vector3(offset.x, 0f, offset.y);
            if (Vector3.Distance(candidate, transform.position) > 2f)
                hasPatrolDestination = SetReachableDestination(candidate);
        }
    }

    void MoveTo(Vector3 target, float speed)
    {
        // The patrol flag is cleared so Patrol picks a fresh destination when it resumes.
        hasPatrolDestination = false;
        if (!Navigable) return;
        // Speed is applied on every call, but a new path is requested only once per
        // repathInterval.
        agent.speed = speed;
        if (Time.time < nextPath) return;
        nextPath = Time.time + repathInterval;
        // A failed request keeps the current path and stops the agent only if it has none.
        if (!SetReachableDestination(target) && !agent.hasPath) StopMovement();
    }

    // A navigable point is sampled and its path validated before the
    // agent accepts it. Failed attempts retain the previous route.
    bool SetReachableDestination(Vector3 point, bool allowPartial = false)
    {
        if (!Navigable) return false;
        if (generatorZone != null) point = generatorZone.ClampPosition(point);
        NavMeshHit hit;
        // A miss within 2 m is retried at the soldier's own height, for targets above or below its
        // floor.
        if (!NavMesh.SamplePosition(point, out hit, 2f, agent.areaMask) &&
            !NavMesh.SamplePosition(new Vector3(
                point.x, transform.position.y, point.z), out hit, 2f,
                agent.areaMask))
            return false;
        if (!agent.CalculatePath(hit.position, candidatePath) ||
            candidatePath.status == NavMeshPathStatus.PathInvalid ||
            (!allowPartial && candidatePath.status != NavMeshPathStatus.PathComplete))
            return false;
        // The destination must lie inside the zone, but the path is checked only when the soldier
        // is inside already, so a soldier outside can still path back in.
        if (generatorZone != null &&
            (!generatorZone.Contains(hit.position, .3f) ||
             (generatorZone.Contains(transform.position, .3f) &&
              !generatorZone.AllowsPath(candidatePath))))
            return false;
        // isStopped is cleared because StopMovement sets it.
        agent.isStopped = false;
        agent.SetPath(candidatePath);
        return true;
    }

    void FindRetreatPoint(Vector3 towardPlayer)
    {
        hasPatrolDestination = false;
        // The throttle is set before any check, so even a failed search waits a full
        // repathInterval.
        nextPath = Time.time + repathInterval;
        if (!Navigable) return;
        agent.speed = runSpeed;
        Vector3 away = towardPlayer.sqrMagnitude > .01f ?
            -towardPlayer.normalized : -transform.forward;
        Vector3 bestPoint = transform.position;
        float currentDistance = Vector3.ProjectOnPlane(
            transform.position - playerTransform.position, Vector3.up).magnitude;
        float bestScore = float.NegativeInfinity;
        for (int i = 0; i < 7; i++)
        {
            // Seven directions from -75° to +75° in 25° steps around the direction away from the
            // player, each 4 m out and sampled within 1.5 m.
            Vector3 direction = Quaternion.Euler(0f, (i - 3) * 25f, 0f) * away;
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(transform.position + direction * 4f,
                    out hit, 1.5f, agent.areaMask) ||
                !agent.CalculatePath(hit.position, candidatePath) ||
                candidatePath.status != NavMeshPathStatus.PathComplete)
                continue;
            float retreatDistance = Vector3.ProjectOnPlane(
                hit.position - playerTransform.position, Vector3.up).magnitude;
            // A candidate must gain at least 0.5 m of horizontal distance from the player.
            if (retreatDistance < currentDistance + .5f) continue;
            // The score prefers the point closest to preferredDistance: from 6 m with a preferred
            // 10, candidates at 9.5 and 11 score -0.5 and -1, so 9.5 wins.
            float score = -Mathf.Abs(retreatDistance - preferredDistance);
            if (score > bestScore)
            {
                bestScore = score;
                bestPoint = hit.position;
            }
        }
        if (bestScore > float.NegativeInfinity)
        {
            SetReachableDestination(bestPoint);
            return;
        }
        StopMovement();
    }

    void StopMovement()
    {
        if (!Navigable) return;
        agent.isStopped = true;
        agent.ResetPath();
    }

    void SetState(Behaviour state)
    {
        // Work is done only on an actual change: the repath throttle is lifted so the new
        // behaviour paths at once, and entering Search restarts the arrival check and the sweep.
        if (State == state) return;
        State = state;
        nextPath = 0f;
        hasPatrolDestination = false;
        if (state == Behaviour.Search)
        {
            reachedLastSeenPosition = false;
            searchAttempt = 0;
        }
    }

    void UpdateAnimation()
    {
        if (animator == null || !animator.enabled) return;
        float speed = Navigable ? agent.velocity.magnitude : 0f;
        // Below 0.15 the soldier idles, and above walkSpeed + 0.4 (2.4 by default) it runs; the
        // animator must have states with these names.
        int target = Animator.StringToHash(speed < .15f ? "Idle" :
            speed > walkSpeed + .4f ? "Run" : "Walk");
        // The crossfade starts only when the chosen state changes.
        if (target == animationHash) return;
        animationHash = target;
        animator.CrossFadeInFixedTime(target, .15f);
    }

    public bool IsDead() { return State == Behaviour.Dead; }

    public void TakeDamage(float damage, Vector3 hitPoint = default,
        Vector3 forceDirection = default, Limb hitLimb = null)
    {
        // Non-positive and non-finite damage are ignored.
        if (IsDead() || damage <= 0f || !float.IsFinite(damage)) return;
        if (squad != null && squad.TryGetComponent(out SquadDistanceSimulation sim))
            sim.WakeForInteraction();
        health = Mathf.Max(0f, health - damage);
        // Any hit, even a non-lethal one, tells the soldier where the player is and reports it to
        // the squad at once.
        if (playerTransform != null)
        {
            lastSeenPosition = playerTransform.position;
            memoryUntil = Time.time + memoryDuration;
            if (squad != null) squad.ReportContact(
                this, lastSeenPosition, lastSeenDirection, immediate: true);
        }
        if (health > 0f) return;
        State = Behaviour.Dead;
        IsPlayerVisible = false;
        StopMovement();
        // The animator is disabled before the ragdoll so it does not override the physics pose.
        if (animator != null) animator.enabled = false;
        if (hitLimb != null) hitLimb.Detach(hitPoint, forceDirection);
        if (ragdoll != null) ragdoll.ActivateRagdoll(
            forceDirection + Vector3.up * .5f, 5f);
        else
        {
            agent.enabled = false;
            foreach (Collider bodyCollider in GetComponentsInChildren<Collider>())
                bodyCollider.enabled = false;
        }
        // The corpse is removed after corpseLifetime seconds.
        Destroy(gameObject, corpseLifetime);
    }

    void OnDisable()
    {
        StopMovement();
        // A distance-simulated soldier stays registered while disabled.
        if (!IsDistanceSimulated && squad != null) squad.Unregister(this);
    }

    internal void SetDistanceSimulated(bool value, bool restoreEnabled = true)
    {
        // The flag is set before enabled changes, because the OnDisable this triggers reads it to
        // decide whether to unregister.
        IsDistanceSimulated = value;
        enabled = value ? false : restoreEnabled;
        // Lifting the repath throttle lets a soldier that returns to normal updates pick a route
        // on its first frame.
        if (!value) nextPath = 0f;
    }
}
