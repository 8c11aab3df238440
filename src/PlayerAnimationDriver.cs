using UnityEngine;

/// <summary>
/// Связывает состояние игрока с Animator-контроллером визуальной модели.
///
/// Параметры Animator (объявить в контроллере): Bool IsMoving, триггеры Attack и Leap.
/// Скрипт должен быть на корневом объекте персонажа. Логика кода:
/// <list type="bullet">
/// <item><description>Locomotion: IsMoving = фактическое горизонтальное
/// перемещение при вводе движения — гаснет при упоре в преграду, так что
/// модель не «бегает на месте».</description></item>
/// <item><description>Attack: триггер в момент старта взмаха; во время рывка
/// не срабатывает.</description></item>
/// <item><description>Leap: триггер при рывке — сбрасывает ожидающий Attack.</description></item>
/// </list>
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(FPSController), typeof(PlayerAttack), typeof(Leap))]
public class PlayerAnimationDriver : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Animator visualAnimator;

    [Header("Locomotion")]
    [Tooltip("Ниже этой п.с.-скорости IsMoving выключается — моделька стоит на месте")]
    [SerializeField, Min(0f)] private float movementThreshold = 0.05f;

    private static readonly int IsMoving = Animator.StringToHash("IsMoving");
    private static readonly int Attack = Animator.StringToHash("Attack");
    private static readonly int LeapTrigger = Animator.StringToHash("Leap");

    private FPSController movement;
    private PlayerAttack attack;
    private Leap leap;
    private Vector3 previousPosition;
    /// <summary>
    /// Every Animator call is guarded by this check, because the Animator may be disabled or have
    /// no controller assigned.
    /// </summary>
    private bool HasAnimator =>
        visualAnimator != null && visualAnimator.isActiveAndEnabled && visualAnimator.runtimeAnimatorController != null;

    private void Awake()
    {
        movement = GetComponent<FPSController>();
        attack = GetComponent<PlayerAttack>();
        leap = GetComponent<Leap>();

        if (visualAnimator == null)
        {
            visualAnimator = GetComponentInChildren<Animator>(true);
        }

        if (visualAnimator == null)
        {
            Debug.LogError("PlayerAnimationDriver: Animator визуала не назначен.", this);
        }
    }

    private void OnEnable()
    {
        // Reset on enable so the first LateUpdate after re-enabling does not count the move since
        // disabling as one frame of running.
        previousPosition = transform.position;
        attack.AttackStarted += PlayAttack;
        leap.DashStarted += PlayLeap;
    }

    private void OnDisable()
    {
        attack.AttackStarted -= PlayAttack;
        leap.DashStarted -= PlayLeap;

        if (!HasAnimator)
        {
            return;
        }

        // Parameters are cleared so that, after re-enabling, the model does not resume running or
        // play a stale attack or leap.
        visualAnimator.SetBool(IsMoving, false);
        visualAnimator.ResetTrigger(Attack);
        visualAnimator.ResetTrigger(LeapTrigger);
    }

    private void LateUpdate()
    {
        // Позиция отслеживается даже если Animator сейчас неактивен.
        Vector3 displacement = transform.position - previousPosition;
        previousPosition = transform.position;

        if (!HasAnimator)
        {
            return;
        }

        // When deltaTime is 0 (pause), speed is 0, which avoids dividing by zero. For example,
        // 0.02 m in 0.016 s gives 1.25 units/s.
        float horizontalSpeed = Time.deltaTime > 0f
            ? Vector3.ProjectOnPlane(displacement, movement.SurfaceNormal).magnitude / Time.deltaTime
            : 0f;
        // Both conditions are required: input alone does not start running, and being pushed
        // without input does not either.
        bool moving = movement.CanMove && !leap.IsDashing
                      && movement.MovementInput.sqrMagnitude > 0.001f
                      && horizontalSpeed > movementThreshold;

        visualAnimator.SetBool(IsMoving, moving);
    }

    private void PlayAttack()
    {
        // Во время рывка (и пока играет состояние Leap) Attack не запускается.
        if (!HasAnimator || leap.IsDashing ||
            visualAnimator.GetCurrentAnimatorStateInfo(0).IsTag("Leap"))
            return;
        visualAnimator.SetTrigger(Attack);
    }

    private void PlayLeap()
    {
        if (!HasAnimator)
        {
            return;
        }
        // A pending Attack is reset so the swing does not fire after the leap ends.
        visualAnimator.ResetTrigger(Attack);
        visualAnimator.SetTrigger(LeapTrigger);
    }
}
