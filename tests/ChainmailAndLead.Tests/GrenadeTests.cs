using System.Reflection;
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
            Hands.Run(0.1f);
        }

        [Fact]
        public void AGrenadeThrownAmongVikingsBurstsAfterItsFuseAndKillsTheNearOnes()
        {
            var game = Hands.Stage(out Enemy viking);
            var grenades = Hands.Live<PlayerGrenades>();
            var data = (GrenadeData)typeof(PlayerGrenades).GetField("data", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(grenades);
            int held = grenades.Count;
            bool burst = false;
            var doomed = new System.Collections.Generic.List<Health>();
            grenades.Exploded += (centre, radius) =>
            {
                burst = true;
                foreach (var enemy in PlayerLoop.All<Enemy>())
                {
                    float blow = data.maxDamage * (1f - Vector3.Distance(enemy.transform.position, centre) / radius);
                    if (!enemy.Health.IsDead && enemy.Health.Current < blow * 0.9f) doomed.Add(enemy.Health);
                }
            };

            game.Run("aim " + Hands.Name(viking));
            game.Run("press Player/Throw");
            Assert.Equal(held - 1, grenades.Count);

            game.Wait(data.fuseTime - 0.2f);
            Assert.False(burst);
            game.Wait(0.4f);
            Assert.True(burst);
            Assert.NotEmpty(doomed);
            Assert.All(doomed, man => Assert.True(man.IsDead));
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
            Assert.Equal(50f, 1000f - half.Current, 1f);
            Assert.Equal(1000f, beyond.Current);
        }

        [Fact]
        public void KillsBuyGrenadesBackUpToTheCapAndOnesEarnedAtTheCapAreLost()
        {
            var data = Dropped();
            data.killsPerGrenade = 2;
            data.refundCap = 2;
            var grenades = Hands.Player(Hands.Gun(), data).GetComponent<PlayerGrenades>();
            var director = grenades.transform.parent.GetComponentInChildren<StageDirector>();
            int refunds = 0;
            grenades.Refunded += () => refunds++;

            director.NotifyKill();
            director.NotifyKill();
            Assert.Equal(2, grenades.Count);
            director.NotifyKill();
            director.NotifyKill();
            Assert.Equal(2, grenades.Count);

            Throw();
            Assert.Equal(1, grenades.Count);
            director.NotifyKill();
            Assert.Equal(1, grenades.Count);
            director.NotifyKill();
            Assert.Equal(2, grenades.Count);
            Assert.Equal(2, refunds);
        }
    }
}
