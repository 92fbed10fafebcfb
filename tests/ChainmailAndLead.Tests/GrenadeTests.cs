/*
 * Checks that a grenade's blast damage falls with distance. A player armed with a gun and a
 * grenade that leaves the hand with no speed or lift throws it, and three targets with 1000 health
 * each stand at the burst point, 4 m out and 12 m out.
 */
using ChainmailAndLead;
using UnityEngine;
using Xunit;

namespace ChainmailAndLead.Tests
{
    public class GrenadeTests
    {
        // Dropped where it leaves the hand, 10 m before him, and burst at once.
        static GrenadeData Dropped()
        {
            var grenade = ScriptableObject.CreateInstance<GrenadeData>();
            grenade.throwSpeed = 0f;
            grenade.throwLift = 0f;
            grenade.fuseTime = 0.05f;
            grenade.blastRadius = 8f;
            grenade.maxDamage = 100f;
            return grenade;
        }

        static void Throw()
        {
            Hands.Action("Player/Throw").Press();
            // Running 0.1 s outlasts the 0.05 s fuse, so the burst is over before the asserts read
            // health.
            Hands.Run(0.1f);
        }

        [Fact]
        public void BlastDamageFallsFromTheCentreToNothingAtTheRadius()
        {
            Hands.Player(Hands.Gun(), Dropped());
            var centre = Hands.Target(new Vector3(0f, 0f, 10f), 1000f);
            var half = Hands.Target(new Vector3(4f, 0f, 10f), 1000f);
            var beyond = Hands.Target(new Vector3(12f, 0f, 10f), 1000f);

            Throw();

            Assert.Equal(100f, 1000f - centre.Current, 1f);
            // At 4 m of an 8 m radius the target takes half of the 100 maximum; at 12 m it takes
            // nothing.
            Assert.Equal(50f, 1000f - half.Current, 1f);
            Assert.Equal(1000f, beyond.Current);
        }
    }
}
