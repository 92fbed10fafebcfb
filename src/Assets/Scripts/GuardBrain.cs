using System;
using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// What a javelin-man does besides cut: lean round to face the man fighting
    /// at him, step when pressed, and throw when he has the player to throw at
    /// and is not fighting for himself.
    /// </summary>
    public class GuardBrain
    {
        /// <summary>How close the player must be before the cut wins the man.</summary>
        public const float PressWithin = 4f;

        /// <summary>How close before the player draws the man's throw.</summary>
        public const float NearWithin = 12f;

        /// <summary>The one tell given between deciding to throw and taking the stance.</summary>
        public const float ThrowLead = 0.4f;

        /// <summary>Pressed by this many, he gives a step.</summary>
        private const int pressedBy = 3;

        /// <summary>One step of it: rather more than a pace, not a charge.</summary>
        private const float stepLength = 2f;

        /// <summary>At most one step in this many seconds.</summary>
        private const float stepEvery = 4f;

        /// <summary>
        /// Within this many degrees of dead on, a throw is worth the release.
        /// </summary>
        private const float throwAim = 15f;

        private EnemyData data;
        private float throwWait;
        private float stepWait;
        /// <summary>
        /// -1 means no throw is winding. At 0 or above, it counts the tell down.
        /// </summary>
        private float windup = -1f;
        /// <summary>
        /// Set only by a shot through armour and cleared at release. It lets him throw even with a
        /// foe in reach.
        /// </summary>
        private bool shotThrough;
        /// <summary>
        /// Lets him step forward without being alone. A forward step uses it up.
        /// </summary>
        private bool cut;

        public enum Facing { Line, Foe, Player }
        public enum Throw { None, WindUp, Release }

        public Facing Face { get; private set; }

        /// <summary>Metres off his post across the line; never further than his own design says.</summary>
        public float Offset { get; private set; }

        public void Reset(EnemyData data)
        {
            this.data = data;
            throwWait = 0f;
            stepWait = 0f;
            windup = -1f;
            shotThrough = false;
            cut = false;
            Face = Facing.Line;
            Offset = 0f;
        }

        public void Shot(bool throughArmour)
        {
            if (throughArmour)
            {
                shotThrough = true;
            }
        }

        public void CutDown()
        {
            cut = true;
        }

        /// <summary>A man caught mid-throw loses the throw.</summary>
        public void Stagger()
        {
            windup = -1f;
        }

        public Throw Tick(float dt, bool foeInReach, int pressing, bool alone,
            bool playerInRange, float offPlayer)
        {
            // Both run down on every tick, windup included, so either can sit below zero.
            throwWait -= dt;
            stepWait -= dt;

            // During the tell nothing else is decided: no step, no change of facing.
            if (windup >= 0f)
            {
                Face = Facing.Player;
                windup -= dt;
                if (windup >= 0f)
                {
                    return Throw.None;
                }

                // The cooldown starts at the release, not at the start of the tell.
                throwWait = data.throwCooldown;
                shotThrough = false;
                return Throw.Release;
            }

            if (stepWait <= 0f)
            {
                // Pressed by three or more, he gives ground. He comes forward only with nobody
                // pressing, no foe in reach, and either a cut taken or no one beside him.
                if (pressing >= pressedBy)
                {
                    Step(-1f);
                }
                else if (pressing == 0 && !foeInReach && (cut || alone))
                {
                    Step(1f);
                }
            }

            bool wantsThrow = playerInRange && throwWait <= 0f &&
                (shotThrough || (alone && !foeInReach));
            // A throw always faces the player. Otherwise the foe in reach comes first, then the
            // player when he is alone and in range, then the line.
            Face = !wantsThrow ? foeInReach ? Facing.Foe : alone && playerInRange ? Facing.Player : Facing.Line : Facing.Player;
            if (!wantsThrow)
            {
                return Throw.None;
            }

            // He stays faced on the player and tries again on the next tick, with the cooldown
            // still spent.
            if (offPlayer > throwAim)
            {
                return Throw.None;
            }

            windup = ThrowLead;
            return Throw.WindUp;
        }

        private void Step(float direction)
        {
            // Clamped either side of the post: with guardStep 3, two forward steps reach 3, not 4.
            Offset = Math.Clamp(Offset + direction * stepLength,
                -data.guardStep, data.guardStep);
            stepWait = stepEvery;

            if (direction > 0f)
            {
                cut = false;
            }
        }
    }
}
