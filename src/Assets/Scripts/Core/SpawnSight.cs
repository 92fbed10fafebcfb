using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// Where the player is not looking when something arrives or vanishes:
    /// hidden by the draw distance or fog, or out of view and far enough
    /// from the player; and where to put a man away from the player's sight.
    /// </summary>
    public static class SpawnSight
    {
        /// <summary>
        /// How near an out-of-view spot may be to the player once a man has
        /// waited too long.
        /// </summary>
        public const float UnseenNearest = 10f;

        /// <summary>
        /// How many directions <see cref="Elsewhere"/> can put a man in.
        /// </summary>
        public const int Elsewheres = 3;

        /// <summary>
        /// The depth past which nothing can be seen: the camera's far clip,
        /// or the end of linear fog when that is nearer.
        /// </summary>
        public static float HiddenDepth(Camera eye)
        {
            // Without a camera, the far clip is infinite and only linear fog can hide.
            float far = eye != null ? eye.farClipPlane : float.PositiveInfinity;

            // No fog, or the exponential fogs: only the far clip hides.
            if (!RenderSettings.fog || RenderSettings.fogMode != FogMode.Linear)
                return far;

            // Linear fog: nothing past its end is seen.
            return Mathf.Min(RenderSettings.fogEndDistance, far);
        }

        /// <summary>
        /// Whether a man at <paramref name="position"/> is unseen by the
        /// player as they are: hidden by depth, or out of view and far enough
        /// from the player. <paramref name="waitedLong"/> lets him be as near
        /// as <see cref="UnseenNearest"/> (see <see cref="Stuck"/>).
        /// </summary>
        public static bool Unseen(Vector3 position, Vector3 eye, Vector3 eyeForward,
            Vector3 player, float hidden, float unseen, float viewAngle, bool waitedLong)
        {
            // Depth along the sight: hidden beyond the fog, or the draw
            // distance. Not the distance to the player.
            if (Vector3.Dot(position - eye, eyeForward) >= hidden) return true;

            // In view, near or far: the player is looking at it.
            if (Vector3.Angle(eyeForward, position - eye) <= viewAngle)
                return false;

            // Out of view: unseen only when far enough from the player on the
            // ground, nearer for a man who has waited too long.
            var distance = position - player;
            // Height is dropped, so a man above or below the player is judged by ground distance.
            distance.y = 0f;
            var nearest = waitedLong ? UnseenNearest : unseen;

            return distance.sqrMagnitude >= nearest * nearest;
        }

        /// <summary>
        /// A man has waited too long if he has waited twice the time he was
        /// allowed to wait for.
        /// </summary>
        public static bool Stuck(float waited, float wait) => waited >= 2f * wait;

        /// <summary>
        /// Where to put a man away from the player, in a direction the
        /// player is not looking: <paramref name="which"/> 0 behind, 1 to the
        /// right, any other to the left.
        /// </summary>
        public static Vector3 Elsewhere(Vector3 player, Vector3 eyeForward, int which,
            float distance)
        {
            eyeForward.y = 0f;
            // A view straight up or down has no flat direction, so world forward is used.
            if (eyeForward.sqrMagnitude < 1e-4f) eyeForward = Vector3.forward;
            eyeForward.Normalize();

            Vector3 outward;

            switch (which)
            {
                // The same right turn as ShieldWall's lateral. Case 0 is behind, and any other
                // value is left.
                case 1: outward = new Vector3(eyeForward.z, 0f, -eyeForward.x); break;
                case 0: outward = -eyeForward; break;
                default: outward = new Vector3(-eyeForward.z, 0f, eyeForward.x); break;
            }

            return player + outward * distance;
        }
    }
}
