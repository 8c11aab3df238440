using UnityEngine;

/// <summary>
/// Конечность врага.
/// Каждая конечность имеет множитель урона и может иметь дочерние конечности,
/// которые отрываются вместе с родительской.
/// </summary>
public class Limb : MonoBehaviour
{
    [Header("Visual Effects")]
    [SerializeField] private GameObject limbPrefab;
    [SerializeField] private GameObject bloodPrefab;

    [Header("Limb Settings")]
    [SerializeField] private Limb[] childLimbs;
    [SerializeField] private float detachForce = 5f;

    [Tooltip("Через сколько секунд оторванная конечность исчезает")]
    [SerializeField] private float destroyDelay = 180f;
    
    [Header("Damage Settings")]
    [Tooltip("Множитель урона общему HP врага при попадании по этой части тела (голова — больше, нога — меньше)")]
    [SerializeField] private float damageMultiplier = 1f;
    
    private bool isDetached;
    private Transform ownerRoot;

    /// <summary>Множитель урона для этой части тела.</summary>
    public float DamageMultiplier => damageMultiplier;

    /// <summary>True if the limb has already been torn off.</summary>
    public bool IsDetached => isDetached;

    private void Awake()
    {
        // The owner root is used to find skinned renderers and body colliders. It falls back to
        // the scene root when there is no EnemyRagdoll.
        EnemyRagdoll owner = GetComponentInParent<EnemyRagdoll>();
        ownerRoot = owner != null
            ? owner.transform
            : transform.root;
    }

    /// <summary>
    /// Отрывает конечность с эффектом. Дочерние конечности отрываются первыми.
    /// С префабом создаётся физическая копия, а оригинал прячется; без
    /// префаба отрывается сам оригинал.
    /// </summary>
    public void Detach(Vector3 hitPoint, Vector3 forceDirection)
    {
        // Guards against a second detach when both a parent and its child are hit.
        if (isDetached) return;

        // Сначала отрываем дочерние конечности.
        if (childLimbs != null)
        {
            foreach (var child in childLimbs)
            {
                if (child != null) child.Detach(hitPoint, forceDirection);
            }
        }

        // Set after the children, so each child spawns its own copy and blood before this one.
        isDetached = true;

        // Эффект крови
        if (bloodPrefab != null)
        {
            Instantiate(bloodPrefab, hitPoint, Quaternion.LookRotation(forceDirection));
        }

        // Физическая копия конечности из префаба.
        if (limbPrefab != null)
        {
            GameObject piece = Object.Instantiate(limbPrefab);

            // По оторванной конечности нельзя лазать.
            if (piece.GetComponent<NonClimbableSurface>() == null)
                piece.AddComponent<NonClimbableSurface>();

            Rigidbody pieceRb;
            Collider pieceCol;

            if (!TryPlaceAtSkinnedPose(piece.transform))
            {
                // Fallback (конечность без SkinnedMeshRenderer): чанк ставится
                // в локальную позу конечности.
                Quaternion spawnRotation =
                    transform.rotation *
                    limbPrefab.transform.localRotation;
                Vector3 spawnPosition =
                    transform.position +
                    transform.rotation * limbPrefab.transform.localPosition;

                piece.transform.SetPositionAndRotation(spawnPosition, spawnRotation);
                piece.transform.localScale = limbPrefab.transform.localScale;
            }

            // Preserve designer-authored collider data where possible.
            pieceRb = piece.GetComponent<Rigidbody>();
            if (pieceRb == null)
                pieceRb = piece.AddComponent<Rigidbody>();

            pieceRb.isKinematic = false;
            pieceRb.useGravity = true;
            // Mass is forced to 2 whatever the prefab says. Continuous detection keeps the fast
            // initial impulse from tunnelling through thin geometry.
            pieceRb.mass = 2f;
            pieceRb.collisionDetectionMode =
                CollisionDetectionMode.ContinuousDynamic;

            pieceCol = piece.GetComponent<Collider>();
            if (pieceCol == null)
            {
                 // Defensive only: the prefab should already provide this collider.
                MeshFilter meshFilter = piece.GetComponent<MeshFilter>();
                // Sized from the mesh bounds in local space; with no mesh it keeps the default
                // unit box.
                BoxCollider inferredCollider = piece.AddComponent<BoxCollider>();

                if (meshFilter != null && meshFilter.sharedMesh != null)
                {
                    Bounds bounds = meshFilter.sharedMesh.bounds;
                    inferredCollider.center = bounds.center;
                    inferredCollider.size = bounds.size;
                }

                pieceCol = inferredCollider;
            }

            pieceCol.isTrigger = false;
            pieceCol.enabled = true;

            // Keep the detached copy from touching the body while it exits.
            Collider[] ownerColliders =
                ownerRoot.GetComponentsInChildren<Collider>(true);

            foreach (Collider ownerCollider in ownerColliders)
            {
                if (ownerCollider != null)
                    Physics.IgnoreCollision(pieceCol, ownerCollider, true);
            }

            // The copy may spawn inside scenery. Only lift it out of
            // geometry; do not re-aim it.
            LiftOutOfGeometry(piece.transform, pieceCol);

            // The force is an impulse, so it depends on mass. The torque is a velocity change that
            // ignores mass, with each axis up to 6 rad/s.
            pieceRb.AddForce(forceDirection * detachForce, ForceMode.Impulse);
            pieceRb.AddTorque(Random.insideUnitSphere * 6f, ForceMode.VelocityChange);

            Destroy(piece, destroyDelay);
        }
        else
        {
            // Без префаба отрывается сам оригинал.
            transform.SetParent(null);

            if (GetComponent<NonClimbableSurface>() == null)
                gameObject.AddComponent<NonClimbableSurface>();

            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb == null)
                rb = gameObject.AddComponent<Rigidbody>();

            rb.isKinematic = false;
            rb.useGravity = true;
            rb.mass = 2f;
            rb.collisionDetectionMode =
                CollisionDetectionMode.ContinuousDynamic;

            Collider col = GetComponent<Collider>();
            if (col != null)
            {
                col.isTrigger = false;
                col.enabled = true;
            }

            rb.AddForce(forceDirection * detachForce, ForceMode.Impulse);
            // Here the torque is a mass-dependent impulse scaled by detachForce, unlike the prefab
            // branch.
            rb.AddTorque(Random.insideUnitSphere * detachForce, ForceMode.Impulse);

            Destroy(gameObject, destroyDelay);
        }

        // Оригинал, заменённый копией, прячется: суставы удаляются,
        // коллайдеры и физика отключаются, масштаб обнуляется.
        if (limbPrefab != null)
        {
            // Joints go first so the hidden original stops pulling on the rest of the ragdoll.
            foreach (CharacterJoint j in GetComponentsInChildren<CharacterJoint>(true))
                Object.Destroy(j);

            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                c.enabled = false;
            }

            foreach (Rigidbody r in GetComponentsInChildren<Rigidbody>(true))
            {
                // Velocities are cleared only while the body is still dynamic; Unity does not
                // support setting velocity on a kinematic body.
                if (!r.isKinematic)
                {
                    r.linearVelocity = Vector3.zero;
                    r.angularVelocity = Vector3.zero;
                }
                r.detectCollisions = false;
                r.isKinematic = true;
                r.useGravity = false;
            }
            // Zero scale also hides everything parented under this limb.
            transform.localScale = Vector3.zero;
        }
    }

    /// <summary>
    /// Ставит чанк в позу этой кости по bindpose SkinnedMeshRenderer владельца.
    /// Возвращает false, если кость не найдена или масштаб вырожден.
    /// </summary>
    private bool TryPlaceAtSkinnedPose(Transform part)
    {
        SkinnedMeshRenderer[] renderers =
            ownerRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);

        foreach (SkinnedMeshRenderer skinnedRenderer in renderers)
        {
            if (skinnedRenderer.sharedMesh == null)
                continue;

            // Bindposes are indexed in the same order as bones, so the bone index selects this
            // limb's bindpose.
            int boneIndex = System.Array.IndexOf(skinnedRenderer.bones, transform);
            Matrix4x4[] bindposes = skinnedRenderer.sharedMesh.bindposes;

            if (boneIndex < 0 || boneIndex >= bindposes.Length)
                continue;

            // Столбец 3 матрицы — мировая позиция.
            Matrix4x4 bindWorld = transform.localToWorldMatrix * bindposes[boneIndex];
            Vector4 c3 = bindWorld.GetColumn(3);
            Vector3 worldPose = new Vector3(c3.x, c3.y, c3.z);

            Vector3 lossy = bindWorld.lossyScale;

            if (lossy.x < 0.01f ||
                lossy.y < 0.01f ||
                lossy.z < 0.01f)
            {
                // A degenerate scale on any axis, including a negative one, stops the search here
                // without trying the remaining renderers.
                return false;
            }

            part.SetPositionAndRotation(
                worldPose,
                bindWorld.rotation
            );

            part.localScale = lossy;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Сдвигает чанк вверх, пока его BoxCollider пересекает геометрию
    /// (не более 40 шагов). Меняется только позиция.
    /// </summary>
    private void LiftOutOfGeometry(Transform part, Collider col)
    {
        BoxCollider box = col as BoxCollider;
        if (box == null)
            return;

        Vector3 lossy = part.lossyScale;
        // Half extents in world units; Abs keeps mirrored scales positive.
        Vector3 half = new Vector3(
            Mathf.Abs(box.size.x * lossy.x),
            Mathf.Abs(box.size.y * lossy.y),
            Mathf.Abs(box.size.z * lossy.z)) * 0.5f;

        // At most 40 steps of 0.05 m, a lift of up to 2 m. After that the piece stays where it is.
        for (int i = 0; i < 40; i++)
        {
            Collider[] hits = Physics.OverlapBox(
                part.TransformPoint(box.center),
                half,
                part.rotation,
                ~0,
                QueryTriggerInteraction.Ignore);

            bool blocked = false;
            foreach (Collider h in hits)
            {
                if (h == col)
                    continue;
                // Owner colliders are skipped because collisions with them are already ignored.
                if (h.transform.IsChildOf(ownerRoot))
                    continue;
                blocked = true;
                break;
            }

            if (!blocked)
                return;

            part.position += Vector3.up * 0.05f;
        }
    }
    
    // Debug - visualize limb position
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireCube(transform.position, Vector3.one * 0.2f);
    }
}
