/*
 * Moves a pooled enemy throw each frame by sphere-casting along the step it is about to take, so
 * the whole path for that frame is checked rather than only the end point. Launch has to run
 * before it flies: it sets speed, damage, owning pool, optional gravity and hit callback, and
 * rearms the lifetime. On a hit the callback runs before the damage, and the shot goes back to its
 * pool whether or not a Health was found. Otherwise it moves, spins, and goes back to the pool
 * once its lifetime runs out.
 */
using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// A thrown weapon from an enemy, moving as a cast rather than as a
    /// Rigidbody.
    /// </summary>
    /// <remarks>
    /// Damage goes through Health.
    /// </remarks>
    public class EnemyProjectile : MonoBehaviour
    {
        [SerializeField] private LayerMask hitMask;
        [SerializeField] private float radius = 0.15f;
        [SerializeField] private float lifetime = 4f;
        [SerializeField] private float spinSpeed = 720f;

        private ObjectPool<EnemyProjectile> pool;
        private Vector3 velocity;
        private float damage;
        private float timer;
        private float gravity;
        private System.Action<Health> onHit;

        /// <param name="gravity">
        /// 0 keeps the line flat.
        /// </param>
        public void Launch(Vector3 velocity, float damage, ObjectPool<EnemyProjectile> pool, float gravity = 0f, System.Action<Health> onHit = null)
        {
            this.velocity = velocity;
            this.damage = damage;
            this.pool = pool;
            this.gravity = gravity;
            this.onHit = onHit;
            // The countdown is rearmed on every launch because pooled shots are reused.
            timer = lifetime;
        }

        private void Update()
        {
            Vector3 from = transform.position;
            // With gravity the velocity is passed by ref, so the step can change it for the next
            // frame.
            Vector3 to = gravity == 0f
                ? from + velocity * Time.deltaTime
                : Ballistics.Step(from, ref velocity, gravity, Time.deltaTime);

            Vector3 swept = to - from;

            if (Physics.SphereCast(from, radius, swept.normalized, out RaycastHit hit, swept.magnitude, hitMask))
            {
                Health health = hit.collider.GetComponentInParent<Health>();
                if (health != null)
                {
                    // The callback sees the target before this blow lands.
                    onHit?.Invoke(health);
                    health.TakeDamage(damage);
                }

                pool.Release(this);
                // Returning here keeps the released shot from being moved or timed again this
                // frame.
                return;
            }

            transform.position = to;

            transform.Rotate(spinSpeed * Time.deltaTime, 0f, 0f, Space.Self);

            timer -= Time.deltaTime;
            if (timer <= 0f)
            {
                pool.Release(this);
            }
        }
    }
}
