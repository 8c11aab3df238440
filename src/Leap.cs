using UnityEngine;
using System;
using System.Collections;
using UnityEngine.InputSystem;

/// <summary>
/// Leap attack for the player.
/// Dashes forward a short distance in the camera direction.
/// Attach to the player (next to FPSController / PlayerHealth).
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class Leap : MonoBehaviour
{
    [Header("Dash Settings")]
    [SerializeField] private float dashDistance = 5f;   // metres travelled on leap
    [SerializeField] private float dashDuration = 0.15f; // seconds for the dash
    [SerializeField] private float cooldown = 1.5f;     // seconds between leaps
    [SerializeField] private bool breakClimbingOnDash = true;

    private CharacterController characterController;
    private Camera playerCamera;
    private FPSController fpsController;
    private PlayerHealth playerHealth;

    private bool isDashing;
    /// <summary>
    /// Starting well in the past means the first leap is never held back by the cooldown.
    /// </summary>
    private float lastDashTime = -10f;
    public bool IsDashing => isDashing;

    /// <summary>Fired when a leap begins. Used for camera/gun feel.</summary>
    public event Action DashStarted;

    private Mouse mouse;

    private void Awake()
    {
        // The ability chosen for the new run scales the leap distance.
        dashDistance *= NewGameSettings.LeapMultiplier;
        characterController = GetComponent<CharacterController>();
        playerCamera = GetComponentInChildren<Camera>();
        fpsController = GetComponent<FPSController>();
        playerHealth = GetComponent<PlayerHealth>();
    }

    private void Update()
    {
        if (playerHealth != null && playerHealth.IsDead)
            return;

        if (mouse == null) mouse = Mouse.current;
        if (mouse == null) return;
        // The cooldown runs from the end of the dash, because lastDashTime is set only when the
        // dash finishes. With the defaults the next leap comes at least 0.15 + 1.5 s after the
        // last one began.
        if (mouse.rightButton.wasPressedThisFrame && !isDashing &&
            Time.time >= lastDashTime + cooldown)
        {
            StartCoroutine(PerformDash());
        }
    }

    private IEnumerator PerformDash()
    {
        isDashing = true;
        DashStarted?.Invoke();

        // Temporarily disable FPS controller movement during dash
        if (fpsController != null)
            fpsController.SetMovementEnabled(false);

        if (breakClimbingOnDash && fpsController != null && fpsController.IsClimbing)
            fpsController.ForceDetach();

        // The direction is taken once and includes camera pitch, so looking up leaps upward.
        Vector3 direction = playerCamera.transform.forward;
        // Constant speed: 5 m / 0.15 s ≈ 33.3 m/s. The loop tests the timer before adding the
        // frame time, so the last frame can carry a little past dashDistance.
        float speed = dashDistance / dashDuration;
        float timer = 0f;

        // Death ends the dash early, and movement is then left disabled.
        while (timer < dashDuration && (playerHealth == null || !playerHealth.IsDead))
        {
            float frameDist = speed * Time.deltaTime;
            // Perform movement
            characterController.Move(direction * frameDist);

            timer += Time.deltaTime;
            yield return null;
        }

        // Re-enable FPS controller
        if (fpsController != null && (playerHealth == null || !playerHealth.IsDead))
            fpsController.SetMovementEnabled(true);

        lastDashTime = Time.time;
        isDashing = false;
    }
}
