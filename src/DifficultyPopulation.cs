/*
 * Spawns NewGameSettings.ExtraWorkers worker copies spread across fixed spawn points, snapped onto
 * the nav mesh. Each copy has its generator-worker AI removed and its EnemyManager enabled, so it
 * behaves only as a roaming combat NPC.
 */
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Adds combat-only workers at roaming spawn markers when campaign difficulty enables them.
/// </summary>
public class DifficultyPopulation : MonoBehaviour
{
    [SerializeField] private GameObject workerPrefab;
    [SerializeField] private Vector3[] workerSpawns;

    private void Start()
    {
        if (workerPrefab == null || workerSpawns == null || workerSpawns.Length == 0) return;
        GameObject roaming = GameObject.Find("Roaming NPCs");
        Transform parent = roaming != null ? roaming.transform : transform;
        int spawnCount = NewGameSettings.ExtraWorkers;
        for (int i = 0; i < spawnCount; i++)
        {
            // Spreads spawns evenly over the anchors. With 4 anchors and 2 workers, i=0 gives
            // floor(0.5*4/2)=1 and i=1 gives floor(1.5*4/2)=3. With more workers than anchors,
            // several share one. A count of 0 skips the loop, so no division happens.
            int anchor = Mathf.Min(workerSpawns.Length - 1, Mathf.FloorToInt((i + 0.5f) * workerSpawns.Length / spawnCount));
            // Workers whose anchor has no nav mesh within 3 units are skipped, so fewer than the
            // requested count may appear.
            if (!NavMesh.SamplePosition(workerSpawns[anchor], out NavMeshHit hit, 3f, NavMesh.AllAreas)) continue;
            GameObject worker = Instantiate(workerPrefab, hit.position,
                Quaternion.Euler(0, Random.Range(0, 360), 0), parent);
            worker.name = "Difficulty Roaming Worker " + (i + 1);
            GeneratorWorkerAI ai = worker.GetComponent<GeneratorWorkerAI>();
            if (ai != null)
            {
                // Disabling first stops the AI from updating during the rest of this frame, since
                // Destroy takes effect later.
                ai.enabled = false;
                Destroy(ai);
            }
            EnemyManager combat = worker.GetComponent<EnemyManager>();
            if (combat != null) combat.enabled = true;
        }
    }
}
