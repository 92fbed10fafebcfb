using UnityEngine;
using UnityEngine.InputSystem;

namespace ChainmailAndLead
{
    /// The player's grenade hand: throws along the view, the blast when the
    /// fuse is done, and grenades won back by kills up to the cap.
    [RequireComponent(typeof(Health))]
    public class PlayerGrenades : MonoBehaviour
    {
        // Most bodies one blast is asked about.
        private const int mostStruck = 64;

        [SerializeField] private GrenadeData data;
        [SerializeField] private Grenade grenadePrefab;
        [SerializeField] private PlayerCamera playerCamera;
        [SerializeField] private StageDirector director;
        [SerializeField] private Transform throwPoint;
        [SerializeField] private LayerMask blastMask;
        [SerializeField] private int startCount = 3;

        private readonly Collider[] struck = new Collider[mostStruck];
        private readonly System.Collections.Generic.List<Health> blasted = new System.Collections.Generic.List<Health>(mostStruck);
        private ObjectPool<Grenade> pool;
        private System.Action<Grenade> onFuseEnd;
        private Health health;
        private InputAction throwAction;
        private int earned;

        public int Count { get; private set; }

        /// The most he can carry: what he starts with, or the cap refunds fill to.
        public int MostHeld => Mathf.Max(startCount, data.refundCap);

        public event System.Action Changed;
        public event System.Action Refunded;
        public event System.Action Thrown;
        public event System.Action<Enemy> ShieldBroken;
        public event System.Action<HitConfirm> Hit;
        public event System.Action<Vector3, float> Exploded;

        private void Awake()
        {
            health = GetComponent<Health>();
            throwAction = InputSystem.actions.FindAction("Player/Throw");
            pool = new ObjectPool<Grenade>(grenadePrefab);
            onFuseEnd = Burst;
            Count = startCount;
            earned = GrenadeRefund.Earned(director.Kills, data.killsPerGrenade);
            director.Changed += HandleDirectorChanged;
        }

        private void OnDestroy()
        {
            director.Changed -= HandleDirectorChanged;
        }

        private void Update()
        {
            if (Count > 0 && throwAction.WasPressedThisFrame()) Throw();
        }

        private void Throw()
        {
            Transform view = playerCamera.transform;
            Vector3 along = (view.forward + Vector3.up * data.throwLift).normalized;

            Grenade grenade = pool.Get(throwPoint.position, Quaternion.LookRotation(along));
            grenade.Throw(along * data.throwSpeed, data.bounce, data.fuseTime, onFuseEnd);

            Count--;
            Thrown?.Invoke();
            Changed?.Invoke();
        }

        private void Burst(Grenade grenade)
        {
            Vector3 centre = grenade.transform.position;
            pool.Release(grenade);
            Blast(centre);
        }

        // Everything on the blast's layers within its radius takes the damage
        // for its distance; shields break, and the men it kills are thrown.
        private void Blast(Vector3 centre)
        {
            float shakeAt = Vector3.Distance(centre, transform.position);
            playerCamera.AddShake(Mathf.Clamp01(1f - shakeAt / data.shakeRadius) * data.shakeGain);

            Exploded?.Invoke(centre, data.blastRadius);

            HitConfirm confirm = HitConfirm.None;
            blasted.Clear();
            int found = Physics.OverlapSphereNonAlloc(centre, data.blastRadius, struck, blastMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < found; i++)
            {
                Health victim = struck[i].GetComponentInParent<Health>();
                if (victim == null || victim == health || victim.IsDead || blasted.Contains(victim)) continue;
                blasted.Add(victim);

                float distance = Vector3.Distance(centre, victim.transform.position);
                float damage = Damage(data, distance);
                if (damage <= 0f) continue;

                Enemy enemy = victim.GetComponent<Enemy>();
                if (enemy != null && enemy.HitShield(damage)) ShieldBroken?.Invoke(enemy);

                victim.TakeDamage(damage);
                bool killed = victim.IsDead;

                if (enemy != null && killed)
                {
                    enemy.Launch(CorpseFlight.Velocity(data, enemy.transform.position - centre,
                            -enemy.transform.forward, distance, Random.value),
                        data.launchGravity, data.launchSpin, data.launchFlightMax);
                }

                confirm |= PlayerBullets.Confirm(killed, false, false, false);
            }

            if (confirm != HitConfirm.None) Hit?.Invoke(confirm);
        }

        /// The blast's damage at this distance: all of it at the centre, none
        /// at the edge of the radius, falling straight between.
        private static float Damage(GrenadeData data, float distance)
        {
            return data.maxDamage * Mathf.Clamp01(1f - distance / data.blastRadius);
        }

        // Each grenade the run's kills earn comes back, up to the cap; one
        // earned while at the cap is lost.
        private void HandleDirectorChanged()
        {
            int now = GrenadeRefund.Earned(director.Kills, data.killsPerGrenade);
            if (now <= earned) return;

            int after = GrenadeRefund.After(Count, now - earned, data.refundCap);
            earned = now;
            if (after == Count) return;

            Count = after;
            Refunded?.Invoke();
            Changed?.Invoke();
        }
    }
}
