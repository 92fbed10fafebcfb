using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ChainmailAndLead
{
    /// Third-person movement relative to the camera: the body turns toward
    /// the movement direction, or with the view while the weapon faces the aim.
    [RequireComponent(typeof(CharacterController), typeof(Health))]
    public class PlayerController : MonoBehaviour
    {
        [SerializeField] private Transform cameraTransform;
        [SerializeField] private float walkSpeed = 5f;
        [SerializeField] private float sprintSpeed = 8f;
        [SerializeField] private float aimSpeed = 2.5f;
        [SerializeField] private float turnSpeed = 720f;
        [SerializeField] private float aimTurnSpeed = 1800f;
        [SerializeField] private float gravity = -20f;
        [SerializeField] private float rollDistance = 5f;
        [SerializeField] private float rollDuration = 0.7f;
        [SerializeField] private float rollInvulnerableTime = 0.45f;

        // Pause after a roll ends before the next can start.
        [SerializeField] private float rollCooldown = 0.3f;

        // The shortest shove worth taking, and the height above the feet the
        // ground probe starts from.
        private const float shoveShortest = 0.4f;
        private const float shoveProbe = 1.5f;

        // How far below the feet the probe's ray ends.
        private const float shoveDrop = 0.8f;
        private const int shoveGround = 1;

        private readonly PlayerShove shove = new PlayerShove();

        private CharacterController controller;
        private PlayerWeapon weapon;
        private Health health;
        private PlayerCamera playerCamera;
        private InputAction moveAction;
        private InputAction sprintAction;
        private InputAction dodgeAction;
        private float verticalVelocity;
        private Vector3 rollDirection;
        private float rollTimer;
        private float rollCooldownTimer;

        public bool IsRolling => rollTimer > 0f;

        public Vector3 RollDirection => rollDirection;

        /// The view's compass bearing this frame, which is what bearings in
        /// the world are compared against.
        public float View { get; private set; }

        /// Raised on the frame a roll is actually performed, not on the
        /// button press: the press can be ignored while a cooldown holds.
        public event Action Rolled;

        private void Awake()
        {
            controller = GetComponent<CharacterController>();
            weapon = GetComponent<PlayerWeapon>();
            health = GetComponent<Health>();
            playerCamera = cameraTransform != null ? cameraTransform.GetComponent<PlayerCamera>() : null;
            moveAction = InputSystem.actions.FindAction("Player/Move");
            sprintAction = InputSystem.actions.FindAction("Player/Sprint");
            dodgeAction = InputSystem.actions.FindAction("Player/Dodge");
            rollTimer = 0f;
            rollCooldownTimer = 0f;
        }

        private void OnDisable()
        {
            // A roll, invulnerability or shove is not carried across a
            // disable into the next life.
            rollTimer = 0f;
            shove.Clear();
            // The roll timer is zeroed too, so the flag would not be set again on return.
            health.Invulnerable = false;
        }

        /// Pushes the player away from an enemy's attack. False when it
        /// does not land.
        public bool Shove(Vector3 from, EnemyData by)
        {
            // A roll, death or unhurtable state turns the shove away before its cooldown is spent.
            if (IsRolling || health.IsDead || health.Unhurtable) return false;

            // The shove covers only as much as keeps ground under the
            // player, so it never carries them off a ledge.
            if (!shove.Begin(Time.time, transform.position - from,
                SafeShove(transform.position - from, by.shoveDistance),
                by.shoveSeconds, by.shoveLock, by.shoveCooldown))
                return false;

            if (playerCamera != null) playerCamera.AddShake(by.shoveShake);
            return true;
        }

        /// How far the shove may go and still end on the ground: the full
        /// distance, halved until the ground is found under its end; none
        /// if that never happens above the shortest shove.
        private float SafeShove(Vector3 away, float distance)
        {
            away.y = 0f;
            // A push from straight above or below has no heading along the ground, so it covers no
            // distance. Begin can still accept it and pin the feet.
            if (away.sqrMagnitude < 1e-6f) return 0f;

            away.Normalize();

            // The distance is tried at full, then halved while it stays at or above the shortest
            // shove. 3 tries 3, 1.5 and 0.75, then stops at 0.375 and gives none.
            for (float off = distance; off >= shoveShortest; off *= 0.5f)
            {
                // The ray starts 1.5 above the feet at the shoved spot and runs 2.3, so it finds
                // ground up to 0.8 below them. Triggers do not count as ground.
                if (Physics.Raycast(
                    transform.position + away * off + Vector3.up * shoveProbe,
                    Vector3.down, shoveProbe + shoveDrop, shoveGround, QueryTriggerInteraction.Ignore))
                    return off;
            }

            return 0f;
        }

        private void Update()
        {
            View = cameraTransform.eulerAngles.y;
            var move = moveAction.ReadValue<Vector2>();

            // A shove's feet are pinned for its lock: rolling, sprinting and
            // aiming do not shake it loose.
            bool locked = shove.Locked;
            // Zeroing the input also stops the body turning toward movement. Locked also keeps a
            // roll from starting.
            if (locked) move = Vector2.zero;

            var viewRotation = Quaternion.Euler(0f, View, 0f);
            var moveDirection = viewRotation * new Vector3(move.x, 0f, move.y);

            var yaw = FacingYaw(transform.eulerAngles.y, View, moveDirection,
                weapon.FacesAim, turnSpeed, aimTurnSpeed, Time.deltaTime);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);

            float speed = FootSpeed(weapon.IsAiming, sprintAction.IsPressed());

            rollCooldownTimer -= Time.deltaTime;

            if (!IsRolling && !locked && rollCooldownTimer <= 0f && dodgeAction.WasPressedThisFrame())
            {
                // With no stick input, below a length of 0.1, the roll goes where the body faces.
                rollDirection = moveDirection.sqrMagnitude > 0.01f ? moveDirection.normalized : transform.forward;
                rollTimer = rollDuration;
                // Cooldown counts from the roll's start, so starts are at least 0.7 + 0.3 = 1.0 s
                // apart. The timer may run below zero; only its sign is read.
                rollCooldownTimer = rollDuration + rollCooldown;

                // Only a roll that is performed: a press ignored on
                // cooldown voices nothing.
                Rolled?.Invoke();
            }

            if (IsRolling)
            {
                rollTimer -= Time.deltaTime;
                moveDirection = rollDirection;
                // Overrides aim and sprint speed: 5 / 0.7 is about 7.1 per second, so the roll
                // covers its distance by its end.
                speed = rollDistance / rollDuration;
            }

            // Set every frame, so the first 0.45 s of the 0.7 s roll is invulnerable and it lapses
            // on its own after that.
            health.Invulnerable = IsRolling && rollDuration - rollTimer < rollInvulnerableTime;

            // While grounded, a small steady downward speed keeps the controller pressed to the
            // ground, in place of fall speed piling up.
            verticalVelocity = controller.isGrounded
                ? -2f
                : verticalVelocity + gravity * Time.deltaTime;

            var velocity = moveDirection * speed + Vector3.up * verticalVelocity;
            // Step already returns this frame's displacement, so it is not scaled by deltaTime
            // again.
            controller.Move(velocity * Time.deltaTime + shove.Step(Time.deltaTime));
        }

        /// The body's new yaw: facing the aim, it turns with the view;
        /// otherwise toward the movement direction; standing still, not at all.
        public static float FacingYaw(float yaw, float view, Vector3 move,
            bool facesAim, float walkTurn, float aimTurn, float deltaTime)
        {
            // Facing the aim turns the body even when standing still.
            if (facesAim)
                return Mathf.MoveTowardsAngle(yaw, view, aimTurn * deltaTime);

            if (move.sqrMagnitude <= 0.01f) return yaw;

            // Atan2(x, z) gives the bearing from +Z toward +X, matching yaw: a move along +X faces
            // 90°.
            return Mathf.MoveTowardsAngle(yaw,
                Mathf.Atan2(move.x, move.z) * Mathf.Rad2Deg, walkTurn * deltaTime);
        }

        /// Top speed on foot, scaled by the current weapon.
        public float FootSpeed(bool aiming, bool sprinting) =>
            (aiming ? aimSpeed : sprinting ? sprintSpeed : walkSpeed) * weapon.Current.moveSpeedMultiplier;
    }
}
