using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Each frame it reads the keys, then either walks or climbs, turns with the mouse, and applies
/// moveDirection through one Move. While climbing, the surface normal is tracked separately and the
/// body itself only yaws.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class FPSController : MonoBehaviour
{
    public event Action JumpStarted;
    public bool CanMove { get; private set; } = true;

    #region Inspector Fields

    [Header("Functional Options")]
    [Tooltip("Можно ли прыгать")] [SerializeField] private bool canJump = true;
    [Tooltip("Можно ли лазать по стенам и потолкам")] [SerializeField] private bool canClimb = true;

    [Header("Movement Parameters")]
    [Tooltip("Скорость ходьбы по земле")] [SerializeField] private float walkSpeed = 5f;
    [Tooltip("Скорость передвижения по стенам/потолку")] [SerializeField] private float climbSpeed = 3f;
    
    [Header("Look Parameters")]
    [Tooltip("Чувствительность мыши по горизонтали")] [Range(1f, 10f)][SerializeField] private float lookSpeedX = 2f;
    [Tooltip("Чувствительность мыши по вертикали")] [Range(1f, 10f)][SerializeField] private float lookSpeedY = 2f;
    [Tooltip("Максимальный угол взгляда вверх (градусы)")] [Range(1f, 90f)][SerializeField] private float upperLookLimit = 90f;
    [Tooltip("Максимальный угол взгляда вниз (градусы)")] [Range(1f, 90f)][SerializeField] private float lowerLookLimit = 90f;
    
    [Header("Jumping Parameters")]
    [Tooltip("Сила прыжка (начальная вертикальная скорость)")] [SerializeField] private float jumpForce = 8f;
    [Tooltip("Ускорение свободного падения (чем больше, тем быстрее падает)")] [SerializeField] private float gravity = 30f;
    [Tooltip("Высота сферы проверки потолка от центра персонажа")] [SerializeField] private float ceilingCheckHeight = 1.8f;
    [Tooltip("Радиус сферы проверки потолка")] [SerializeField] private float ceilingCheckRadius = 0.3f;
    [Header("Ceiling Check")]
    [Tooltip("Включить проверку потолка над головой (для отскока при прыжке)")] [SerializeField] private bool enableCeilingCheck = false;
    
    [Header("Climbing")]
    [Tooltip("Дистанция удержания от поверхности при лазании")] [SerializeField] private float climbStickDistance = 0.6f;
    [Tooltip("Радиус капсулы-щупа для обнаружения поверхности (feeler size)")] [SerializeField] private float climbDetectionRadius = 0.25f;
    [Tooltip("Дополнительная дальность поиска стены от краёв коллайдера")] [SerializeField] private float wallWalkingExtraRange = 0.3f;
    [Tooltip("Дополнительная дальность вверх для проверки потолка")] [SerializeField] private float ceilingCheckExtraRange = 0.3f;
    [Tooltip("Дополнительная дальность вниз для проверки пола")] [SerializeField] private float groundCheckExtraRange = 0.3f;
    [Tooltip("Минимальный угол наклона поверхности для захвата (градусы)")] [SerializeField] private float minClimbAngle = 30f;
    [Tooltip("Максимальная скорость коррекции позиции при прилипании (меньше = плавнее, но может сползать)")] [SerializeField] private float maxCorrectionSpeed = 10f;
    [Tooltip("Косинус угла, при котором происходит автосход на пол (0.8 ≈ 36°)")] [SerializeField] private float climbToWalkThreshold = 0.8f;
    [Tooltip("Базовая скорость плавного поворота нормали поверхности")] [SerializeField] private float normalRotationSpeed = 10f;
    [Tooltip("Слои, по которым можно лазать")] [SerializeField] private LayerMask climbableLayers = ~0;
    
    #endregion
    
    #region Constants

    private const int WallFeelerCount = 8;
    private const float FlatGroundAngleTolerance = 5f;
    private const float NormalSnapAngleDeg = 60f;
    private const float MaxNormalRotationSpeed = 60f;
    private const float GroundedStickVelocity = -2f;
    private const float CeilingBounceOffset = 0.05f;
    private const float ClimbToWalkExitVelocity = 2f;
    private const float WallJumpVerticalMultiplier = 0.7f;
    private const float WallJumpPushMultiplier = 5f;
    private const float ClimbSlipFallbackSpeedMul = 0.8f;
    private const float LookSensitivityScale = 0.1f;

    #endregion

    #region Cached

    private Camera playerCamera;
    private CharacterController characterController;
    /// <summary>
    /// One scan finds at most eight horizontal feeler hits plus one ceiling hit, so nine slots
    /// never need to grow.
    /// </summary>
    private readonly List<(Vector3 normal, Vector3 point, float distance)> wallHitsBuffer = new List<(Vector3, Vector3, float)>(WallFeelerCount + 1);

    private Vector3 moveDirection;
    private Vector2 currentInput;
    private float rotationX = 0f;
    private float verticalVelocity;

    private Keyboard keyboard;
    private Mouse mouse;
    private bool jumpPressed;

    #endregion

    #region Coyote-time & Buffered jump

    private const float CoyoteTime = 0.12f;
    private const float JumpBufferTime = 0.15f;

    private float coyoteTimer = 0f;
    private float jumpBufferTimer = 0f;

    #endregion

    #region Climbing state

    private const float MinDetectionRange = 0.05f;
    private const float ReattachCooldown = 0.25f;
    private float reattachCooldownTimer = 0f;

    private bool isClimbing = false;
    private Vector3 climbNormal;           // Нормаль поверхности
    private Vector3 currentClimbPoint;     // Точка контакта

    private const float CeilingNormalYThreshold = -0.5f;
    private const float AttachDotThreshold = 0.35f;
    private const float ReacquireStickinessBonus = 0.05f;
    private const float CeilingAngleBuffer = 15f;

    #endregion

    #region Stuck Detection

    private const float StuckDetachTime = 0.35f;
    private const float StuckMoveThresholdSqr = 0.0025f;
    private Vector3 climbStuckCheckPos;
    private float climbStuckTimer = 0f;

    #endregion

    /// <summary>
    /// A non-positive radius falls back to 90% of the controller radius, e.g. 0.5 gives 0.45.
    /// </summary>
    private float CeilingRadius => ceilingCheckRadius > 0f ? ceilingCheckRadius : characterController.radius * 0.9f;

    #region Unity callbacks

    private void Awake()
    {
        // The speeds are scaled once here, so the inspector values act as base speeds and later
        // changes to the multiplier do not reach this instance.
        walkSpeed *= NewGameSettings.MovementMultiplier;
        climbSpeed *= NewGameSettings.MovementMultiplier;

        characterController = GetComponent<CharacterController>();
        playerCamera = GetComponentInChildren<Camera>();
        if (playerCamera == null)
        {
            Debug.LogError("FPSController: камера не найдена среди дочерних объектов.", this);
        }
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    private void Update()
    {
        keyboard = Keyboard.current;
        mouse = Mouse.current;
        // Without a keyboard, mouse or camera the whole frame is skipped, timers included, so they
        // pause rather than run out.
        if (keyboard == null || mouse == null || playerCamera == null)
        {
            return;
        }

        // Timers tick before input is read, so a press this frame starts the buffer at its full
        // 0.15 s.
        UpdateJumpTimers();

        ReadInput();

        if (CanMove)
        {
            if (isClimbing)
            {
                HandleClimbingMovement();
            }
            else
            {
                HandleNormalMovement();
            }
            HandleMouseLook();
            ApplyFinalMovements();
        }
        
        // Сбрасываем флаг одноразового события
        jumpPressed = false;
    }

    private void UpdateJumpTimers()
    {
        jumpBufferTimer -= Time.deltaTime;
        // Refilled every grounded frame and counted down afterwards, so a jump still works up to
        // 0.12 s after walking off an edge.
        coyoteTimer = characterController.isGrounded ? CoyoteTime : coyoteTimer - Time.deltaTime;
        reattachCooldownTimer -= Time.deltaTime;
    }

    #endregion

    #region Input / Movement

    private void ReadInput()
    {
        float verticalInput = 0f;
        float horizontalInput = 0f;

        if (keyboard.wKey.isPressed) verticalInput += 1f;
        if (keyboard.sKey.isPressed) verticalInput -= 1f;
        if (keyboard.dKey.isPressed) horizontalInput += 1f;
        if (keyboard.aKey.isPressed) horizontalInput -= 1f;

        currentInput = new Vector2(horizontalInput, verticalInput);

        if (keyboard.spaceKey.wasPressedThisFrame)
        {
            jumpPressed = true;
            jumpBufferTimer = JumpBufferTime;
        }
    }

    /// <summary>
    /// Steps the controller with a supplied input and dt, skipping device reads and mouse look.
    /// Jumps here come only from the buffer timer, which this method does not set.
    /// </summary>
    public void DebugStep(Vector2 input, float dt)
    {
        jumpBufferTimer -= dt;
        coyoteTimer = characterController.isGrounded ? CoyoteTime : coyoteTimer - dt;
        reattachCooldownTimer -= dt;

        currentInput = input;
        if (!CanMove)
        {
            return;
        }
        if (isClimbing)
        {
            HandleClimbingMovement();
        }
        else
        {
            HandleNormalMovement();
        }
        characterController.Move(moveDirection * dt);
    }

    private void HandleNormalMovement()
    {
        // Normalized so diagonals are not faster: W and D together give length 1 rather than about
        // 1.41.
        Vector3 inputDirection = (transform.forward * currentInput.y + transform.right * currentInput.x).normalized;
        moveDirection = inputDirection * walkSpeed;

        HandleVerticalMovement();
    }

    private void HandleVerticalMovement()
    {
        bool grounded = characterController.isGrounded;

        if (grounded)
        {
            // A small constant downward speed keeps the controller touching the ground, so
            // isGrounded stays true after the next Move.
            verticalVelocity = GroundedStickVelocity;
        }
        else
        {
            verticalVelocity -= gravity * Time.deltaTime;

            // Checked only while rising. Upward speed is cut and the body is nudged 0.05 down so
            // the next frame starts clear of the ceiling.
            if (enableCeilingCheck && verticalVelocity > 0f && CheckCeilingAbove())
            {
                verticalVelocity = 0f;
                characterController.Move(Vector3.down * CeilingBounceOffset);
            }
        }

        // A buffered press counts while grounded or within coyote time. Clearing both timers stops
        // the same press or window from jumping twice.
        if (canJump && jumpBufferTimer > 0f && (grounded || coyoteTimer > 0f))
        {
            JumpStarted?.Invoke();
            verticalVelocity = jumpForce;
            jumpBufferTimer = 0f;
            coyoteTimer = 0f;
            jumpPressed = false;
        }

        moveDirection.y = verticalVelocity;
    }

    private bool CheckCeilingAbove()
    {
        Vector3 sphereCenter = transform.position + Vector3.up * ceilingCheckHeight;
        return Physics.CheckSphere(sphereCenter, CeilingRadius);
    }

    #endregion

    #region Climbing logic

    // Обнаружение коллизий при движении
    private void OnControllerColliderHit(ControllerColliderHit hit)
    {
        // Grabbing is refused while blocked, while already climbing, or during the cooldown after
        // letting go, so a detach is not undone by the very next contact.
        if (!canClimb || !CanMove || isClimbing || reattachCooldownTimer > 0f)
        {
            return;
        }

        if (!IsClimbableCollider(hit.collider))
        {
            return;
        }

        // Если угол нормали относительно мира (Up) меньше порога -> поверхность пола
        if (Vector3.Angle(Vector3.up, hit.normal) < minClimbAngle)
        {
            return;
        }

        // Не захватываем потолок
        if (hit.normal.y < CeilingNormalYThreshold)
        {
            // A ceiling (normal more than 120° from up) is grabbed only from the air and
            // regardless of move direction. Touching one while grounded does nothing.
            if (characterController.isGrounded)
            {
                return;
            }
        }
        else
        {
            // Захватываем только если игрок двигается В СТЕНУ
            // Это предотвращает случайный захват при "евшении" стены за спину или при обходе угла
            Vector3 horizontalMove = moveDirection;
            horizontalMove.y = 0;

            // With no horizontal movement the direction test is skipped and any qualifying wall is
            // grabbed.
            if (horizontalMove.sqrMagnitude > 0.0001f)
            {
                // Если движение противоположно нормали (угол > 90 град) -> движемся в стену.
                // 0.35 порог чувствительности (~110 градусов). Можно немного покрутить вокруг угла.
                float dot = Vector3.Dot(horizontalMove.normalized, -hit.normal);
                // The move must point within about 69.5° of straight into the wall, since
                // acos(0.35) ≈ 69.5°.
                if (dot < AttachDotThreshold) 
                {
                    return;
                }
            }
        }

        StartClimbing(hit.normal, hit.point);
    }
    
    // Сканирует пространство вокруг персонажа, возвращает true если найдена поверхность
    // normal и point выводятся через out-параметры
    private bool TryGetWallNormal(float feelerSize, out Vector3 normal, out Vector3 point)
    {
        // Every range is at least 0.05, so a zero or negative setting never yields a zero-length
        // cast.
        Vector3 center = transform.position + characterController.center;
        float horizontalRange = Mathf.Max(MinDetectionRange, characterController.radius + wallWalkingExtraRange);
        float ceilingRange = Mathf.Max(MinDetectionRange, characterController.height * 0.5f + ceilingCheckExtraRange + feelerSize);
        float groundRange = Mathf.Max(MinDetectionRange, characterController.height * 0.5f + groundCheckExtraRange + feelerSize);
        
        wallHitsBuffer.Clear();

        CollectHorizontalWallHits(center, horizontalRange, feelerSize);
        CollectCeilingHit(center, ceilingRange, feelerSize);

        if (wallHitsBuffer.Count > 0)
        {
            PickBestWallHit(out normal, out point);
            return true;
        }

        return TryGetGroundFallback(center, groundRange, out normal, out point);
    }

    /// Собирает подходящие горизонтальные удары щупа в wallHitsBuffer.
    private void CollectHorizontalWallHits(Vector3 center, float horizontalRange, float feelerSize)
    {
        for (int i = 0; i < WallFeelerCount; i++)
        {
            if (TryHorizontalHitAt(center, horizontalRange, feelerSize, i, out var hitResult))
            {
                wallHitsBuffer.Add(hitResult);
            }
        }
    }

    /// Пробует выпустить горизонтальный щуп под индексом dirIndex и, если подходящий,
    /// записывает результат в out-параметр и возвращает true.
    private bool TryHorizontalHitAt(Vector3 center, float horizontalRange, float feelerSize, int dirIndex,
        out (Vector3 normal, Vector3 point, float distance) result)
    {
        // Eight world-space directions 45° apart starting at +X, independent of where the player
        // faces.
        float angle = dirIndex * (360f / WallFeelerCount) * Mathf.Deg2Rad;
        Vector3 dir = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));

        if (Physics.SphereCast(center, feelerSize, dir, out RaycastHit hit, horizontalRange, climbableLayers))
        {
            if (IsClimbableCollider(hit.collider))
            {
                // Accepts normals between minClimbAngle and 180 - minClimbAngle from up, e.g. 30°
                // to 150° with the default, leaving floors and ceilings to the vertical probes.
                float angleToUp = Vector3.Angle(Vector3.up, hit.normal);
                
                // Игнорируем потолок и пол
                if (angleToUp > minClimbAngle && angleToUp < 180f - minClimbAngle)
                {
                    result = (hit.normal, hit.point, hit.distance);
                    return true;
                }
            }
        }

        result = default;
        return false;
    }

    /// Выпускает вертикальный (вверх) щуп и, если он попал в подходящую нормаль потолка,
    /// добавляет результат в буфер.
    private void CollectCeilingHit(Vector3 center, float verticalRange, float feelerSize)
    {
        if (Physics.SphereCast(center, feelerSize, Vector3.up, out RaycastHit hit, verticalRange, climbableLayers))
        {
            if (IsClimbableCollider(hit.collider))
            {
                float angleToUp = Vector3.Angle(Vector3.up, hit.normal);
                
                // Нормаль потолка направлена вниз (угол > 90). Берем с запасом (105+).
                // Если мы уже на потолке, порог 97.5, чтобы удержать при отставании.
                float threshold = isClimbing && climbNormal.y < CeilingNormalYThreshold ? 90f + CeilingAngleBuffer * 0.5f : 90f + CeilingAngleBuffer;
                
                // The bar is 105° normally and 97.5° while already on a ceiling, so an existing
                // ceiling grip holds where a fresh grab would not.
                if (angleToUp > threshold)
                {
                    wallHitsBuffer.Add((hit.normal, hit.point, hit.distance));
                }
            }
        }
    }

    private bool IsSelfCollider(Collider hitCollider)
    {
        // IsChildOf is also true for the transform itself, so the player's root collider counts as
        // its own.
        return hitCollider != null && hitCollider.transform.IsChildOf(transform);
    }

    /// Возвращает true, если коллайдер можно захватывать (в слоях сабжа, не
    /// триггер, не сам игрок). LayerMask.value — двоичная маска слоёв.
    public bool IsClimbableCollider(Collider surface)
    {
        // The layer bit must be in climbableLayers. Anything under a SoldierAI, EnemyManager,
        // EnemyRagdoll or NonClimbableSurface component is never climbable.
        return surface != null &&
            !surface.isTrigger &&
            !IsSelfCollider(surface) &&
            (climbableLayers.value & (1 << surface.gameObject.layer)) != 0 &&
            surface.GetComponentInParent<SoldierAI>() == null &&
            surface.GetComponentInParent<EnemyManager>() == null &&
            surface.GetComponentInParent<EnemyRagdoll>() == null &&
            surface.GetComponentInParent<NonClimbableSurface>() == null;
    }

    /// Выбирает ближайший удар из wallHitsBuffer, с предпочтением к just-detached
    /// поверхности (бонус стабильности). Результат — через out-параметры normal и point.
    private void PickBestWallHit(out Vector3 normal, out Vector3 point)
    {
        float minDist = float.MaxValue;
        Vector3 bestNormal = Vector3.zero;
        Vector3 bestPoint = Vector3.zero;
        
        foreach (var hitTuple in wallHitsBuffer)
        {
            float effectiveDist = hitTuple.distance;

            // Бонус за продолжение того же лазания (делает алгоритм стабильным при вхождении в угол)
            if (isClimbing && climbNormal != Vector3.zero &&
                Vector3.Dot(climbNormal, hitTuple.normal) > 0.9f)
            {
                // Hits within about 25.8° of the current normal (dot > 0.9) count as 0.05 closer,
                // so another surface must be clearly nearer to take over. On equal distance the
                // earlier hit wins: horizontal feelers in order, then the ceiling.
                effectiveDist -= ReacquireStickinessBonus;
            }

            if (effectiveDist < minDist)
            {
                minDist = effectiveDist;
                bestNormal = hitTuple.normal;
                bestPoint = hitTuple.point;
            }
        }

        normal = bestNormal;
        point = bestPoint;
    }

    /// Резервный луч вниз под ногами, если периметр щупов пуст. Срабатывает, только
    /// если поверхность ровная (угол ≤ FlatGroundAngleTolerance от горизонта),
    /// чтобы не приклеиваться при спуске по пологому склону.
    private bool TryGetGroundFallback(Vector3 center, float verticalRange, out Vector3 normal, out Vector3 point)
    {
        if (Physics.Raycast(center, Vector3.down, out RaycastHit raycastHit, verticalRange, climbableLayers))
        {
            // Only ground within 5° of level qualifies.
            if (IsClimbableCollider(raycastHit.collider) && Vector3.Angle(Vector3.up, raycastHit.normal) < FlatGroundAngleTolerance)
            {
                normal = raycastHit.normal;
                point = raycastHit.point;
                return true;
            }
        }

        normal = Vector3.zero;
        point = Vector3.zero;
        return false;
    }

    private void StartClimbing(Vector3 normal, Vector3 point) {
        isClimbing = true;
        climbNormal = normal;
        currentClimbPoint = point;

        // Falling speed is dropped on grab, and stuck tracking restarts from the grab position.
        verticalVelocity = 0f;
        jumpPressed = false;

        climbStuckCheckPos = transform.position;
        climbStuckTimer = 0f;
    }

    // Основная логика передвижения на стенах и потолках
    private void HandleClimbingMovement()
    {
        // 0. Проверка застревания (Stuck Detection)
        // Если игрок давит на клавиши, но позиция не меняется - отлипаем.
        if (currentInput.sqrMagnitude < 0.01f ||
            (transform.position - climbStuckCheckPos).sqrMagnitude > StuckMoveThresholdSqr)
        {
            // The stuck timer resets whenever there is no input or the body has moved more than
            // 0.05 units (square root of 0.0025) since the last reset.
            climbStuckCheckPos = transform.position;
            climbStuckTimer = 0f;
        }
        else
        {
            climbStuckTimer += Time.deltaTime;
            // Holding keys for over 0.35 s with less than 0.05 units of progress lets go.
            if (climbStuckTimer > StuckDetachTime)
            {
                // Застряли - сбрасываем движение и отлипаем
                verticalVelocity = 0f;
                moveDirection = Vector3.zero;
                DetachFromSurface();
                return;
            }
        }

        // 1. Авто-слазание на землю (если нормаль стала вертикальной)
        if (characterController.isGrounded && climbNormal.y > climbToWalkThreshold)
        {
            // Grounded on a surface whose normal is within about 36.9° of up (y > 0.8), climbing
            // ends with no velocity, so the player simply stands.
            DetachFromSurface();
            verticalVelocity = 0f;
            moveDirection = Vector3.zero;
            return; // Без джампа!
        }

        // А. Мгновенный сход при нажатии jump (обработано в блоке jumpPressed ниже),
        // но если мы стоим и нажали jump у пола — обычный выход в HandleVerticalMovement.

        // Б. Детекция выхода на верхней части стены (Wall -> Ground transition)
        // Если мы лезем по стене (normal.y < 1), ослабляем хват и выпрыгиваем вверх для "перелезания"
        if (!characterController.isGrounded && climbNormal.y > climbToWalkThreshold && currentInput.y > LookSensitivityScale)
        {
            // Airborne on a floor-like surface with forward held, the player lets go with an
            // upward speed of 2. Input is -1, 0 or 1, so above 0.1 means W.
            DetachFromSurface();
            verticalVelocity = ClimbToWalkExitVelocity; // Вылетаем вверх на край
            moveDirection = Vector3.zero;
            return;
        }

        // 1. Локальная система на поверхности
        Vector3 cameraForward = playerCamera.transform.forward;
        Vector3 cameraRight = playerCamera.transform.right;

        // 2. Локальные оси по поверхности. Избегаем деления Cross(dir, normal) на нуле
        Vector3 playerForward = transform.forward;
        // Only yaw is applied to the body in this class, so its forward is level. The projection
        // collapses only when facing a near-vertical wall straight on or straight away, and then
        // up along the wall is used.
        Vector3 bodyForwardOnPlane = Vector3.ProjectOnPlane(playerForward, climbNormal);
        if (bodyForwardOnPlane.sqrMagnitude < 0.01f)
        {
            // Вырожденный случай (персонаж смотрел вдоль самой нормали — очень круто):
            // подставляем ближайший допустимый горизонтальный вектор
            bodyForwardOnPlane = Vector3.ProjectOnPlane(Vector3.up, climbNormal);
        }
        bodyForwardOnPlane.Normalize();

        // Стабилизация: как камера смотрит вдоль норали
        Vector3 cameraForwardOnPlane = Vector3.ProjectOnPlane(cameraForward, climbNormal);
        // Kept on the camera's side so forward input does not reverse.
        if (Vector3.Dot(bodyForwardOnPlane, cameraForwardOnPlane) < 0f)
        {
            bodyForwardOnPlane = -bodyForwardOnPlane; // "Вперёд" остаётся вперёд
        }

        // Защита от вертикальной камеры: где камера вперед почти параллельна нормали, мы выводим
        // лево и вперед, основанные на повороте тела.
        float verticalFade = Mathf.Clamp01(1f - cameraForwardOnPlane.magnitude / 0.4f);
        // verticalFade is 0 once the camera's projection on the surface reaches 0.4 and 1 when it
        // is zero. At 0.2, forward is an even mix of camera and body directions.
        Vector3 forwardSource = cameraForwardOnPlane.sqrMagnitude > 0.0001f
            ? Vector3.Lerp(cameraForwardOnPlane.normalized, bodyForwardOnPlane, verticalFade).normalized
            : bodyForwardOnPlane;

        Vector3 rightDir = Vector3.Cross(climbNormal, forwardSource).normalized;
        // Flipped to match the camera's right so D always moves toward screen right.
        if (Vector3.Dot(rightDir, cameraRight) < 0f)
        {
            rightDir = -rightDir;
        }
        Vector3 climbVelocity = (forwardSource * currentInput.y + rightDir * currentInput.x).normalized * climbSpeed;

        // 3. Сила прилипания / Отток
        // Если смотрим вниз (по нормали -Y), нам не нужно "сопротивление" вверх (climbVelocity).
        // Мы не хотим драться с гравитацией или бороться, когда скользим по потолку
        bool isSlidingDown = climbNormal.y < 0f;
        // upAmount is the share of the input direction pointing along the normal, never negative.
        // That share of climbSpeed is added along the normal.
        Vector3 lookDir = isSlidingDown
            ? (cameraForward * currentInput.y + cameraRight * currentInput.x).normalized
            : (transform.forward * currentInput.y + transform.right * currentInput.x).normalized;
        float upAmount = Mathf.Max(0f, Vector3.Dot(lookDir, climbNormal));

        // Добавляем силу прилипания, только если мы смотрим ВВЕРХ
        climbVelocity += climbNormal * (upAmount * climbSpeed);

        // 4. Коррекция дистанции (Spring)
        // Мы корректируем позицию ДО перемещения, чтобы не дергаться.
        // Дистанция зависит от высоты центра CharacterController. 
        float actualDistToSurface, distError;
        Vector3 correction;
        Vector3 moveDelta;

        // Main normal может устареть пока мы карабкаемся (изгиб, новый щуп дал лучшую нормаль).
        // Валидируем её лучом в сторону -climbNormal от коллайдера. Если контакта нет и переключиться
        // некуда — позиционная коррекция откажет secondary нормали, сработает фолбэк
        // («скольжение вниз» либо детач у земли на ровном полу).
        if (!CheckCurrentNormalContact())
        {
            // The current normal lost contact, so all feelers rescan for a replacement.
            if (TryGetWallNormal(climbDetectionRadius, out Vector3 newSurfaceNormal, out Vector3 newSurfacePoint))
            {
                SmoothUpdateNormal(newSurfaceNormal, newSurfacePoint);
            }
            else
            {
                // Пропала вся поверхность (угол между соседними стенами?).
                // Чтобы не застревать в воздухе и не улетать вдоль старой нормали —
                // честно опускаемся и отлипаем.
                moveDirection = Vector3.zero;
                // On a downward-facing surface only the downward part of the climb speed is kept.
                // Elsewhere 80% of its vertical part carries into the fall.
                verticalVelocity = isSlidingDown ? Mathf.Min(0f, climbVelocity.y) : climbVelocity.y * ClimbSlipFallbackSpeedMul;
                DetachFromSurface();
                return;
            }
        }

        // Компенсируем сам собой ушедший отступ и устраняем любой накопившийся дрейф за шаг,
        // распределяя остаток поровну между последовательными кадрами.
        actualDistToSurface = Vector3.Dot(transform.TransformPoint(characterController.center) - currentClimbPoint, climbNormal);
        // A positive error means the center is closer to the surface than climbStickDistance, and
        // the correction pushes it out along the normal.
        distError = climbStickDistance - actualDistToSurface;

        // Корректируем максимум maxCorrectionSpeed * Time.deltaTime за кадр
        float oneFrameStep = maxCorrectionSpeed * Time.deltaTime;
        // Each frame corrects at most maxCorrectionSpeed * deltaTime, e.g. 10 * 0.016 = 0.16
        // units, so a large gap closes over several frames.
        float targetAdjust = Mathf.Clamp(distError, -oneFrameStep, oneFrameStep);
        correction = climbNormal * targetAdjust;

        // This is turned into a velocity below so ApplyFinalMovements can scale it by deltaTime
        // like ground movement.
        moveDelta = climbVelocity * Time.deltaTime + correction;
        //  --=== 5. Применение движения ===--  //
        // Устанавливаем moveDirection так, чтобы так же как и в наземных движениях,
        // применить Move к CharacterController в ApplyFinalMovements().
        // When deltaTime is 0 (pause), moveDelta is 0 as well, and the velocity is 0.
        moveDirection = Time.deltaTime > 0f ? moveDelta / Time.deltaTime : Vector3.zero;
        
        // 6. Wall Jump (Обработка прыжка при прилипании)
        if (jumpPressed)
        {
            // Выход с сильным прыжком (пол ИЛИ стена)
            JumpStarted?.Invoke();
            // Wall jump with defaults: 8 * 0.7 = 5.6 upward, used by walking movement on the
            // following frames, plus a push of 5 along the normal this frame.
            verticalVelocity = jumpForce * WallJumpVerticalMultiplier;
            moveDirection += climbNormal * WallJumpPushMultiplier; // Оттолкнуться сильнее
            // Detaching starts the reattach cooldown, so the push away is not cancelled by
            // grabbing the same wall.
            DetachFromSurface();
            jumpPressed = false; // Сбрасываем, чтобы не сработал обычный прыжок
        }
    }

    // Контактная проверка: луч под angle climbNormal от текущей стороны коллайдера
    // проверяет, что нормаль всё ещё направлена в нужную сторону.
    // Если контакта нет и альтернатива невозможна — позиционный перенос secondary сломается,
    // покажет ошибку расстояния — и HandleClimbingMovement сработает fallback.
    private bool CheckCurrentNormalContact()
    {
        // With defaults the probe reaches 0.6 + 0.25 = 0.85 from the center, using a sphere half
        // the detection radius.
        float range = climbStickDistance + climbDetectionRadius;
        Vector3 origin = transform.position + characterController.center;
        // A hit also refreshes the normal and contact point, so they stay current every frame
        // while in contact.
        if (Physics.SphereCast(origin, climbDetectionRadius * 0.5f, -climbNormal,
            out RaycastHit hit, range, climbableLayers))
        {
            if (IsClimbableCollider(hit.collider))
            {
                SmoothUpdateNormal(hit.normal, hit.point);
                return true;
            }
        }
        return false;
    }

    private void SmoothUpdateNormal(Vector3 newNormal, Vector3 point)
    {
        // A zero normal is replaced outright, since no angle or blend from zero is meaningful.
        if (climbNormal == Vector3.zero)
        {
            climbNormal = newNormal;
        }
        else
        {
            float angleDiff = Vector3.Angle(climbNormal, newNormal);
            
            // На крутых сменах плоскости (стена <-> пол/потолок) происходит
            // смена 'вверх'/'вниз' (скачек между Up и Down). Применяем резкий фиксированный лимит, 
            // так как Slerp между взаимоисключающими нормалями даст случайные направления
            // и заставит персонаж упасть или вращать камеру вечно.
            if (angleDiff > NormalSnapAngleDeg)
            {
                climbNormal = newNormal;
            }
            else
            {
                // Базовая скорость + доп. скорость в зависимости от изгиба земли под ногами
                float rotationSpeed = Mathf.Clamp(normalRotationSpeed + angleDiff * 0.5f, normalRotationSpeed, MaxNormalRotationSpeed);
                // Speed grows by half the angle, e.g. 20° gives 10 + 10 = 20, so one frame blends
                // 20 * 0.016 = 0.32 of the way. Turns over 60° snap, so defaults never exceed 40
                // of the 60 cap.
                climbNormal = Vector3.Slerp(climbNormal, newNormal, rotationSpeed * Time.deltaTime);
            }
        }

        // The contact point is always replaced, even when the normal is only partly blended.
        currentClimbPoint = point;
    }

    private void DetachFromSurface()
    {
        isClimbing = false;
        // This cooldown blocks regrabbing through OnControllerColliderHit for 0.25 s.
        reattachCooldownTimer = ReattachCooldown;
    }

    #endregion

    #region Public API

    public bool IsClimbing => isClimbing;

    public Vector2 MovementInput => currentInput;

    public Vector3 SurfaceNormal => isClimbing ? climbNormal : Vector3.up;

    /// Блокирует/разрешает реакцию контроллера на ввод
    public void SetMovementEnabled(bool canMove)
    {
        // Blocking stops walking, climbing, mouse look and new grabs. Timers and the jump buffer
        // still run.
        CanMove = canMove;
    }

    /// Принудительно отлипает от любой поверхности и гасит вертикальную скорость.
    public void ForceDetach()
    {
        if (isClimbing)
        {
            DetachFromSurface();
            verticalVelocity = GroundedStickVelocity;
        }
    }

    #endregion

    #region Mouse look

    private void HandleMouseLook()
    {
        Vector2 mouseDelta = mouse.delta.ReadValue();

        // Pitch lives on the camera only and is clamped to -lowerLookLimit..upperLookLimit. A
        // 10-pixel move at sensitivity 2 turns 10 * 2 * 0.1 = 2°.
        rotationX -= mouseDelta.y * lookSpeedY * LookSensitivityScale;
        rotationX = Mathf.Clamp(rotationX, -lowerLookLimit, upperLookLimit);
        playerCamera.transform.localRotation = Quaternion.Euler(rotationX, 0f, 0f);

        // Yaw turns the body even while climbing, so climbing direction comes from the tracked
        // normal, not from body tilt.
        transform.Rotate(Vector3.up, mouseDelta.x * lookSpeedX * LookSensitivityScale);
    }

    #endregion

    #region Apply

    private void ApplyFinalMovements()
    {
        characterController.Move(moveDirection * Time.deltaTime);
    }

    #endregion

    #region Gizmos

    private void OnDrawGizmosSelected()
    {
        // Gizmos can draw in the editor before Awake has run, so the controller is fetched here.
        if (characterController == null)
        {
            characterController = GetComponent<CharacterController>();
        }

        if (enableCeilingCheck)
        {
            Gizmos.color = Color.yellow;
            Vector3 ceilSphereCenter = transform.position + Vector3.up * ceilingCheckHeight;
            Gizmos.DrawWireSphere(ceilSphereCenter, CeilingRadius);
        }

        if (isClimbing)
        {
            // Центрируем гизмо взаимодействия щупа именно по динамическому CharacterController.center, чтобы гизмос от CC.center
            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(transform.position + characterController.center, climbDetectionRadius);

            // Показать нормаль
            Gizmos.color = Color.red;
            Gizmos.DrawRay(transform.position, climbNormal * 2f);
        }

        DrawFeelerGizmos();
    }

    private void DrawFeelerGizmos()
    {
        if (characterController == null)
        {
            return;
        }

        Vector3 center = transform.position + characterController.center;
        float horizontalRange = characterController.radius + wallWalkingExtraRange;
        float ceilingRange = characterController.height * 0.5f + ceilingCheckExtraRange + climbDetectionRadius;
        float groundRange = characterController.height * 0.5f + groundCheckExtraRange + climbDetectionRadius;
        float size = climbDetectionRadius; // Визуализация реального объёма щупа

        // 1. Горизонтальные щупы (8 направлений)
        for (int i = 0; i < WallFeelerCount; i++)
        {
            float angle = i * (360f / WallFeelerCount) * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            Vector3 target = center + dir * horizontalRange;

            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(center, target);
            Gizmos.DrawWireSphere(target, size);
        }

        // 2. Вертикальный щуп (Вверх)
        Vector3 ceilStart = center + Vector3.up * (characterController.height * 0.5f + size * 0.5f);
        Vector3 ceilTarget = ceilStart + Vector3.up * ceilingRange;
        
        Gizmos.color = Color.magenta;
        Gizmos.DrawLine(ceilStart, ceilTarget);
        Gizmos.DrawWireSphere(ceilTarget, size);

        // 3. Вертикальный щуп (Вниз)
        Vector3 floorStart = center - Vector3.up * (characterController.height * 0.5f + size * 0.5f);
        Vector3 floorTarget = floorStart + Vector3.down * groundRange;
        
        Gizmos.color = Color.yellow;
        Gizmos.DrawLine(floorStart, floorTarget);
        Gizmos.DrawWireSphere(floorTarget, size);
    }

    #endregion

}
