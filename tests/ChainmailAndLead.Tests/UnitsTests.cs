/*
 * Builds bare men as GameObjects with a Health, wraps them as Combatants with attack places on a
 * Faction, and checks health events, the side's distance queries and targeting against hand-worked
 * numbers. Tests that build objects first clear the PlayerLoop, whose Step is also what runs out a
 * revived man's grace. The armour, lob and knockback checks call static functions and need no
 * scene.
 */
using ChainmailAndLead;
using UnityEngine;
using Xunit;

namespace ChainmailAndLead.Tests
{
    // Health's death, grace and rescale; a side's nearest and counting rules; the armour, the lob
    // and the knockback a shot gives.
    public class UnitsTests
    {
        /// <summary>
        /// A fresh Health starts at 100, as the first test's 30 damage leaving 70 shows.
        /// </summary>
        static Health NewHealth(float x = 0f, float z = 0f)
        {
            var go = new GameObject("Man");
            go.transform.position = new Vector3(x, 0f, z);
            return go.AddComponent<Health>();
        }

        /// <summary>
        /// One attack place by default, so a single TryTake fills it.
        /// </summary>
        static Combatant Man(Faction side, float x, float z = 0f, int places = 1)
        {
            Health health = NewHealth(x, z);
            var man = new Combatant(health.transform, health, new AttackSlots(places));
            side.Add(man);
            return man;
        }

        [Fact]
        public void TheKillingBlowRaisesChangedThenDiedOnceAndTheDeadTakeNoMore()
        {
            PlayerLoop.DestroyAll();
            Health health = NewHealth();
            int changed = 0, died = 0;
            health.Changed += _ => changed++;
            // Died checks that Changed has already fired for both the 30 and the killing 500, and
            // that the man reads as dead by then.
            health.Died += h => { died++; Assert.Equal(2, changed); Assert.True(h.IsDead); };

            health.TakeDamage(30f);
            Assert.Equal(70f, health.Current);
            health.TakeDamage(500f);
            Assert.Equal(0f, health.Current);
            // After death neither a blow nor a heal raises an event or moves Current.
            health.TakeDamage(10f);
            health.Heal(50f);

            Assert.Equal((2, 1, 0f), (changed, died, health.Current));
        }

        [Fact]
        public void ReviveGivesFullHealthAndGraceAndRollingTurnsBlows()
        {
            PlayerLoop.DestroyAll();
            Health health = NewHealth();
            health.TakeDamage(100f);

            // Revive restores the full 100 and opens a grace of the given seconds in which blows
            // land nowhere.
            health.Revive(1f);
            health.TakeDamage(40f);
            Assert.Equal((100f, false, true), (health.Current, health.IsDead, health.Unhurtable));

            // Eleven steps of 0.1 s outrun the one-second grace, so the next 40 lands: 100 - 40 =
            // 60.
            for (int i = 0; i < 11; i++) PlayerLoop.Step(0.1f);
            health.TakeDamage(40f);
            Assert.Equal(60f, health.Current);

            health.Invulnerable = true;
            health.TakeDamage(40f);
            Assert.Equal(60f, health.Current);
        }

        [Fact]
        public void RescaleScalesQuietlyAndHealingStopsAtTheMost()
        {
            PlayerLoop.DestroyAll();
            Health health = NewHealth();
            health.ResetTo(200f);
            health.TakeDamage(100f);
            int changed = 0;
            health.Changed += _ => changed++;

            // Halving scales both values, 100 to 50 and 200 to 100, without raising Changed.
            health.Rescale(0.5f);
            Assert.Equal((50f, 100f, 0), (health.Current, health.Max, changed));

            // Healing stops at the new most of 100 and raises Changed once.
            health.Heal(500f);
            Assert.Equal((100f, 1), (health.Current, changed));
        }

        [Fact]
        public void NearestPassesOverFullSnubbedAndOtherVillageMenAndTheCrowdTakesTheFull()
        {
            PlayerLoop.DestroyAll();
            var foes = new Faction();
            Combatant full = Man(foes, 1f);
            Combatant snubbed = Man(foes, 2f);
            Combatant looter = Man(foes, 3f);
            Combatant free = Man(foes, 8f);
            full.Slots.TryTake();
            looter.Village = true;

            float everyone = float.PositiveInfinity;
            // The full man, the snubbed one and the village's own are passed over.
            Assert.Same(free, foes.Nearest(Vector3.zero, everyone, true, true, snubbed, false));
            Assert.Same(snubbed, foes.Nearest(Vector3.zero, everyone, true, true, null, false));
            // A bounded reach meets the village man; a village man meets only him.
            Assert.Same(looter, foes.Nearest(Vector3.zero, 5f, true, false, snubbed, false));
            // With the last argument true the village man is taken, though the snubbed man at 2 is
            // nearer.
            Assert.Same(looter, foes.Nearest(Vector3.zero, 50f, true, false, null, true));
            Assert.Same(full, foes.Nearest(Vector3.zero, 5f, false, false, null, false));
            Assert.Null(foes.Nearest(Vector3.zero, 0.5f, false, false, null, false));
            // The crowd query takes the full man at 1, so filled places do not keep a man out of
            // it.
            Assert.Same(full, foes.NearestCrowd(Vector3.zero, everyone, false));

            full.Health.TakeDamage(1000f);
            foes.Remove(snubbed);
            Assert.False(snubbed.IsAlive);
            // The crowd then passes over the dead man, the removed one and the village man at 3
            // for the free man at 8.
            Assert.Same(free, foes.NearestCrowd(Vector3.zero, everyone, false));
        }

        [Fact]
        public void CountsAndNearestPositionsLeaveOutTheDeadTheGoneAndTheOneExcepted()
        {
            PlayerLoop.DestroyAll();
            var side = new Faction();
            Combatant player = Man(side, 0f, 0f, 3);
            Man(side, 4f);
            Man(side, 0f, 2f);
            Man(side, 9f).Health.TakeDamage(1000f);
            Combatant gone = Man(side, 1f);
            side.Remove(gone);
            side.Remove(gone);
            Man(side, 20f);

            // Within 10: the men at 4 and at (0,0,2); the player is excepted, the dead and the
            // removed are left out, and the man at 20 is too far.
            Assert.Equal(2, side.CountWithin(Vector3.zero, 10f, player));
            Assert.Equal(3, side.CountWithin(Vector3.zero, 10f));

            var spots = new Vector3[2];
            // From (5,0,0) the others lie about 1, 5.4 and 15 away; the two slots are filled
            // nearest first and the filled count is returned.
            Assert.Equal(2, side.NearestPositions(new Vector3(5f, 0f, 0f), 30f, spots, player.Transform));
            Assert.Equal(new[] { new Vector3(4f, 0f, 0f), new Vector3(0f, 0f, 2f) }, spots);

            // From 13 the man at 20 is 7 away, nearer than the one at 4.
            Assert.True(side.NearestLiving(new Vector3(13f, 0f, 0f), 30f, out Vector3 at));
            Assert.Equal(new Vector3(20f, 0f, 0f), at);
            Assert.False(side.NearestLiving(new Vector3(100f, 0f, 0f), 30f, out _));
        }

        [Fact]
        public void ARankedManBacksTheNearestComradeWhoIsPairedAndUnbacked()
        {
            PlayerLoop.DestroyAll();
            var own = new Faction();
            var foes = new Faction();
            Man(foes, 0f, 5f);
            Combatant fighter = Man(own, 0f, 4f);
            Combatant idle = Man(own, 0f, 1f);
            Combatant self = Man(own, 0f, 0f);
            foreach (Combatant man in new[] { fighter, idle, self })
            {
                // The Targeting made here is the one later reached through man.Targeting.
                new Targeting(man).Reset(foes);
                man.Targeting.JoinRanks(own);
            }

            Assert.Null(own.NearestToBack(Vector3.zero, 10f, self));
            fighter.Targeting.Tick(fighter.Transform.position, 0f);
            Assert.True(fighter.Targeting.Paired);
            Assert.Same(fighter, own.NearestToBack(Vector3.zero, 10f, self));

            // With nobody free within his reach, he backs the one who has a fight.
            self.Targeting.Tick(Vector3.zero, 0f, 10f);
            Assert.Same(fighter, self.Targeting.Backing);
            // Backed now by self, the fighter is no longer offered, and the idle man was never
            // paired.
            Assert.Null(own.NearestToBack(Vector3.zero, 10f, idle));
        }

        [Fact]
        public void ArmourTurnsShotsFromTheFrontArcOnlyAndFallsWithTheShield()
        {
            Vector3 front = Vector3.forward;
            Assert.Equal(0.5f, FrontalArmour.Factor(front, Vector3.back, 1.5f, 0f, 0.5f, 200f, 12f));
            // 95 degrees off his front is still within a 200 degree arc; from behind is not.
            Vector3 side = Quaternion.Euler(0f, 95f, 0f) * Vector3.back;
            Assert.Equal(0.5f, FrontalArmour.Factor(front, side, 1.5f, 0f, 0.5f, 200f, 12f));
            Assert.Equal(1f, FrontalArmour.Factor(front, Vector3.forward, 1.5f, 0f, 0.5f, 200f, 12f));
            // From below his feet, climbing steeper than the under angle: up under the mail.
            Vector3 up = new Vector3(0f, 0.5f, -1f).normalized;
            // The shot climbs about 27 degrees, 0.5 up per 1 across; only the third argument
            // differs between these two asserts.
            Assert.Equal(1f, FrontalArmour.Factor(front, up, -3f, 0f, 0.5f, 200f, 12f));
            Assert.Equal(0.5f, FrontalArmour.Factor(front, up, 1f, 0f, 0.5f, 200f, 12f));

            // Of these four cases only the last falls, with the first true, the second nonzero and
            // the third zero.
            Assert.True(FrontalArmour.Stands(false, 50f, 0f));
            Assert.True(FrontalArmour.Stands(true, 50f, 10f));
            Assert.True(FrontalArmour.Stands(true, 0f, 0f));
            Assert.False(FrontalArmour.Stands(true, 50f, 0f));
        }

        [Fact]
        public void ALobFlownByBallisticsComesDownOnItsAim()
        {
            Vector3 from = new Vector3(1f, 2f, 3f), aim = new Vector3(12f, -1f, 20f);
            // Thirty steps of 0.05 s fly 1.5 s, the time passed as the third argument.
            Vector3 velocity = Lob.Velocity(from, aim, 1.5f, 9.81f);
            Vector3 at = from;
            for (int i = 0; i < 30; i++) at = Ballistics.Step(at, ref velocity, 9.81f, 0.05f);
            Assert.True((at - aim).magnitude < 1e-3f);
        }

        [Fact]
        public void AShotThrowsTheDeadAlongItHardestCloseToTheGun()
        {
            var gun = ScriptableObject.CreateInstance<WeaponData>();
            gun.knockKillNear = 8f;
            gun.knockKillFar = 2f;
            gun.knockFarDistance = 20f;
            gun.knockLift = 3f;
            Vector3 shot = new Vector3(0f, -0.2f, 1f);

            Assert.Equal(new Vector3(0f, 3f, 8f), ShotKnockback.Velocity(gun, shot, Vector3.left, 0f));
            // At 10, half the far distance of 20, the strength runs halfway from 8 to 2: 8 + (2 -
            // 8) * 0.5 = 5; at 50 it holds at 2.
            Assert.Equal(new Vector3(0f, 3f, 5f), ShotKnockback.Velocity(gun, shot, Vector3.left, 10f));
            Assert.Equal(new Vector3(0f, 3f, 2f), ShotKnockback.Velocity(gun, shot, Vector3.left, 50f));
            // Straight down, he goes the fallback way.
            Assert.Equal(new Vector3(-2f, 3f, 0f), ShotKnockback.Velocity(gun, Vector3.down, Vector3.left, 50f));
        }
    }
}
