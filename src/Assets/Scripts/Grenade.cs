using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// A thrown thing that flies under its own weight, bounces off what it hits,
    /// and hands itself back when its fuse is done.
    ///
    /// No rigidbody: hits are sphere casts along each frame's step.
    /// </summary>
    public class Grenade : MonoBehaviour
    {
        [SerializeField]
        private LayerMask bounceMask;

        private const float radius = 0.08f;

        private System.Action<Grenade> onFuseEnd;
        private Vector3 velocity;
        private float bounce;
        private float fuse;
        private bool resting;

        public void Throw(Vector3 velocity, float bounce, float fuse, System.Action<Grenade> onFuseEnd)
        {
            this.velocity = velocity;
            this.bounce = bounce;
            this.fuse = fuse;
            this.onFuseEnd = onFuseEnd;
            resting = false;
        }

        private const float restSpeed = 0.7f;

        private void Update()
        {
            // The fuse runs even while resting. After the hand-off this frame returns, so the
            // grenade never moves again after onFuseEnd. Throw must have set the callback first.
            fuse -= Time.deltaTime;
            if (fuse <= 0f)
            {
                onFuseEnd(this);
                return;
            }

            if (resting) return;

            velocity += Physics.gravity * Time.deltaTime;
            var step = velocity * Time.deltaTime;

            if (Physics.SphereCast(transform.position, radius, step.normalized, out var hit,
                    step.magnitude, bounceMask))
            {
                // The centre is set one radius off the surface, so the next cast does not start
                // inside what was hit.
                transform.position = hit.point + hit.normal * radius;
                // Each bounce scales speed by bounce: at 0.5, a 4 m/s hit leaves 2 m/s, still
                // above restSpeed, so the grenade keeps flying.
                velocity = Vector3.Reflect(velocity, hit.normal) * bounce;

                // Too slow to bounce again: it lies still until the fuse ends.
                resting = velocity.magnitude < restSpeed;
            }
            else
            {
                transform.position += step;
            }
        }
    }
}
