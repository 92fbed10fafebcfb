using System;
using System.IO;
using ChainmailAndLead;
using ChainmailAndLead.Host;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace ChainmailAndLead.Tests
{
    public class BattleTests
    {
        readonly ITestOutputHelper log;
        public BattleTests(ITestOutputHelper log) { this.log = log; }

        static Game Stage(Action<Library> setup = null)
        {
            PlayerLoop.DestroyAll();
            var game = new Game(new StringWriter());
            game.Boot(Path.Combine(Path.GetTempPath(), "battle-test-" + Guid.NewGuid().ToString("N") + ".json"));
            setup?.Invoke(game.Assets);
            game.Load(StageScene.Name);
            return game;
        }

        static PointBattle Battle() => One<PointBattle>();

        static void Kill(Enemy man) => man.Health.TakeDamage(1e6f);

        // Kills the men in the field (the player's blows) until only this many are left.
        static void KillDownTo(Game game, PointBattle battle, int left)
        {
            int point = battle.CurrentPoint;
            for (int frames = 0; battle.Left > left && battle.CurrentPoint == point && frames < 600; frames++)
            {
                var men = new System.Collections.Generic.List<Enemy>(battle.InScene);
                foreach (Enemy man in men)
                    if (battle.Left > left && !man.Health.IsDead) Kill(man);
                game.Step();
            }
        }

        static bool StepUntil(Game game, Func<bool> done, float seconds)
        {
            for (int i = 0; i < seconds * 60f; i++)
            {
                if (done()) return true;
                game.Step();
            }
            return done();
        }

        static T One<T>() where T : Component { foreach (T c in PlayerLoop.All<T>()) return c; return null; }

        // A spot this far ahead of a point's wall, towards the English (the points face south).
        static Vector3 Ahead(PointBattle battle, int point, float metres) => battle.PointAt(point) + Vector3.back * metres;

        static void Teleport(Vector3 at)
        {
            at.y = StageScene.HeightAt(at.x, at.z, true);
            One<PlayerController>().transform.position = at;
        }

        [Fact]
        public void MoraleAndOrders()
        {
            Game game = Stage(a =>
            {
                a.Battle.raidSize = 0;
                a.Battle.englishCount = 15;
                a.Morale.vikingsStand = false;
                a.Morale.rallyAfter = 1f;
                a.VikingGeneral.thinkMin = a.VikingGeneral.thinkMax = 1f;
                a.EnglishGeneral.thinkMin = a.EnglishGeneral.thinkMax = 1f;
            });
            PointBattle battle = Battle();
            Teleport(Ahead(battle, 0, 45f));
            // The player near the wall: the clash starts as soon as the English are formed.
            Assert.True(StepUntil(game, () => battle.Clashing, 3f));
            BattleUnit left = battle.VikingUnit(0), right = battle.VikingUnit(1);
            BattleUnit english = battle.EnglishUnitsOf[0], beside = battle.EnglishUnitsOf[1];

            // A unit low in heart, with its leader: the Viking general bids it rally.
            left.Morale = 0.52f;
            Assert.True(StepUntil(game, () => battle.VikingGeneral.Rallies > 0, 2f));
            Assert.Equal(UnitOrder.Rally, left.Order);

            // Shocked into a rout: the men run back, the banner falls back behind them, the
            // neighbours are shaken, the other side's general pushes.
            Transform banner = BannerOf("Ford Right Banner");
            float bannerZ = banner.position.z;
            right.Morale = 0.1f;
            english.Morale = 0.1f;
            Assert.True(StepUntil(game, () => right.Routed && english.Routed, 1.5f));
            Assert.Equal(2, battle.RoutsTotal);
            Assert.True(beside.Morale < 1f);
            Assert.True(battle.CountRouting() > 0);
            Assert.True(banner.position.z > bannerZ + 10f);
            Assert.True(StepUntil(game, () => battle.EnglishGeneral.Pushes > 0, 2f));

            // The English unit rallies after a while; its banner follows its leader.
            Assert.True(StepUntil(game, () => battle.RalliesTotal > 0 && !english.Routed, 3f));
            Ally leader = battle.EnglishUnitsOf.Leader(1);
            GameObject flag = battle.EnglishBanner(1);
            Assert.True(flag.activeSelf);
            Assert.True(Vector3.Distance(flag.transform.position, leader.transform.position) < 2f);
        }

        static Transform BannerOf(string name)
        {
            foreach (Flag flag in PlayerLoop.All<Flag>())
                if (flag.transform.parent.name == name) return flag.transform.parent;
            return null;
        }

        [Fact]
        public void TheVikingFlank()
        {
            Game game = Stage(a =>
            {
                a.Battle.raidSize = 0;
                a.Battle.englishCount = 15;
                a.Battle.autoClashAfter = 0.5f;
                a.VikingGeneral.thinkMin = a.VikingGeneral.thinkMax = 1f;
                a.VikingGeneral.flankEarliest = a.VikingGeneral.flankAfter = 0f;
                a.VikingGeneral.warnSeconds = 3f;
                a.VikingGeneral.sideMargin = 5f;
            });
            PointBattle battle = Battle();
            Assert.True(StepUntil(game, () => battle.Clashing, 3f));
            int last = battle.EnglishUnitsOf.Count - 1;
            battle.EnglishUnitsOf[last].Morale = 0.3f;
            for (int s = 0; s < 30; s++)
            {
                game.Wait(0.5f);
                log.WriteLine(string.Format("t={0:0.0} ph={1} unit={2} wp={3} onP={4} horn={5} left={6} struck={7}", Time.time, battle.FlankPhase, battle.FlankUnit, battle.FlankWaypoint, battle.FlankOnPlayer, battle.FlankHornAt, battle.FlankLeftAt, battle.FlankStruckAt));
                if (battle.FlankStruckAt > 0) break;
            }
        }

        [Fact]
        public void APointIsTakenAndTheNextOpens()
        {
            Game game = Stage(a => { a.Battle.raidSize = 0; a.Battle.englishCount = 15; a.Battle.autoClashAfter = 2f; });
            PointBattle battle = Battle();
            game.Step();
            Assert.Equal(battle.Total, battle.InScene.Count);
            Assert.True(battle.Holding);
            Assert.True(StepUntil(game, () => battle.EnglishInScene.Count > 0, 2f));

            // The timer: the clash starts a while after the English are formed.
            Assert.True(StepUntil(game, () => battle.Clashing, 6f));
            KillDownTo(game, battle, battle.Data.lastStand);
            Assert.True(battle.LastStand);
            KillDownTo(game, battle, 0);
            Assert.Equal(1, battle.CurrentPoint);
            log.WriteLine(game.Screen());
            Assert.Contains("HUD/noticeLabel: The Ford CAPTURED", game.Screen());
            Assert.True(battle.Holding);

            // The men of the next point, in the player's sight, wait; they come up when he looks away.
            game.Wait(1f);
            Assert.Empty(battle.InScene);
            for (int i = 0; i < 20 && Camera.main.transform.forward.z > -0.5f; i++) game.Run("look 200 0");
            log.WriteLine("fwd " + Camera.main.transform.forward);
            Assert.True(StepUntil(game, () => battle.InScene.Count == battle.Total, 2f));

            // A Viking hurt: the clash starts at once.
            battle.InScene[0].Health.TakeDamage(1f);
            game.Step();
            Assert.True(battle.Clashing);
            KillDownTo(game, battle, 0);
            game.Step();
            Assert.Equal(2, battle.CurrentPoint);

            // The last point cleared: the stage is won.
            Assert.True(StepUntil(game, () => battle.InScene.Count == battle.Total, 3f));
            battle.InScene[0].Health.TakeDamage(1f);
            KillDownTo(game, battle, 0);
            game.Step();
            GameManager manager = null;
            foreach (GameManager m in PlayerLoop.All<GameManager>()) manager = m;
            Assert.True(manager.IsOver && manager.Won);
            log.WriteLine("t " + Time.time);
        }
    }
}
