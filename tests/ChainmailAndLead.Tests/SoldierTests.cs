using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChainmailAndLead;
using ChainmailAndLead.Host;
using UnityEngine;
using Xunit;

namespace ChainmailAndLead.Tests
{
    // The soldiers, their sound and the world's dressing, played through the host's scenes.
    public class SoldierTests
    {
        static Game Fresh()
        {
            PlayerLoop.DestroyAll();
            var game = new Game(new StringWriter());
            game.Boot(Path.Combine(Path.GetTempPath(), "soldier-test-" + Guid.NewGuid().ToString("N") + ".json"));
            return game;
        }

        static T One<T>() where T : Component => PlayerLoop.All<T>().First();

        static List<Enemy> Standing() => PlayerLoop.All<Enemy>().Where(e => !e.Health.IsDead).ToList();

        static void Run(Game game, string command) => Assert.True(game.Run(command), command);

        // The feel lab with a row of five spearmen: they close on the player, spread round him,
        // only the player's three attack slots strike, and a shot that leaves one standing
        // staggers him.
        [Fact]
        public void VikingsCloseEncircleStrikeWithinSlotsAndStaggerWhenHit()
        {
            Game game = Fresh();
            game.Assets.Shieldman = game.Assets.Spearman;
            game.Assets.Spearman.attackDamage = 2f;
            game.Load(FeelLabScene.Name);
            Wiring.Set(One<FeelLab>(), "count", 5);
            game.Wait(9f);

            Vector3 player = One<PlayerController>().transform.position;
            List<Enemy> men = Standing();
            Assert.Equal(5, men.Count);
            Assert.All(men, m => Assert.True(Vector3.Distance(m.transform.position, player) < 8f));
            var bearings = men.Select(m => Mathf.Atan2(m.transform.position.x - player.x, m.transform.position.z - player.z) * Mathf.Rad2Deg).OrderBy(b => b).ToList();
            Assert.True(bearings.Last() - bearings.First() > 90f, "spread round him");
            int striking = men.Count(m => Wiring.Get<Targeting>(m, "targeting").HoldsSlot);
            Assert.Equal(3, striking);
            Assert.True(One<PlayerController>().GetComponent<Health>().Current < 100f);

            var staggered = new List<Enemy>();
            foreach (Enemy m in men) m.Staggered += () => staggered.Add(m);
            Run(game, "aim Viking Spearman");
            Run(game, "press Player/Attack");
            game.Wait(0.5f);
            Assert.Single(staggered);
            Assert.False(staggered[0].Health.IsDead);
        }

        // The feel lab keeps its row: a man killed is replaced, once his body has sunk away.
        [Fact]
        public void FeelLabBringsUpAReplacementAfterADeath()
        {
            Game game = Fresh();
            game.Load(FeelLabScene.Name);
            game.Wait(1f);
            List<Enemy> men = Standing();
            Assert.Equal(3, men.Count);
            Enemy dead = men[0];
            dead.Health.TakeDamage(10000f);
            game.Wait(2.5f);
            Assert.Equal(2, Standing().Count);
            Assert.True(dead.Sinking, "the body sinks to make room");
            game.Wait(3f);
            Assert.Equal(3, Standing().Count);
            Assert.Equal(3, PlayerLoop.All<Enemy>().Count());
        }

        // The point battle at the ford, with no leader ahead to block the way and the English
        // given out: they walk up to their places, pair with a Viking or back the man in front,
        // go to the brawl's spots, and break and fall back.
        [Fact]
        public void EnglishWalkUpPairOrBackGoToMeleeSpotsAndRout()
        {
            Game game = Fresh();
            game.Assets.Battle.points[0].companies[1].leaderAhead = 0f;
            game.Assets.Battle.meleeAfter = 4f;
            game.Assets.Spearman.attackDamage = game.Assets.Shieldman.attackDamage = 60f;
            game.Load(StageScene.Name);
            PointBattle battle = One<PointBattle>();
            game.Wait(1f);
            float startZ = battle.EnglishInScene.Average(a => a.transform.position.z);
            var log = new System.Text.StringBuilder();
            bool paired = false, backed = false, melee = false, routed = false, restless = false;
            for (int i = 0; i < 60 && !(paired && backed && melee && routed); i++)
            {
                game.Wait(1f);
                foreach (Ally a in battle.EnglishInScene)
                {
                    var t = Wiring.Get<Targeting>(a, "targeting");
                    paired |= t.Paired;
                    backed |= t.Backing != null;
                    melee |= a.InMelee;
                    routed |= a.Routing;
                }
                restless |= battle.InScene.Any(e => Wiring.Get<EnemyBrain>(e, "brain").Restless);
                log.AppendLine(Time.time + " " + paired + backed + melee + routed + restless + " z=" + battle.EnglishInScene.Average(a => a.transform.position.z) + " eng=" + battle.EnglishAlive);
                File.WriteAllText("/tmp/j16dbg.txt", log.ToString());
            }
            Assert.True(battle.EnglishInScene.Average(a => a.transform.position.z) > startZ + 20f, "walked up to their places");
            Assert.True(paired && backed, "paired with a foe and backed the front man");
            Assert.True(melee, "went to the brawl's spots");
            Assert.True(routed, "broke and fell back");
        }
    }
}
