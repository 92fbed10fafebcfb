using UnityEngine;

namespace ChainmailAndLead
{
    /// An enemy's attack pushing the player back and pinning their feet, as
    /// a function of time: easing out over the window, so the push is
    /// mostly in the first moments. The push is handed to the
    /// CharacterController's move, so it cannot be taken through a wall.
    public class PlayerShove
    {
        private float elapsed;
        private float duration;
        private float distance;
        /// <summary>
        /// Minus infinity makes the first shove always ready.
        /// </summary>
        private float lastAt = float.NegativeInfinity;
        private float lockLeft;
        private Vector3 direction;

        public bool Active => elapsed < duration;

        /// Feet pinned.
        public bool Locked => lockLeft > 0f;

        public bool Ready(float now, float cooldown) => now - lastAt >= cooldown;

        /// Nothing happens, and the return is false, while cooling down or
        /// without a duration.
        public bool Begin(float now, Vector3 away, float distance,
            float seconds, float lockSeconds, float cooldown)
        {
            if (!Ready(now, cooldown) || seconds <= 0f) return false;

            away.y = 0f;
            // With no heading along the ground, the push goes along world forward.
            if (away.sqrMagnitude < 1e-6f) away = Vector3.forward;

            direction = away.normalized;
            this.distance = distance;
            duration = seconds;
            elapsed = 0f;
            lockLeft = lockSeconds;
            // Cooldown counts from the start of the shove.
            lastAt = now;

            return true;
        }

        /// The push this frame. The feet may stay pinned after the push ends.
        public Vector3 Step(float deltaTime)
        {
            // The lock runs down on its own clock and can outlast the push.
            if (lockLeft > 0f) lockLeft -= deltaTime;
            if (!Active) return Vector3.zero;

            // Each frame moves the difference in share. The clamp makes the frames sum to exactly
            // the distance: over 0.5 s, a first 0.1 s frame covers 36%.
            float before = Share(elapsed / duration);
            elapsed += deltaTime;
            float after = Share(elapsed / duration);

            return direction * (distance * (after - before));
        }

        /// Ease-out: the share of the distance covered by time t of the window.
        private static float Share(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - (1f - t) * (1f - t);
        }

        public void Clear()
        {
            elapsed = duration;
            lockLeft = 0f;
            // Clear also ends the cooldown, so the next shove is ready at once.
            lastAt = float.NegativeInfinity;
        }
    }
}
