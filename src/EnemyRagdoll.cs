using UnityEngine;

/// <summary>
/// Switches an enemy between animated and physics-driven states. Awake starts it animated. Once
/// ActivateRagdoll runs, the ragdoll stays on, because only Awake calls SetRagdollActive with
/// false.
/// </summary>
public class EnemyRagdoll : MonoBehaviour
{
    [Header("Ragdoll Settings")]
    [SerializeField] private float forceMultiplier = 1f; // Множитель силы, которая будет применяться к рэгдоллу
    
    private Animator animator; // Ссылка на аниматор
    private Rigidbody[] ragdollRigidbodies; // Массив всех ригидбоди на объекте и дочерних
    private Collider[] ragdollColliders; // Массив всех коллайдеров на объекте и дочерних
    private Collider mainCollider; // Основной коллайдер объекта
    private bool isRagdollActive = false; // Флаг активного ragdoll состояния
    
    void Awake()
    {
        // Получаем ссылку на аниматор
        animator = GetComponent<Animator>();
        
        // Получаем все ригидбоди в этом объекте и дочерних объектах
        ragdollRigidbodies = GetComponentsInChildren<Rigidbody>();
        
        // Получаем все коллайдеры в этом объекте и дочерних объектах
        ragdollColliders = GetComponentsInChildren<Collider>();
        
        // Получаем основной коллайдер объекта
        mainCollider = GetComponent<Collider>();
        
        // Изначально деактивируем ragdoll
        SetRagdollActive(false);
    }
    
    // Метод для включения/выключения ragdoll состояния
    private void SetRagdollActive(bool active)
    {
        // Настраиваем ригидбоди
        foreach (var rb in ragdollRigidbodies)
        {
            // Проверяем, не является ли конечность отделенной от тела
            Limb limb = rb.GetComponentInParent<Limb>();
            // A Limb with IsDetached set stays kinematic, gravity-free and collision-less in both
            // states, so toggling the ragdoll never moves it.
            if (limb != null && limb.IsDetached)
            {
                // Для отделенных конечностей всегда используем кинематику и отключаем гравитацию
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.detectCollisions = false; // Полностью отключаем коллизии для отделенных конечностей
            }
            else
            {
                // Для обычных конечностей ведем себя по-прежнему
                // Когда ragdoll активен - делаем объекты динамическими (не кинематическими)
                rb.isKinematic = !active;
                rb.useGravity = active;
                
                // Для большей точности коллизий включаем непрерывное обнаружение
                if (active)
                {
                    // This is set only on activation, because the hit impulse can be large and
                    // continuous detection keeps fast limbs from passing through thin colliders.
                    // Deactivation leaves the mode as it was.
                    rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                }
            }
        }
        
        // Настраиваем коллайдеры (кроме основного)
        foreach (var col in ragdollColliders)
        {
            // Пропускаем основной коллайдер, если он содержится в этом массиве
            if (col == mainCollider)
                continue;
                
            // Проверяем, не является ли конечность отделенной от тела
            Limb limb = col.GetComponentInParent<Limb>();
            if (limb != null && limb.IsDetached)
            {
                // Для отделенных конечностей всегда отключаем все коллайдеры
                col.enabled = false;
            }
            else
            {
                // Для обычных конечностей ведем себя по-прежнему
                col.enabled = true;
                // Body colliders stay enabled in both states. As triggers they still report
                // overlaps without pushing anything.
                col.isTrigger = !active; // В активном режиме коллайдеры НЕ должны быть триггерами для физического взаимодействия
            }
        }
        
        isRagdollActive = active;
    }
    
    // Метод для активации ragdoll состояния с определенной силой
    public void ActivateRagdoll(Vector3 forceDirection, float forceAmount)
    {
        // Hits after the collapse are ignored, so the impulse lands only once.
        if (isRagdollActive)
            return; // Если ragdoll уже активен, игнорируем
        
        // Отключаем аниматор, чтобы не конфликтовал с физикой
        if (animator != null)
        {
            // A running Animator keeps writing bone poses, which would override the physics.
            animator.enabled = false;
        }
        
        // Отключаем NavMeshAgent, чтобы не конфликтовал с физикой
        var agent = GetComponent<UnityEngine.AI.NavMeshAgent>();
        if (agent != null)
        {
            agent.enabled = false;
        }
        
        // Отключаем основной коллайдер (капсулу)
        if (mainCollider != null)
        {
            // The capsule is turned off before the limb colliders become solid, so they do not
            // push against it.
            mainCollider.enabled = false;
        }
        
        // Устанавливаем ragdoll в активное состояние
        SetRagdollActive(true);
        
        // Применяем силу ко всем релевантным ригидбоди (исключая отделенные конечности)
        ApplyForceToRagdoll(forceDirection, forceAmount * forceMultiplier);
    }
    
    // Метод для применения силы ко всем ригидбоди
    private void ApplyForceToRagdoll(Vector3 forceDirection, float forceAmount)
    {
        // Only bodies made dynamic above are pushed, which leaves out detached limbs. The
        // direction is normalized: with forceAmount 10 and forceMultiplier 1.5 each body gets an
        // impulse of 15 whatever the direction's length, and a zero direction pushes nothing.
        foreach (var rb in ragdollRigidbodies)
        {
            // Проверяем, не является ли это ригидбоди отсоединенной конечности
            if (!rb.isKinematic)
            {
                // Применяем силу
                rb.AddForce(forceDirection.normalized * forceAmount, ForceMode.Impulse);
            }
        }
    }
    
    // Метод для проверки, активен ли ragdoll
    public bool IsRagdollActive()
    {
        return isRagdollActive;
    }
}
