/*
 * Turns player events and measured movement into sound on three sources. Handlers for swing start,
 * bite hit, dash and jump pick a clip variant through PlayVariant on the action source. LateUpdate
 * turns horizontal displacement into footsteps on the step source and fades a looping idle layer
 * in or out on the idle source. OnEnable subscribes to the events and OnDisable unsubscribes and
 * silences every source. Death stops them through Died, and Alive gates each play handler and the
 * per-frame logic.
 */
using UnityEngine;

/// <summary>
/// Связывает состояние игрока со звуком. Параметры движения и атаки не меняет.
///
/// Действия играют в одном источнике PlayOneShot: укус, попадание, рывок и
/// прыжок не режут друг друга. Шаги используют отдельный источник по
/// пройденной дистанции, а дыхание — зацикленный тихий слой в покое на земле.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(FPSController), typeof(PlayerAttack), typeof(Leap))]
public class PlayerAudioDriver : MonoBehaviour
{
    [Header("Sources")]
    [SerializeField] private AudioSource actionSource;
    [SerializeField] private AudioSource stepSource;
    [SerializeField] private AudioSource idleSource;

    [Header("Clips")]
    [SerializeField] private AudioClip[] bites;
    [SerializeField] private AudioClip[] biteHits;
    [SerializeField] private AudioClip[] leaps;
    [SerializeField] private AudioClip[] jumps;
    [SerializeField] private AudioClip[] steps;
    [SerializeField] private AudioClip idleLoop;

    [Header("Mix")]
    [SerializeField, Range(0f, 1f)] private float biteVolume = 0.8f;
    [SerializeField, Range(0f, 1f)] private float biteHitVolume = 0.95f;
    [SerializeField, Range(0f, 1f)] private float leapVolume = 0.75f;
    [SerializeField, Range(0f, 1f)] private float jumpVolume = 0.55f;
    [SerializeField, Range(0f, 1f)] private float stepVolume = 0.65f;
    [SerializeField, Range(0f, 1f)] private float idleVolume = 0.45f;
    /// <summary>
    /// Metres of horizontal travel per footstep.
    /// </summary>
    [SerializeField, Min(0.1f)] private float stepDistance = 1.8f;
    /// <summary>
    /// Caps the footstep rate. At 8 m/s with 1.8 m spacing steps would come every 0.225 s, but they
    /// are held to at least 0.32 s apart.
    /// </summary>
    [SerializeField, Min(0.1f)] private float minimumStepInterval = 0.32f;

    private FPSController movement;
    private PlayerAttack attack;
    private Leap leap;
    private PlayerHealth health;
    private CharacterController controller;

    private Vector3 previousPosition;
    private float distanceSinceStep;
    private float idleDelay;
    private float lastStepTime;
    /// <summary>
    /// −1 means no variant has played yet, so the first random pick is never rerolled.
    /// </summary>
    private int lastBite = -1;
    private int lastBiteHit = -1;
    private int lastLeap = -1;
    private int lastStep = -1;
    private int lastJump = -1;

    /// <summary>
    /// True when there is no PlayerHealth, so a player without health always plays sound.
    /// </summary>
    private bool Alive => health == null || !health.IsDead;

    private void Awake()
    {
        movement = GetComponent<FPSController>();
        attack = GetComponent<PlayerAttack>();
        leap = GetComponent<Leap>();
        health = GetComponent<PlayerHealth>();
        controller = GetComponent<CharacterController>();
    }

    private void OnEnable()
    {
        previousPosition = transform.position;
        distanceSinceStep = 0f;
        // Negative infinity lets the very first footstep pass the minimum-interval check.
        lastStepTime = float.NegativeInfinity;
        // Seconds of quiet required before breathing starts. Every action handler resets it to the
        // same 0.6.
        idleDelay = 0.6f;

        attack.AttackStarted += PlayBite;
        attack.BiteHit += PlayBiteHit;
        leap.DashStarted += PlayLeap;
        movement.JumpStarted += PlayJump;
        if (health != null) health.Died += StopAll;
    }

    private void OnDisable()
    {
        attack.AttackStarted -= PlayBite;
        attack.BiteHit -= PlayBiteHit;
        leap.DashStarted -= PlayLeap;
        movement.JumpStarted -= PlayJump;
        if (health != null) health.Died -= StopAll;
        StopAll();
    }

    private void LateUpdate()
    {
        // Используется фактическое смещение: игрок, застрявший у стены,
        // шагов не слышит.
        Vector3 displacement = transform.position - previousPosition;
        previousPosition = transform.position;

        // The displacement is taken before this return, so a paused or dead stretch does not
        // arrive later as one large jump.
        if (!Alive || Time.deltaTime <= 0f) return;

        float horizontalDistance = Vector3.ProjectOnPlane(displacement, movement.SurfaceNormal).magnitude;
        // При лазании CharacterController может не считаться стоящим на земле.
        bool grounded = movement.IsClimbing || controller.isGrounded;
        bool walking = movement.CanMove && !leap.IsDashing && grounded
            && movement.MovementInput.sqrMagnitude > 0.001f && horizontalDistance / Time.deltaTime > 0.05f;

        if (walking)
        {
            // A single frame adds at most one stride, so a 5 m teleport counts as 1.8 m and cannot
            // trigger several steps.
            distanceSinceStep += Mathf.Min(horizontalDistance, stepDistance);
            if (distanceSinceStep >= stepDistance && Time.time - lastStepTime >= minimumStepInterval)
            {
                // Distance past the threshold is discarded rather than carried over, so the next
                // step needs a full stepDistance again.
                distanceSinceStep = 0f;
                lastStepTime = Time.time;
                PlayVariant(stepSource, steps, ref lastStep, stepVolume);
            }
        }
        else
        {
            // Stopping clears the progress, so the first step after moving again comes only after
            // a full stride.
            distanceSinceStep = 0f;
        }

        // Пока в actionSource ещё звучит действие, дыхание не включается.
        bool quiet = !walking && grounded && movement.CanMove && !leap.IsDashing && !attack.IsAttacking
            && (actionSource == null || !actionSource.isPlaying);
        // The delay counts down only while quiet, and any busy frame restores the full 0.6 s. At
        // 60 fps that is about 36 quiet frames.
        idleDelay = quiet ? Mathf.Max(0f, idleDelay - Time.deltaTime) : 0.6f;
        if (idleSource == null || idleLoop == null) return;
        if (!idleSource.isPlaying && quiet && idleDelay <= 0f)
        {
            // Петля стартует с нулевой громкости и плавно нарастает.
            idleSource.clip = idleLoop;
            idleSource.loop = true;
            idleSource.volume = 0f;
            idleSource.Play();
        }
        float targetVolume = quiet && idleDelay <= 0f ? idleVolume : 0f;
        // Volume moves 2 units per second, so fading in to 0.45 takes about 0.225 s, and fading
        // out takes the same.
        idleSource.volume = Mathf.MoveTowards(idleSource.volume, targetVolume, Time.deltaTime * 2f);
        // The loop stops only once it has fully faded out, so it can resume from where it left off
        // while still audible.
        if (targetVolume == 0f && idleSource.volume <= 0f) idleSource.Stop();
    }

    private void PlayBite()
    {
        if (!Alive) return;
        idleDelay = 0.6f;
        PlayVariant(actionSource, bites, ref lastBite, biteVolume);
    }

    private void PlayLeap()
    {
        if (!Alive) return;
        idleDelay = 0.6f;
        // Cuts off a footstep that is still sounding so it does not overlap the dash sound.
        if (stepSource != null) stepSource.Stop();
        PlayVariant(actionSource, leaps, ref lastLeap, leapVolume);
    }

    private void PlayBiteHit()
    {
        if (!Alive) return;
        idleDelay = 0.6f;
        PlayVariant(actionSource, biteHits, ref lastBiteHit, biteHitVolume);
    }

    private void PlayJump()
    {
        if (!Alive) return;
        idleDelay = 0.6f;
        if (stepSource != null) stepSource.Stop();
        PlayVariant(actionSource, jumps, ref lastJump, jumpVolume);
    }

    private static void PlayVariant(AudioSource source, AudioClip[] clips, ref int previous, float volume)
    {
        if (source == null || clips == null || clips.Length == 0) return;
        // Повтор последнего варианта заменяется случайным другим, если он есть.
        int index = Random.Range(0, clips.Length);
        // Adding an offset of 1 to Length−1 modulo Length always lands on a different index. With
        // 4 clips, a repeat of 2 and an offset of 3, the result is (2+3)%4 = 1.
        if (clips.Length > 1 && index == previous) index = (index + Random.Range(1, clips.Length)) % clips.Length;
        // Recorded before the null check, so an empty slot still counts as the last variant
        // played.
        previous = index;
        if (clips[index] == null) return;
        // Небольшой диапазон делает повтор укуса живым, не превращая его в другой удар.
        source.pitch = Random.Range(0.96f, 1.04f);
        source.PlayOneShot(clips[index], volume);
    }

    private void StopAll()
    {
        if (actionSource != null) actionSource.Stop();
        if (stepSource != null) stepSource.Stop();
        if (idleSource != null) idleSource.Stop();
    }
}
