/*
 * Drives a third-person over-the-shoulder camera that orbits a target from mouse look in
 * LateUpdate. Each frame it blends between shoulder and aim framing by zoom and applies field of
 * view, recoil debt and recovery, spring kicks and shake. It also lifts and pulls in when enough
 * enemies are near, picks a shoulder by free room, and uses sphere casts to pull in before
 * obstacles. Weapons feed it through AddRecoil, Kick, AddShake and SetZoom. When the target's
 * Health dies, a coroutine swings to a fixed frame over the body; Revive stops that and blends
 * back from wherever the camera stands.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ChainmailAndLead
{
    /// <summary>
    /// Execution order -1 runs this LateUpdate ahead of scripts at the default order.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    [DefaultExecutionOrder(-1)]
    public class PlayerCamera : MonoBehaviour
    {
        /// <summary>
        /// Gap kept between the camera and whatever surface a sphere cast meets.
        /// </summary>
        private const float obstacleSkin = 0.05f;

        [SerializeField] private Transform target;
        [SerializeField] private Vector3 pivotOffset = new Vector3(0f, 1.6f, 0f);
        [SerializeField] private Vector3 shoulderOffset = new Vector3(1.25f, 0.25f, -2f);
        [SerializeField] private Vector3 aimOffset = new Vector3(1f, 0.15f, -1.7f);
        [SerializeField] private float aimBlendSpeed = 10f;
        [SerializeField] private float sensitivity = 0.12f;
        [SerializeField] private float minPitch = -60f;
        [SerializeField] private float maxPitch = 70f;
        [SerializeField] private float collisionRadius = 0.2f;
        // Swap to the other shoulder when this one has less room than this.
        // Hysteresis: keep it until there is clearly more room back.
        [SerializeField] private float shoulderSwapBelow = 0.6f;
        [SerializeField] private float shoulderReturnAbove = 0.85f;
        [SerializeField] private float shoulderClearer = 0.25f;
        [SerializeField] private float shoulderHoldTime = 0.75f;
        /// <summary>
        /// Smoothing time for the side value as it moves between shoulders.
        /// </summary>
        [SerializeField] private float shoulderSwapTime = 0.25f;
        /// <summary>
        /// Time constant for easing back out once an obstacle clears.
        /// </summary>
        [SerializeField] private float obstacleReturnTime = 0.2f;
        [SerializeField] private LayerMask obstacleMask;
        [SerializeField] private float maxShakeAngle = 3f;
        [SerializeField] private float shakeDecay = 1.8f;
        [SerializeField] private float recoilRecoveryDelay = 0.15f;
        [SerializeField] private float recoilRecoveryTime = 0.3f;
        [SerializeField] private float crowdRadius = 2.5f;
        [SerializeField] private int crowdEnterCount = 3;
        [SerializeField] private int crowdStayCount = 2;
        [SerializeField] private float crowdLingerTime = 1f;
        [SerializeField] private float crowdScanInterval = 0.25f;
        [SerializeField] private float crowdRise = 0.7f;
        [SerializeField] private float crowdPitch = 6f;
        [SerializeField] private float crowdNearer = 0.9f;
        [SerializeField] private float crowdBlendTime = 0.6f;
        [SerializeField] private StageDirector director;
        [SerializeField] private Vector3 deathFocus = new Vector3(0f, 0.5f, 0.1f);
        [SerializeField] private float deathPitch = 55f;
        [SerializeField] private float deathDistance = 4.5f;
        [SerializeField] private float deathBlendTime = 1.25f;
        [SerializeField] private float returnBlendTime = 0.6f;

        private Camera cam;
        private Health health;
        private InputAction lookAction;
        private float yaw;
        private float pitch;
        private float baseFieldOfView;
        private float zoom;
        private float aimBlend;
        private float shake;
        private Spring kick;
        private Spring punch;
        /// <summary>
        /// Recoil pitch still to be recovered, in degrees; the player's own downward look reduces
        /// it.
        /// </summary>
        private float recoilDebt;
        private float sinceRecoil;
        private CrowdFramingRule crowdRule;
        private float crowdBlend;
        private float crowdVelocity;
        private float crowdTimer;
        private ShoulderSideRule shoulderRule;
        /// <summary>
        /// Shoulder side, from -1 on the left to 1 on the right, damped so the mirror happens over
        /// time.
        /// </summary>
        private float side;
        private float sideVelocity;
        /// <summary>
        /// Free fractions of the sideways and back legs of the arm, from 0 to 1.
        /// </summary>
        private float outReach;
        private float backReach;
        private Vector3 returnFrom;
        private Quaternion returnRotation;
        /// <summary>
        /// Seconds left of the blend from the pose captured at Revive.
        /// </summary>
        private float returnLeft;

        private void Awake()
        {
            cam = GetComponent<Camera>();
            health = target.GetComponent<Health>();
            // Looked up by name among the project-wide input actions.
            lookAction = InputSystem.actions.FindAction("Player/Look");

            yaw = target.eulerAngles.y;
            pitch = 0f;
            baseFieldOfView = cam.fieldOfView;
            zoom = 1f;
            aimBlend = 0f;
            kick = new Spring(0.2f);
            punch = new Spring(0.2f);
            recoilDebt = 0f;
            sinceRecoil = 0f;
            crowdRule = new CrowdFramingRule(crowdEnterCount, crowdStayCount, crowdLingerTime);
            shoulderRule = new ShoulderSideRule(
                shoulderSwapBelow, shoulderReturnAbove, shoulderClearer, shoulderHoldTime);
            side = 1f;
            outReach = 1f;
            backReach = 1f;

            // Paired with the unsubscribe in OnDestroy.
            health.Died += HandleDied;
        }

        private void OnDestroy()
        {
            health.Died -= HandleDied;
        }

        private void OnEnable()
        {
            Cursor.lockState = CursorLockMode.Locked;
        }

        private void OnDisable()
        {
            Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>
        /// Lifts the view, since negative pitch is up, and sets part of that lift to come back.
        /// Debt counts only the room left above minPitch, times recovery: with pitch -55, minPitch
        /// -60, 8 degrees and recovery 0.5, debt grows by 2.5.
        /// </summary>
        public void AddRecoil(float pitchDegrees, float yawDegrees, float recovery)
        {
            recoilDebt += Mathf.Clamp(pitchDegrees, 0f, Mathf.Max(0f, pitch - minPitch)) * recovery;
            pitch -= pitchDegrees;
            yaw += yawDegrees;
            sinceRecoil = 0f;
        }

        /// <summary>
        /// The kick spring rotates the view through pitch plus random yaw and roll. The punch
        /// spring pushes the camera back in x and widens the field of view in y. Both are scaled
        /// and return over the weapon's kick time.
        /// </summary>
        public void Kick(WeaponData data, float scale)
        {
            kick.SetReturnTime(data.kickReturnTime);
            punch.SetReturnTime(data.kickReturnTime);
            kick.Kick(new Vector3(
                data.kickPitch,
                Random.Range(-data.kickYaw, data.kickYaw),
                Random.Range(-data.kickRoll, data.kickRoll)) * scale);
            punch.Kick(new Vector3(data.kickBack, data.kickFov, 0f) * scale);
        }

        /// <summary>
        /// Returns the debt left after this frame's recovery. Recovery starts only once sinceRecoil
        /// passes the delay and counts at most this frame's time. With delay 0.15 and time 0.3, a
        /// 0.02 frame at sinceRecoil 0.16 counts 0.01 and keeps exp(-0.1) of the debt. After a full
        /// recovery time, about 5% remains.
        /// </summary>
        public static float RecoilLeft(float debt, float sinceRecoil, float deltaTime,
            float delay, float time)
        {
            float elapsed = Mathf.Min(deltaTime, sinceRecoil - delay);

            return elapsed > 0f ? debt * Mathf.Exp(-3f * elapsed / time) : debt;
        }

        // Faces the new way and blends back from where the camera stands: no recoil, kick or
        // crowd framing carried over.
        public void Revive(float faceYaw)
        {
            StopAllCoroutines();
            yaw = faceYaw;
            pitch = 0f;
            shake = 0f;
            recoilDebt = 0f;
            kick.Clear();
            punch.Clear();
            crowdRule.Reset();
            crowdTimer = 0f;
            crowdBlend = 0f;
            crowdVelocity = 0f;
            outReach = 1f;
            backReach = 1f;
            returnFrom = transform.position;
            returnRotation = transform.rotation;
            returnLeft = returnBlendTime;
        }

        public void AddShake(float amount)
        {
            shake = Mathf.Min(1f, shake + amount);
        }

        public float AimBlend => aimBlend;

        public void SetZoom(float zoom)
        {
            this.zoom = zoom;
        }

        private void LateUpdate()
        {
            // Heads toward aim framing whenever zoom is above 1.
            aimBlend = Mathf.MoveTowards(aimBlend, zoom > 1f ? 1f : 0f, aimBlendSpeed * Time.deltaTime);

            // Zoom 4 on a 60 degree lens gives 15 degrees when fully blended.
            float fieldOfView = Mathf.Lerp(baseFieldOfView, baseFieldOfView / Mathf.Max(zoom, 1f), aimBlend);

            kick.Step(Time.deltaTime);
            punch.Step(Time.deltaTime);

            // Zoom of 3-4 on a 60 degree lens is a 15-20 degree lens: the kicker follows the FOV
            // ratio, not the raw degrees, or it scales with the very zoom it is supposed to cost.
            cam.fieldOfView = fieldOfView + punch.Value.y * fieldOfView / baseFieldOfView;

            // Look speed scales with the field of view ratio, so it is a quarter as fast at zoom
            // 4.
            Vector2 look = lookAction.ReadValue<Vector2>() * (sensitivity * GameSettings.MouseSensitivity * fieldOfView / baseFieldOfView);

            yaw += look.x;

            // You can only pull the camera off a recoil down, so it rides up and then settles
            // back -- the normal falling side of it, not a second kind of motion.
            if (look.y < 0f)
            {
                // Debt 2 and a look of -0.5 leave 1.5, so recovery will not pull the view further
                // down than the player already has.
                recoilDebt = Mathf.Max(0f, recoilDebt + look.y);
            }

            sinceRecoil += Time.deltaTime;
            float recovery = RecoilLeft(recoilDebt, sinceRecoil, Time.deltaTime,
                recoilRecoveryDelay, recoilRecoveryTime);

            // Debt minus recovery is the part recovered this frame and is added back as downward
            // pitch; the remainder becomes the new debt.
            pitch = Mathf.Clamp(pitch - look.y + recoilDebt - recovery, minPitch, maxPitch);
            recoilDebt = recovery;

            float crowd = CrowdEffect(Time.deltaTime);

            Quaternion orbit = Quaternion.Euler(pitch, yaw, 0f);
            Vector3 pivot = target.position + pivotOffset;
            // Arm offset between shoulder and aim, shortened under a crowd; the crowd also lifts
            // the arm and tips the view down.
            Vector3 basis = Nearer(Vector3.Lerp(shoulderOffset, aimOffset, aimBlend), crowd);
            Vector3 rise = Vector3.up * (crowdRise * crowd);
            Quaternion sight = Quaternion.Euler(pitch + crowdPitch * crowd, yaw, 0f);

            // Room on this shoulder, and on the other one when this is tight or already swapped.
            float rightFree = Collision(pivot, orbit * new Vector3(basis.x, basis.y, 0f) + rise);
            // When neither condition holds, the other side is not cast and reads as no room.
            float leftFree = shoulderRule.Left || rightFree <= shoulderSwapBelow
                ? Collision(pivot, orbit * new Vector3(-basis.x, basis.y, 0f) + rise)
                : 0f;

            // Aiming counts once the aim blend passes one half.
            shoulderRule.Update(rightFree, leftFree, aimBlend > 0.5f, Time.deltaTime);

            side = Mathf.SmoothDamp(side, shoulderRule.Left ? -1f : 1f,
                ref sideVelocity, shoulderSwapTime, float.PositiveInfinity, Time.deltaTime);

            Vector3 offset = basis;

            // Mirrored from where it actually stands: the swap takes time.
            offset.x *= side;

            // The punch pushes the camera out along the arm; the sideways part is cast from the
            // pivot and the back part from where that one ends.
            float knock = 1f + punch.Value.x / (orbit * offset + rise).magnitude;
            Vector3 reach = (orbit * new Vector3(offset.x, offset.y, 0f) + rise) * knock;
            Vector3 carry = orbit * new Vector3(0f, 0f, basis.z) * knock;
            // Pulling in snaps at once, while easing out is damped.
            outReach = Reach(outReach, Collision(pivot, reach), Time.deltaTime);

            Vector3 at = pivot + reach * outReach;
            backReach = Reach(backReach, Collision(at, carry), Time.deltaTime);

            // At 1.8 per second a full shake fades in about 0.56 s; the angle follows the square,
            // so half a shake gives a quarter of the angle.
            shake = Mathf.MoveTowards(shake, 0f, shakeDecay * Time.deltaTime);

            float noise = shake * shake * maxShakeAngle;
            float waver = Time.time * 25f;

            // Perlin samples are shifted by 0.5 and doubled so each axis swings both ways.
            Quaternion shaken = Quaternion.Euler(
                (Mathf.PerlinNoise(waver, 0f) - 0.5f) * 2f * noise,
                (Mathf.PerlinNoise(0f, waver) - 0.5f) * 2f * noise,
                (Mathf.PerlinNoise(waver, waver) - 0.5f) * 2f * noise);

            Vector3 thump = kick.Value;

            Vector3 position = at + carry * backReach;
            // Kick pitch is negated so a positive kick tilts the view up, like AddRecoil.
            Quaternion rotation = sight * shaken * Quaternion.Euler(-thump.x, thump.y, thump.z);

            if (returnLeft > 0f)
            {
                returnLeft -= Time.deltaTime;

                // Smoothstep from the Revive pose to the live pose over returnBlendTime; the Max
                // holds blend at 1 once time runs out.
                float blend = Mathf.SmoothStep(0f, 1f, 1f - Mathf.Max(0f, returnLeft) / returnBlendTime);

                position = Vector3.Lerp(returnFrom, position, blend);
                rotation = Quaternion.Slerp(returnRotation, rotation, blend);
            }

            transform.SetPositionAndRotation(position, rotation);
        }

        // Free distance along the way, as a fraction of its length.
        private float Collision(Vector3 from, Vector3 way)
        {
            // Nothing to cast against: a zero direction makes the query error rather than miss.
            float length = way.magnitude;

            if (length < 0.001f)
            {
                return 1f;
            }

            if (!Physics.SphereCast(from, collisionRadius, way / length, out RaycastHit hit, length, obstacleMask))
            {
                return 1f;
            }

            // Length 2 and a hit at 1.05 give (1.05 - 0.05) / 2 = 0.5.
            return Mathf.Max(0f, hit.distance - obstacleSkin) / length;
        }

        // In: snaps to the wall at once. Out: eases back over the return time.
        private float Reach(float reach, float free, float deltaTime)
        {
            // Easing back closes 1 - exp(-dt/return) of the gap: a 0.02 frame with a 0.2 return
            // time closes about 9.5%.
            return free < reach
                ? free
                : Mathf.Lerp(reach, free, 1f - Mathf.Exp(-deltaTime / obstacleReturnTime));
        }

        private float CrowdEffect(float deltaTime)
        {
            crowdTimer += deltaTime;

            // Enemies are counted at the scan interval rather than every frame, and the time
            // elapsed is handed to the rule. With no director or enemy side, the count is 0.
            if (crowdTimer >= crowdScanInterval)
            {
                int count = director != null && director.EnemySide != null
                    ? director.EnemySide.CountWithin(target.position, crowdRadius)
                    : 0;

                crowdRule.Update(count, crowdTimer);
                crowdTimer = 0f;
            }

            crowdBlend = Mathf.SmoothDamp(crowdBlend, crowdRule.Active ? 1f : 0f,
                ref crowdVelocity, crowdBlendTime, float.PositiveInfinity, deltaTime);

            // Aiming cancels the crowd framing.
            return crowdBlend * (1f - aimBlend);
        }

        private Vector3 Nearer(Vector3 offset, float crowd)
        {
            // A full crowd scales the arm by crowdNearer.
            return offset * Mathf.Lerp(1f, crowdNearer, crowd);
        }

        private void HandleDied(Health _)
        {
            // StartCoroutine runs FrameBody's first step straight away.
            StartCoroutine(FrameBody());
        }

        // Swings to a fixed framing behind the fallen body over the arm's length, rather than
        // orbiting the body: an orbit follows every movement the corpse makes afterwards.
        private IEnumerator FrameBody()
        {
            // Pivot, body yaw and focus are taken once at death; the loop never reads the target
            // again.
            Vector3 pivot = target.position + pivotOffset;

            float bodyYaw = target.eulerAngles.y;
            Vector3 focus = target.position + Quaternion.Euler(0f, bodyYaw, 0f) * deathFocus;

            // Crowd framing at the moment of death, faded out as the swing proceeds.
            float crowd = crowdBlend * (1f - aimBlend);

            // Starts from the framing the camera had at the moment of death, outside its own
            // smoothing, so the swing starts where the player was looking rather than where the
            // damped camera happened to have got to.
            Vector3 startOffset = Vector3.Lerp(shoulderOffset, aimOffset, aimBlend);

            startOffset.x *= side;

            Vector3 endOffset = new Vector3(0f, 0f, -deathDistance);

            float startYaw = yaw;
            float startPitch = pitch;
            float startFieldOfView = cam.fieldOfView;

            float elapsed = 0f;

            while (elapsed < deathBlendTime)
            {
                // Unscaled time keeps the swing's pace under a slowed or stopped time scale, and
                // the clamp lands exactly on the end pose.
                elapsed = Mathf.Min(elapsed + Time.unscaledDeltaTime, deathBlendTime);

                float blend = Mathf.SmoothStep(0f, 1f, elapsed / deathBlendTime);
                float decay = crowd * (1f - blend);

                Quaternion orbit = Quaternion.Euler(
                    Mathf.Lerp(startPitch, deathPitch, blend),
                    Mathf.LerpAngle(startYaw, bodyYaw, blend),
                    0f);

                Vector3 from = Vector3.Lerp(pivot, focus, blend);

                // The start offset lerps to a point straight back by deathDistance, while the
                // origin moves from the pivot to the focus by the body.
                Vector3 basis = Vector3.Lerp(Nearer(startOffset, decay), endOffset, blend);
                Vector3 rise = Vector3.up * (crowdRise * decay);

                Vector3 way = orbit * new Vector3(basis.x, basis.y, 0f) + rise;

                // Uses the same two-leg pull-in as LateUpdate, but without easing out.
                Vector3 pulledIn = from + way * Collision(from, way);

                Vector3 carry = orbit * new Vector3(0f, 0f, basis.z);

                // Field of view returns to its base value, dropping any zoom.
                cam.fieldOfView = Mathf.Lerp(startFieldOfView, baseFieldOfView, blend);

                transform.SetPositionAndRotation(
                    pulledIn + carry * Collision(pulledIn, carry),
                    Quaternion.Euler(Mathf.Lerp(startPitch, deathPitch, blend) + crowdPitch * decay, Mathf.LerpAngle(startYaw, bodyYaw, blend), 0f));

                yield return null;
            }
        }
    }
}
