using UnityEngine;
using UnityEngine.AI;

namespace ChainmailAndLead
{
    /// <summary>
    /// A soldier's body, driven off what his Enemy or Ally already does: the walk and run from the
    /// agent's speed, the guard's walk, the swing, the stagger and the shield taking a shot, and the
    /// death the killing blow picks, with DeathLift holding the model up while it falls.
    /// </summary>
    [RequireComponent(typeof(DeathLift))]
    public class SoldierAnimation : MonoBehaviour
    {
        /// <summary>Settles the walk/run blend.</summary>
        private const float speedDamping = 0.1f;
        /// <summary>Seconds the blend into a death takes.</summary>
        private const float deathBlend = 0.15f;

        /// <summary>
        /// Hashed once; each name must match a parameter of the body's Animator controller.
        /// </summary>
        private static readonly int speedId = Animator.StringToHash("Speed");
        private static readonly int guardId = Animator.StringToHash("Guard");
        private static readonly int swingId = Animator.StringToHash("Swing");
        private static readonly int staggerId = Animator.StringToHash("Stagger");
        private static readonly int shieldHitId = Animator.StringToHash("ShieldHit");

        private Animator animator;
        private DeathLift lift;
        private NavMeshAgent agent;
        private Enemy enemy;
        private Ally ally;
        private ISoldierBody body;
        private bool dead;

        /// <summary>
        /// The body model this man shows, handed over by RandomAppearance.
        /// </summary>
        public void SetAnimator(Animator animator)
        {
            this.animator = animator;
            lift = GetComponent<DeathLift>();
            // OnEnable calls lift.Rest, and lift is only set here, so this must come before the
            // man is first enabled.
            lift.Hold(animator);
        }

        private void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            enemy = GetComponent<Enemy>();
            ally = GetComponent<Ally>();
            // An Enemy wins over an Ally on the same man; with neither, body is null and the next
            // line throws.
            body = enemy != null ? (ISoldierBody)enemy : ally;
            body.SwingStarted += HandleSwing;
            body.Killed += HandleKilled;
            // Only an Enemy raises staggers and shield hits; an Ally gets the swing and the death
            // alone.
            if (enemy == null)
                return;
            enemy.Staggered += HandleStaggered;
            enemy.ShieldStruck += HandleShieldStruck;
        }

        private void OnDestroy()
        {
            body.SwingStarted -= HandleSwing;
            body.Killed -= HandleKilled;
            if (enemy == null)
                return;
            enemy.Staggered -= HandleStaggered;
            enemy.ShieldStruck -= HandleShieldStruck;
        }

        /// <summary>
        /// Back from the pool: on his feet, the model set back down where it rests.
        /// </summary>
        private void OnEnable()
        {
            dead = false;
            lift.Rest();
        }

        private void Update()
        {
            // Speed and guard stop being fed once he is down, until OnEnable stands him up again.
            if (dead)
                return;
            Vector3 velocity = agent.velocity;
            // Only the ground speed drives the blend, so climbing or dropping does not make him
            // walk.
            velocity.y = 0f;
            animator.SetFloat(speedId, velocity.magnitude, speedDamping, Time.deltaTime);
            if (enemy != null)
                animator.SetBool(guardId, enemy.Guarding);
        }

        private void HandleSwing() => animator.SetTrigger(swingId);

        private void HandleStaggered() => animator.SetTrigger(staggerId);

        private void HandleShieldStruck() => animator.SetTrigger(shieldHitId);

        /// <summary>
        /// Falls the way the killing blow picks, or by a death left to chance where the pose has no
        /// state of its own; what he was about to do is dropped, so nothing pulls him out of it.
        /// </summary>
        private void HandleKilled()
        {
            dead = true;
            animator.ResetTrigger(swingId);
            animator.ResetTrigger(staggerId);
            animator.ResetTrigger(shieldHitId);
            DeathPose pose = enemy != null
                ? DeathPoses.Pick(transform.forward, enemy.KilledAlong, enemy.KilledInHead)
                : DeathPose.Random;
            // A pose without a state of its own takes one of RandomStates, each equally likely.
            int state = DeathPoses.HasOwnState(pose)
                ? DeathPoses.Hash(pose)
                : Animator.StringToHash(DeathPoses.RandomStates[Random.Range(0, DeathPoses.RandomStates.Length)]);
            // The blend lasts 0.15 real seconds, not a share of the clip, on the base layer.
            animator.CrossFadeInFixedTime(state, deathBlend, 0);
            lift.Begin(enemy != null ? enemy.Data.deathLifts : ally.Data.deathLifts);
        }
    }
}
