using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// Humanoid animation driven off the state the mover and weapon already hold: the walk/strafe blend, the
    /// gun's hold pose, a recoil spring, and the fire, throw, hit, roll and death triggers.
    ///
    /// LateUpdate turns the spine towards the camera's aim on top of the clip. It arches the chest per gun,
    /// bows the neck and head down the sights and points the gun socket at the aim point. It also presses
    /// the right hand into the stock and places the left hand on the grip, the magazine or the pump.
    /// </summary>
    [RequireComponent(typeof(PlayerController), typeof(PlayerWeapon), typeof(Health))]
    [RequireComponent(typeof(PlayerGrenades), typeof(PlayerReloadPose))]
    public class PlayerAnimation : MonoBehaviour
    {
        /// <summary>How fast the lower body turns to its heading, in degrees a second.</summary>
        const float legTurnSpeed = 540f;
        /// <summary>Speed below which the legs keep their current strafe frame and face the character's forward.</summary>
        const float snapSpeed = 0.5f;
        /// <summary>Degrees a move must pass a strafe band's midpoint before the legs switch to the other edge.</summary>
        const float snapHysteresis = 5f;
        /// <summary>Settles the strafe curves.</summary>
        const float moveDamping = 0.08f;
        /// <summary>Same settle for the weapon pose blend and the per-gun arches.</summary>
        const float poseDamping = 0.06f;
        /// <summary>
        /// Distance along the camera's forward to the point the gun socket turns towards.
        /// </summary>
        const float aimDistance = 50f;

        /// <summary>The upper-body layer: only the upper body answers the aim, so the legs keep running when the gun swings.</summary>
        const int upperBodyLayer = 1;

        /// <summary>Shares of the aim pitch given to each spine bone, bottom up.</summary>
        static readonly float[] pitchShares = { 0.5f, 0.3f, 0.2f };

        /// <summary>
        /// Scales the bow; at 1 the neck and head together take the whole capped sight angle.
        /// </summary>
        const float lookWeight = 1f;
        /// <summary>The part of the sight's bow given to the neck, the rest to the head.</summary>
        const float neckShare = 0.4f;
        /// <summary>Sight angle allowed to bow the neck and head.</summary>
        const float lookLimit = 50f;
        /// <summary>Cap on how far the spine may pitch to meet the gun.</summary>
        const float spinePitchLimit = 40f;
        /// <summary>Yaw gap between body and view within which the body fully faces the aim; the facing eases
        /// out between this and aimNoneBeyond.</summary>
        const float aimFullWithin = 5f;
        const float aimNoneBeyond = 10f;
        /// <summary>Seconds for the facing weight to swing fully in or out.</summary>
        const float facingBlend = 0.05f;
        /// <summary>Cap on the recoil spring's value.</summary>
        const float recoilLimit = 1.5f;
        /// <summary>Share of the body rock in the lower spine, the rest taken by the chest - two levels so the rotation reads as flowing through the body rather than as one joint.</summary>
        const float rockLowerShare = 0.4f;

        static readonly int speedId = Animator.StringToHash("Speed");
        static readonly int moveXId = Animator.StringToHash("MoveX");
        static readonly int moveZId = Animator.StringToHash("MoveZ");
        static readonly int fireId = Animator.StringToHash("Fire");
        static readonly int deadId = Animator.StringToHash("Dead");
        static readonly int rollId = Animator.StringToHash("Roll");
        static readonly int weaponPoseId = Animator.StringToHash("WeaponPose");
        static readonly int reloadingId = Animator.StringToHash("Reloading");
        static readonly int reloadProgressId = Animator.StringToHash("ReloadProgress");
        static readonly int hitId = Animator.StringToHash("Hit");
        static readonly int throwId = Animator.StringToHash("Throw");
        static readonly int readyId = Animator.StringToHash("Ready");
        static readonly int aimYawId = Animator.StringToHash("AimYaw");
        static readonly int aimLeanId = Animator.StringToHash("AimLean");
        static readonly int aimRollId = Animator.StringToHash("AimRoll");
        static readonly int gunAimId = Animator.StringToHash("GunAim");
        static readonly int leftGripId = Animator.StringToHash("IKLeftGrip");
        static readonly int leftMagId = Animator.StringToHash("IKLeftMag");
        /// <summary>
        /// Same string as the Throw trigger, but used as the upper-body layer's state name.
        /// </summary>
        static readonly int throwState = Animator.StringToHash("Throw");
        static readonly int hitState = Animator.StringToHash("Hit");
        static readonly int locomotionHash = Animator.StringToHash("Locomotion");
        static readonly int aimStateHash = Animator.StringToHash("Aim");

        [SerializeField] Animator animator;
        /// <summary>The mesh's root, turned to the legs' heading.</summary>
        [SerializeField] Transform model;

        /// <summary>The spine bones the aim turns, bottom up.</summary>
        [SerializeField] Transform[] spineBones;

        /// <summary>The socket the weapon sits in.</summary>
        [SerializeField] Transform gunSocket;

        /// <summary>This player's camera, what the mouse drives - not Camera.main, which can belong to
        /// either player depending on the order the two ran.</summary>
        [SerializeField] Transform cameraTransform;

        CharacterController controller;
        PlayerController mover;
        PlayerWeapon weapon;
        PlayerGrenades grenades;
        PlayerReloadPose reloadPose;
        Health health;
        Transform hips;
        Transform head;
        Transform leftLeg;
        Transform rightLeg;

        Transform leftUpperArm;
        Transform rightUpperArm;
        Transform rightLowerArm;
        Transform rightHand;
        Transform leftLowerArm;
        Transform leftHand;
        Transform socketParent;

        Transform chest;
        Transform upperChest;
        Transform leftShoulder;
        Transform rightShoulder;
        /// <summary>The joints the look bow splits across.</summary>
        Transform neck;
        Transform headFront;
        /// <summary>Chest arch in force this frame, easing toward the gun's WeaponData.chestArch.</summary>
        float chestArch;
        /// <summary>Same, for the upper chest.</summary>
        float upperChestArch;
        /// <summary>Lean in force this frame, eased in like the arches so a swap does not snap.</summary>
        float aimLean;
        /// <summary>Right-hand pull toward the stock in force this frame, eased in like aimLean.</summary>
        Vector3 stockPull = Vector3.zero;
        /// <summary>The gun whose recoil the spring below is carrying, to spot the weapon swap.</summary>
        WeaponData recoilGun;

        Spring recoil;

        /// <summary>The weapon model at the socket end, borrowed from PlayerWeapon and pitched by recoil.</summary>
        Transform heldModel;
        /// <summary>The held model's local rotation we found it with, so the pitch is put back exactly on a
        /// swap or when disabled.</summary>
        Quaternion heldRest;

        /// <summary>Whether the controller carries the Ready parameter.</summary>
        bool hasReady;

        /// <summary>How much the body faces the view, 0..1, easing towards where it should.</summary>
        float facing;
        /// <summary>The lower body's heading, degrees off the character's forward, turning towards the move.</summary>
        float legYaw;
        /// <summary>The strafe frame angle the legs are showing.</summary>
        float clipAngle;

        /// <summary>
        /// The health last seen, for telling a drop from a heal.
        /// </summary>
        float lastHealth;

        void Awake()
        {
            controller = GetComponent<CharacterController>();
            mover = GetComponent<PlayerController>();
            weapon = GetComponent<PlayerWeapon>();
            grenades = GetComponent<PlayerGrenades>();
            reloadPose = GetComponent<PlayerReloadPose>();
            health = GetComponent<Health>();

            // The avatar must map every bone used here, including UpperChest, Neck and LeftEye.
            hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            head = animator.GetBoneTransform(HumanBodyBones.Head);
            leftLeg = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            rightLeg = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            leftUpperArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            rightUpperArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            rightLowerArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            leftLowerArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            // Cached for rebuilding the grip's rest rotation in world space each frame.
            socketParent = gunSocket.parent;
            chest = animator.GetBoneTransform(HumanBodyBones.Chest);
            upperChest = animator.GetBoneTransform(HumanBodyBones.UpperChest);
            leftShoulder = animator.GetBoneTransform(HumanBodyBones.LeftShoulder);
            rightShoulder = animator.GetBoneTransform(HumanBodyBones.RightShoulder);
            neck = animator.GetBoneTransform(HumanBodyBones.Neck);
            // Head to left eye gives the direction the face points, for the bow below.
            headFront = animator.GetBoneTransform(HumanBodyBones.LeftEye);

            // The spring's return time is replaced by the gun's own on every shot.
            recoil = new Spring(0.2f);
            // Each subscription here is removed in OnDestroy.
            weapon.Fired += HandleFired;
            grenades.Thrown += HandleThrown;
            health.Changed += HandleHealthChanged;
            health.Died += HandleDied;
            mover.Rolled += HandleRolled;
            legYaw = 0f;
            clipAngle = 0f;
            facing = 0f;
        }

        void Start()
        {
            // The eased values start at the current gun's, so the first frames do not ease in from
            // zero.
            lastHealth = health.Current;
            chestArch = weapon.Current.chestArch;
            upperChestArch = weapon.Current.upperChestArch;
            aimLean = weapon.Current.aimLean;
            stockPull = weapon.Current.stockPull;
            recoilGun = weapon.Current;
            hasReady = false;
            // Ready is written only when this is true.
            foreach (var p in animator.parameters) if (p.nameHash == readyId) hasReady = true;
        }

        void OnDisable()
        {
            // The held model is left at the rotation it was found with.
            if (heldModel != null) heldModel.localRotation = heldRest;
        }

        void OnDestroy()
        {
            weapon.Fired -= HandleFired;
            grenades.Thrown -= HandleThrown;
            health.Changed -= HandleHealthChanged;
            health.Died -= HandleDied;
            mover.Rolled -= HandleRolled;
        }

        void Update()
        {
            // The velocity in the character's own frame, flattened.
            Vector3 local = transform.InverseTransformDirection(controller.velocity);
            // Vertical speed is dropped so a fall or jump does not read as a walk.
            local.y = 0f;
            float speed = local.magnitude;

            // Once moving, the legs turn by what the strafe frame does not cover, and the strafe curves
            // are taken off the frame's angle.
            float legDegrees = 0f;
            float moveX = local.x, moveZ = local.z;
            // Below snapSpeed the raw local velocity drives the curves and legDegrees stays 0, so
            // the legs ease back to forward. clipAngle keeps its last value for the next snap.
            if (speed > snapSpeed)
            {
                float moveAngle = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
                // Legs and frame together must add back up to the move angle: legDegrees is the
                // difference the lower body turns through.
                clipAngle = ClipAngle(moveAngle, clipAngle);
                legDegrees = moveAngle - clipAngle;
                // Decomposed off the clip's own angle rather than the movement's, so the two strafe curves
                // keep summing to the speed.
                moveX = Mathf.Sin(clipAngle * Mathf.Deg2Rad) * speed;
                moveZ = Mathf.Cos(clipAngle * Mathf.Deg2Rad) * speed;
            }

            if (mover.IsRolling)
            {
                Vector3 roll = transform.InverseTransformDirection(mover.RollDirection);
                // A roll sets the heading straight to the roll direction, with no turn rate.
                legYaw = Mathf.Atan2(roll.x, roll.z) * Mathf.Rad2Deg;
            }
            else
            {
                // At 540 degrees a second, a 90 degree change of heading takes 1/6 s.
                legYaw = Mathf.MoveTowardsAngle(legYaw, legDegrees, legTurnSpeed * Time.deltaTime);
            }

            model.localRotation = Quaternion.Euler(0f, legYaw, 0f);

            animator.SetFloat(speedId, speed);
            animator.SetFloat(moveXId, moveX, moveDamping, Time.deltaTime);
            animator.SetFloat(moveZId, moveZ, moveDamping, Time.deltaTime);
            animator.SetFloat(weaponPoseId, weapon.Current.holdPose, poseDamping, Time.deltaTime);

            // The per-gun arches, lean and stock pull ease in over the same time as the pose blend.
            float poseBlend = 1f - Mathf.Exp(-Time.deltaTime / poseDamping);
            chestArch = Mathf.Lerp(chestArch, weapon.Current.chestArch, poseBlend);
            upperChestArch = Mathf.Lerp(upperChestArch, weapon.Current.upperChestArch, poseBlend);
            aimLean = Mathf.Lerp(aimLean, weapon.Current.aimLean, poseBlend);
            stockPull = Vector3.Lerp(stockPull, weapon.Current.stockPull, poseBlend);
            facing = NextFacing(facing, transform.eulerAngles.y, mover.View, Time.deltaTime);

            // A swap is a different gun: its recoil starts from rest.
            if (weapon.Current != recoilGun)
            {
                recoilGun = weapon.Current;
                // The new gun's spring starts from rest instead of finishing the old gun's kick.
                recoil.Clear();
            }
            recoil.Step(Time.deltaTime);

            if (hasReady) animator.SetFloat(readyId, weapon.Ready);
            bool reloading = weapon.IsReloading;
            animator.SetBool(reloadingId, reloading);
            // ReloadProgress is written only while reloading and keeps its last value otherwise.
            if (reloading) animator.SetFloat(reloadProgressId, weapon.ReloadProgress);
            // A roll or death owns the whole body, so the upper-body layer is dropped for its length.
            animator.SetLayerWeight(upperBodyLayer, mover.IsRolling || health.IsDead ? 0f : 1f);
        }

        /// <summary>
        /// Maps a movement angle onto the clip's strafe frames. Moves between 90 and 135 degrees, or between
        /// -90 and -45, snap to the nearer edge of that band; the hysteresis keeps a move near the middle on
        /// the frame the previous step was already showing. Other angles pass unchanged.
        /// </summary>
        public static float ClipAngle(float angle, float previous)
        {
            // Both bounds are strict, so a move at exactly 90, 135, -90 or -45 degrees passes
            // through as it is.
            if (angle > 90f && angle < 135f) return Nearer(angle, 90f, 135f, previous);
            if (angle > -90f && angle < -45f) return Nearer(angle, -90f, -45f, previous);
            return angle;
        }

        static float Nearer(float angle, float low, float high, float previous)
        {
            float middle = (low + high) * 0.5f;
            // Exact equality works because Nearer only ever returns the band edges themselves, and
            // ClipAngle stores that result as previous. For example, at 115 degrees with previous
            // 90 the middle is 112.5 + 5 = 117.5, so the legs stay on 90 and turn the other 25.
            if (previous == low) middle += snapHysteresis;
            else if (previous == high) middle -= snapHysteresis;
            return angle < middle ? low : high;
        }

        void LateUpdate()
        {
            // Mid-roll or dead the whole body is driven by its own clip: put the grip and the held model back.
            if (health.IsDead || mover.IsRolling)
            {
                gunSocket.localRotation = weapon.GripRest;
                PitchHeldGun(0f);
                return;
            }

            WeaponData data = weapon.Current;

            // Horizontal: turn the spine from the legs' line to the character's, plus the clip's aim yaw,
            // split evenly over the spine bones.
            Vector3 hipsDirection = Vector3.ProjectOnPlane(rightLeg.position - leftLeg.position, Vector3.up);
            float aimYaw = Vector3.SignedAngle(hipsDirection, transform.right, Vector3.up) + animator.GetFloat(aimYawId);
            float spineShare = 1f / spineBones.Length;
            Quaternion horizontal = Quaternion.AngleAxis(aimYaw * spineShare, Vector3.up);
            foreach (var bone in spineBones) bone.rotation = horizontal * bone.rotation;

            float inThrow = UpperBodyIn(throwState);
            // Zero while the gun is lowered or during a throw, so neither the recoil nor the aim
            // corrections act then.
            float weight = weapon.Ready * (1f - inThrow);
            Vector3 forward = cameraTransform.forward;

            float faceTo = weight * facing;
            Vector3 shoulderAxis = Vector3.ProjectOnPlane(rightShoulder.position - leftShoulder.position, Vector3.up).normalized;
            // Without a Ready parameter the arch and lean apply in full.
            float rigged = hasReady ? weapon.Ready : 1f;
            float rise = (1f - inThrow) * rigged;
            float chestTarget = chestArch * rise;
            float upperChestTarget = upperChestArch * rise;

            // The gun's arch: chest and upper chest turn about the shoulder line.
            chest.rotation = Quaternion.AngleAxis(-chestTarget, shoulderAxis) * chest.rotation;
            upperChest.rotation = Quaternion.AngleAxis(-upperChestTarget, shoulderAxis) * upperChest.rotation;

            // The upper arms take the whole arch back, so the arms keep their level.
            Quaternion gunStraightened = Quaternion.AngleAxis(chestTarget + upperChestTarget, shoulderAxis);
            rightUpperArm.rotation = gunStraightened * rightUpperArm.rotation;
            leftUpperArm.rotation = gunStraightened * leftUpperArm.rotation;

            // The lean: tilt the hips-to-head line by the clip's roll and lean plus the gun's own lean.
            Vector3 axis = new Vector3(Mathf.Tan(animator.GetFloat(aimRollId) * Mathf.Deg2Rad), 1f,
                Mathf.Tan((animator.GetFloat(aimLeanId) + aimLean * rise) * Mathf.Deg2Rad));
            Quaternion tilt = Quaternion.FromToRotation(head.position - hips.position, transform.TransformDirection(axis.normalized));

            // The sight's pitch, capped per swing - see spinePitchLimit - and split over the spine by pitchShares.
            float sight = -Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            // For example, a 60 degree sight gives the spine 40, and the 20 left over goes to the
            // right arm below.
            float pitch = Mathf.Clamp(sight, -spinePitchLimit, spinePitchLimit);
            // Each bone takes its share of the tilt, so the tilt accumulates up the chain.
            Quaternion tiltPerBone = Quaternion.Slerp(Quaternion.identity, tilt, spineShare);
            // Each spine bone takes pitchShares[i], so spineBones must hold no more than three
            // bones. With exactly three the whole pitch is spent: 0.5 + 0.3 + 0.2 = 1.
            for (int i = 0; i < spineBones.Length; i++) spineBones[i].rotation =
                Quaternion.AngleAxis(pitch * faceTo * pitchShares[i], transform.right) * tiltPerBone * spineBones[i].rotation;

            // The recoil rocks the chest back and turns the right shoulder.
            float kick = Mathf.Min(recoil.Value.x, recoilLimit) * weight;
            if (kick > 0)
            {
                chest.rotation = Quaternion.AngleAxis(-data.bodyRock * kick * rockLowerShare, shoulderAxis) * chest.rotation;
                upperChest.rotation = Quaternion.AngleAxis(-data.bodyRock * kick * (1f - rockLowerShare), shoulderAxis) * upperChest.rotation;
                rightShoulder.rotation = Quaternion.AngleAxis(data.bodyShoulder * kick, transform.up) * rightShoulder.rotation;
            }

            // GunAim gates every correction on the aim clip's own curve.
            float gunAim = animator.GetFloat(gunAimId) * faceTo;

            // The neck and head bow down the sights, less while the hit clip plays.
            Vector3 lookDirection = headFront.position - head.position;
            float sightAngle = Vector3.Angle(lookDirection, forward);
            // A near-zero angle would give a degenerate cross product for the bow axis.
            if (sightAngle > 0.1f && gunAim > 0)
            {
                Vector3 bowAxis = Vector3.Cross(lookDirection, forward);
                float bow = Mathf.Min(sightAngle, lookLimit) * lookWeight * gunAim * (1f - UpperBodyIn(hitState));
                neck.rotation = Quaternion.AngleAxis(bow * neckShare, bowAxis) * neck.rotation;
                head.rotation = Quaternion.AngleAxis(bow * (1f - neckShare), bowAxis) * head.rotation;
            }

            // The pitch the spine cap left over is taken by the right arm.
            if (sight != pitch)
            {
                rightUpperArm.rotation = Quaternion.AngleAxis((sight - pitch) * gunAim, transform.right) * rightUpperArm.rotation;
            }

            // The right hand pressed toward the stock, carried by the sight's pitch and pushed back by the recoil.
            float backBias = data.bodyHandBack * kick;
            if (gunAim > 0 && (stockPull != Vector3.zero || backBias > 0))
            {
                Quaternion carry = Quaternion.AngleAxis(sight * gunAim, transform.right);
                Vector3 stockTarget = rightHand.position + (carry * transform.TransformDirection(stockPull) - forward * backBias) * gunAim;
                PlayerReloadPose.SolveTwoBone(rightUpperArm, rightLowerArm, rightHand, stockTarget, -transform.up);
            }

            // The socket turns from its rest towards the point the camera looks at.
            Vector3 aimpoint = cameraTransform.position + forward * aimDistance;
            Quaternion viewRotation = Quaternion.LookRotation(aimpoint - gunSocket.position, transform.up);

            // The socket's rest is rebuilt in world space from its parent. With gunAim at 0 the
            // slerp leaves the grip exactly at rest.
            Quaternion aimRest = socketParent.rotation * weapon.GripRest;
            gunSocket.rotation = Quaternion.Slerp(aimRest, viewRotation, gunAim);

            // Recoil rides the held model rather than the socket, which the slerp above resets every frame.
            PitchHeldGun(data.bodyGunPitch * kick);

            // The left hand: onto the grip, the magazine or the pump, as the clip's IK curves ask.
            Transform left = weapon.LeftGrip;
            // Without a grip or a magazine the left hand is left to the clip.
            if (left == null) return;

            Transform magazine = weapon.LeftMag;
            if (magazine == null) return;

            // For per-round reloads the grip fades out as the reload pose's hand blend rises.
            float inReload = weapon.IsReloading && weapon.Current.reloadsPerRound ? 1f - reloadPose.HandBlend : 1f;

            // The curves only count while the pose blend sits at this gun's hold pose.
            float poseNeutral = 1f - Mathf.Min(Mathf.Abs(animator.GetFloat(weaponPoseId) - weapon.Current.holdPose), 1f);

            float leftMix = animator.GetFloat(leftGripId) * poseNeutral * inReload;
            float magazineMix = animator.GetFloat(leftMagId) * poseNeutral * inReload;

            // A pump gun works its slide after a shot: the hand holds the grip and rides back along it.
            bool pumping = weapon.Current.pumpStroke > 0 && !weapon.IsReloading;
            float pumped = pumping ? PumpBack(weapon.Current, weapon.SinceShot) : -1f;
            // While the pump can run, the magazine pull is turned off.
            if (pumping) magazineMix = 0f;

            // Any pump phase, including the delay, puts the hand fully on the grip, overriding the
            // clip's curve.
            if (pumped >= 0) leftMix = poseNeutral;

            if (leftMix <= 0 && magazineMix <= 0) return;

            // The hand rides back along the grip's parent forward by the stroke distance.
            Vector3 ridden = pumped > 0 ? left.position - left.parent.forward * pumped : left.position;
            // The magazine lerp comes last, so a full magazineMix wins over the grip.
            Vector3 target = Vector3.Lerp(Vector3.Lerp(leftHand.position, ridden, leftMix), magazine.position, magazineMix);
            PlayerReloadPose.SolveTwoBone(leftUpperArm, leftLowerArm, leftHand, target, -transform.up);
            leftHand.rotation = Quaternion.Slerp(Quaternion.Slerp(leftHand.rotation, left.rotation, leftMix), magazine.rotation, magazineMix);
        }

        /// <summary>
        /// Pitches the held weapon model by the given degrees off the rotation it was found with, restoring
        /// the previous model when the weapon changes.
        /// </summary>
        void PitchHeldGun(float pitch)
        {
            Transform current = weapon.HeldModel;
            // A new held model gets the old one's rest put back first, so a swapped-out gun does
            // not stay pitched.
            if (current != heldModel)
            {
                if (heldModel != null) heldModel.localRotation = heldRest;
                heldModel = current;
                heldRest = current.localRotation;
            }
            // Zero writes the stored rest exactly, so no drift builds up between shots.
            current.localRotation = pitch == 0f ? heldRest : Quaternion.AngleAxis(-pitch, Vector3.right) * heldRest;
        }

        /// <summary>
        /// How far the pump is pulled back this long after a shot: -1 outside the pump, 0 during its delay,
        /// then eased out to the full stroke and back.
        /// </summary>
        public static float PumpBack(WeaponData data, float since)
        {
            // Worked example: delay 0.1, back 0.2, forward 0.2 and stroke 0.15. At 0.2 s t is 0.5
            // and the pull is 0.075; at 0.4 s it is 0.075 again on the way forward; from 0.5 s on
            // it is -1.
            float backEnd = data.pumpDelay + data.pumpBackTime;
            // A negative time since the shot also counts as outside the pump.
            if (since < 0f || since >= backEnd + data.pumpForwardTime) return -1f;
            if (since < data.pumpDelay) return 0f;

            // The 0.001 floor keeps a zero back or forward time from dividing by zero.
            float t = since < backEnd
                ? (since - data.pumpDelay) / Mathf.Max(data.pumpBackTime, 0.001f)
                : 1f - (since - backEnd) / Mathf.Max(data.pumpForwardTime, 0.001f);
            return Mathf.SmoothStep(0f, 1f, t) * data.pumpStroke;
        }

        /// <summary>
        /// Eases the facing weight towards full while the body's yaw is within aimFullWithin of the view, and
        /// towards none past aimNoneBeyond.
        /// </summary>
        public static float NextFacing(float facing, float yaw, float view, float deltaTime)
        {
            // The arguments are reversed so a small gap gives 1. A gap of 5 degrees or less gives
            // 1, 10 or more gives 0, and 7.5 gives 0.5. DeltaAngle wraps, so a yaw of 355 against
            // a view of 5 counts as 10.
            float target = Mathf.InverseLerp(aimNoneBeyond, aimFullWithin, Mathf.Abs(Mathf.DeltaAngle(yaw, view)));
            // Moves at 1 / facingBlend = 20 a second, so a full swing takes 0.05 s.
            return Mathf.MoveTowards(facing, target, deltaTime / facingBlend);
        }

        /// <summary>
        /// How far the upper-body layer is in the given state, following its transition.
        /// </summary>
        float UpperBodyIn(int state)
        {
            // During a transition this blends from 0 to 1 (or back) by the transition's normalized
            // time, so corrections fade with the clip.
            float from = animator.GetCurrentAnimatorStateInfo(upperBodyLayer).shortNameHash == state ? 1f : 0f;
            if (!animator.IsInTransition(upperBodyLayer)) return from;

            float to = animator.GetNextAnimatorStateInfo(upperBodyLayer).shortNameHash == state ? 1f : 0f;
            return Mathf.Lerp(from, to, animator.GetAnimatorTransitionInfo(upperBodyLayer).normalizedTime);
        }

        void HandleFired()
        {
            animator.SetTrigger(fireId);
            // The return time is set before the kick, so each shot springs back at the current
            // gun's rate.
            recoil.SetReturnTime(weapon.Current.bodyReturnTime);
            recoil.Kick(Vector3.right);
        }

        void HandleThrown()
        {
            animator.SetTrigger(throwId);
        }

        void HandleHealthChanged(Health h)
        {
            // Only a drop while alive triggers the hit; death goes through HandleDied.
            if (health.Current < lastHealth && !health.IsDead) animator.SetTrigger(hitId);
            // Updated on every change, heals included, so the next drop is measured from the
            // current value.
            lastHealth = health.Current;
        }

        void HandleRolled() => animator.SetTrigger(rollId);

        /// <summary>
        /// Restores the ready stance for a new round: clears the death and the pending triggers and poses the
        /// locomotion and aim states from their start.
        /// </summary>
        public void Revive()
        {
            animator.SetBool(deadId, false);
            // Back to scaled time, undoing the switch HandleDied makes.
            animator.updateMode = AnimatorUpdateMode.Normal;
            // Triggers set while dead would otherwise fire on the first frame of the new round.
            animator.ResetTrigger(fireId);
            animator.ResetTrigger(rollId);
            animator.ResetTrigger(hitId);
            animator.ResetTrigger(throwId);
            animator.Play(locomotionHash, 0, 0f);
            animator.Play(aimStateHash, upperBodyLayer, 0f);
            // A zero-time update applies the replayed poses at once, so the death pose does not
            // show for a frame.
            animator.Update(0f);
            recoil.Clear();
            // The baseline is reset so the next hit is measured from the revived health.
            lastHealth = health.Current;
        }

        void HandleDied(Health h)
        {
            // Dead - let the death clip own the whole body.
            animator.SetBool(deadId, true);
            // Unscaled time lets the death clip play on even when Time.timeScale is slowed or 0.
            animator.updateMode = AnimatorUpdateMode.UnscaledTime;
        }
    }
}
