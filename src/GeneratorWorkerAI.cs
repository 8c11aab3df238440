using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// A generator worker tending its room while unhurt: it walks at walking pace between random points
/// around the room's centre, pausing at each. Hurt, it raises the room's alarm and hands the worker
/// to its EnemyManager, which then flees as roaming workers do.
/// </summary>
[RequireComponent(typeof(NavMeshAgent))]
public class GeneratorWorkerAI : MonoBehaviour
{
    [SerializeField, Min(0.1f)] private float walkSpeed = 2f;
    [SerializeField, Min(1f)] private float tendRadius = 6f;
    [SerializeField, Min(0f)] private float pauseMin = 2f;
    [SerializeField, Min(0f)] private float pauseMax = 5f;

    private NavMeshAgent agent;
    private GeneratorZone zone;
    private bool walking;
    private float pauseUntil;

    private void Awake()
    {
        agent = GetComponent<NavMeshAgent>();
        zone = GetComponentInParent<GeneratorZone>();
    }

    private void Update()
    {
        if (zone == null || !agent.enabled || !agent.isOnNavMesh) return;
        agent.speed = walkSpeed;
        if (walking && !agent.pathPending && (!agent.hasPath || agent.remainingDistance <= 0.3f))
        {
            walking = false;
            pauseUntil = Time.time + Random.Range(pauseMin, pauseMax);
        }
        if (walking || Time.time < pauseUntil) return;

        // The room keeps the point inside its walls and within reach of the generator.
        Vector2 offset = Random.insideUnitCircle * tendRadius;
        Vector3 target = zone.ClampPosition(zone.transform.position + new Vector3(offset.x, 0f, offset.y));
        if (NavMesh.SamplePosition(target, out NavMeshHit hit, 2f, agent.areaMask))
        {
            agent.isStopped = false;
            walking = agent.SetDestination(hit.position);
        }
    }

    public void NotifyDamaged()
    {
        if (zone != null) zone.NotifyResidentThreat();
        // The roaming behaviour takes over the same agent, and this component stops running.
        enabled = false;
        EnemyManager combat = GetComponent<EnemyManager>();
        if (combat != null) combat.enabled = true;
    }
}
