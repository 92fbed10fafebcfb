using UnityEngine;

namespace ChainmailAndLead
{
    /// Procedural reload pose: the animator writes the bones early in the
    /// frame, and this pass, ordered after it, writes what is drawn.
    ///
    /// For weapons loaded a round at a time the gun cants and dips, while
    /// the left hand reaches for a pouch at the chest, fetches a round to
    /// the ejector and comes back. The gun socket and the arm are blended
    /// separately, the arm posed by two-bone IK.
    [DefaultExecutionOrder(100)]
    [RequireComponent(typeof(PlayerWeapon), typeof(PlayerController), typeof(Health))]
    public class PlayerReloadPose : MonoBehaviour
    {
        [SerializeField] private Animator animator;
        [SerializeField] private Transform gunSocket;
        [SerializeField] private float cantAngle = 35f;
        [SerializeField] private float dipAngle = 18f;
        [SerializeField] private float blendSpeed = 6f;

        // How far below the ejector, along the gun, the hand feeds the round.
        [SerializeField] private float magwellDrop = 0.1f;

        // The pouch, from the chest, turned with the body.
        [SerializeField] private Vector3 pouchOffset = new Vector3(-0.1f, -0.12f, 0.24f);

        private PlayerWeapon weapon;
        private PlayerController mover;
        private Health health;
        private Transform chest;
        private Transform upperArm;
        private Transform lowerArm;
        private Transform hand;
        private float gunBlend;
        private float handBlend;

        public float HandBlend => handBlend;

        private void Awake()
        {
            weapon = GetComponent<PlayerWeapon>();
            mover = GetComponent<PlayerController>();
            health = GetComponent<Health>();
            chest = animator.GetBoneTransform(HumanBodyBones.Chest);
            upperArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            lowerArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            hand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            gunBlend = 0f;
            handBlend = 0f;
        }

        private void LateUpdate()
        {
            // Dropped at once rather than blended. After a roll or death the pose eases in from
            // nothing rather than snapping back.
            if (health.IsDead || mover.IsRolling || !weapon.Current.reloadsPerRound)
            {
                gunBlend = 0f;
                handBlend = 0f;
                return;
            }

            float progress = weapon.ReloadProgress;

            // Both blend in while reloading and out after; the hand twice as fast.
            float target = weapon.IsReloading ? 1f : 0f;
            // At speed 6 the gun blends fully in after about 0.17 s and the hand after about 0.08
            // s.
            gunBlend = Mathf.MoveTowards(gunBlend, target, blendSpeed * Time.deltaTime);
            handBlend = Mathf.MoveTowards(handBlend, target, blendSpeed * 2f * Time.deltaTime);

            if (gunBlend <= 0f && handBlend <= 0f) return;

            // The gun cants and dips.
            gunSocket.rotation *= Quaternion.Euler(dipAngle * gunBlend, 0f, cantAngle * gunBlend);

            if (handBlend <= 0f || weapon.Ejector == null) return;

            Vector3 home = weapon.Ejector.position - gunSocket.up * magwellDrop;
            Vector3 pouch = chest.position + transform.rotation * pouchOffset;

            // Down to the pouch and back up to the magwell: two eased
            // stages over the reload.
            Vector3 want = progress < 0.45f
                ? Vector3.Lerp(home, pouch, Rise(0f, 0.45f, progress))
                : Vector3.Lerp(pouch, home, Rise(0.45f, 1f, progress));

            SolveTwoBone(upperArm, lowerArm, hand,
                Vector3.Lerp(hand.position, want, handBlend), -transform.up);
        }

        private static float Rise(float from, float to, float t)
        {
            // Smoothstep has zero slope at both ends, so the hand does not jerk at the 0.45
            // handover.
            float s = Mathf.Clamp01((t - from) / (to - from));
            return s * s * (3f - 2f * s);
        }

        /// Two-bone IK by the law of cosines: both bones are posed so the
        /// hand meets the target, the elbow bending the way it already
        /// points, or toward down when the arm is straight.
        public static void SolveTwoBone(Transform upperArm, Transform lowerArm,
            Transform hand, Vector3 target, Vector3 down)
        {
            Vector3 shoulder = upperArm.position;
            Vector3 elbow = lowerArm.position;

            float upper = Vector3.Distance(shoulder, elbow);
            float fore = Vector3.Distance(elbow, hand.position);

            Vector3 toTarget = target - shoulder;
            // The reach is kept just short of the full arm, so the cosine below stays in range. It
            // is kept off zero, so it is never divided by zero.
            float reach = Mathf.Clamp(toTarget.magnitude, 0.01f, upper + fore - 0.001f);
            Vector3 dir = toTarget.normalized;

            Vector3 bend = Vector3.ProjectOnPlane(
                Vector3.ProjectOnPlane(elbow - shoulder, (hand.position - shoulder).normalized), dir);
            if (bend.sqrMagnitude < 1e-6f)
                bend = Vector3.ProjectOnPlane(down, dir);
            bend.Normalize();

            // Cosine of the shoulder angle. Both bones at 0.3 with a reach of 0.3 gives 0.5, which
            // is 60°.
            float x = Mathf.Clamp((upper * upper + reach * reach - fore * fore) / (2f * upper * reach), -1f, 1f);
            Vector3 newElbow = shoulder + dir * (upper * x) + bend * (upper * Mathf.Sqrt(1f - x * x));

            // The upper arm turns first. The forearm's turn then reads the moved elbow and hand,
            // and aims at the clamped target.
            upperArm.rotation = Quaternion.FromToRotation(elbow - shoulder, newElbow - shoulder) * upperArm.rotation;
            lowerArm.rotation = Quaternion.FromToRotation(hand.position - lowerArm.position,
                shoulder + dir * reach - lowerArm.position) * lowerArm.rotation;
        }
    }
}
