/*
 * Checks the pure rules directly, without a scene: run grades, comeback counting, rank caps and
 * placement, grenade refunds, the blast daze, crowd framing and the boss bar. Each fact feeds
 * fixed inputs and pins the result, covering edge values such as negatives, caps and thresholds.
 */
using ChainmailAndLead;
using UnityEngine;
using Xunit;

namespace ChainmailAndLead.Tests
{
    // The pure rules the end of a run, comebacks, refunds, the daze, framing and the boss bar stand on.
    public class RulesTests
    {
        [Fact]
        public void GradeRanksTheRunAndCapsItWhenTheEnglishAreLost()
        {
            // The same numbers with the last flag set drop S to B.
            Assert.Equal("S", GameManager.Grade(60f, 100f, 0.5f, 0f, 1f, false));
            Assert.Equal("B", GameManager.Grade(60f, 100f, 0.5f, 0f, 1f, true));
            Assert.Equal("C", GameManager.Grade(200f, 100f, 0f, 400f, 0f, false));
            // Unknown English (negative share) leaves them out of the sum: 6 of 6 is still S.
            Assert.Equal("S", GameManager.Grade(60f, 100f, 0.5f, 0f, -1f, false));
            Assert.Equal("A", GameManager.Grade(90f, 100f, 0.2f, 0f, -1f, false));
        }

        [Fact]
        public void GradeFallCountsKillsAgainstParAndHeadshots()
        {
            // Kills at par with 0.4 headshots give S; half par gives B; a sixth of par with none
            // gives C.
            Assert.Equal("S", GameManager.GradeFall(30, 30, 0.4f));
            Assert.Equal("B", GameManager.GradeFall(15, 30, 0.2f));
            Assert.Equal("C", GameManager.GradeFall(5, 30, 0f));
        }

        [Fact]
        public void ComebacksRunOutAndDeathsCapTheRank()
        {
            var data = ScriptableObject.CreateInstance<ComebackData>();
            data.comebacks = 2;
            var rule = new ComebackRule(data);

            // With two comebacks, the first two deaths return true and the third false, leaving
            // none.
            Assert.True(rule.Died());
            Assert.True(rule.Died());
            Assert.False(rule.Died());
            Assert.Equal(0, rule.LeftToUse);

            // No deaths give no cap; 1, 3 and 7 deaths cap at A, B and C; Worse takes the lower
            // rank, and null leaves the other as it is.
            Assert.Null(rule.RankCap(0));
            Assert.Equal("A", rule.RankCap(1));
            Assert.Equal("B", rule.RankCap(3));
            Assert.Equal("C", rule.RankCap(7));
            Assert.Equal("B", ComebackRule.Worse("S", "B"));
            Assert.Equal("C", ComebackRule.Worse("C", "A"));
            Assert.Equal("A", ComebackRule.Worse("A", null));
        }

        [Fact]
        public void ComebackGoesToTheNearestUncontestedMan()
        {
            var rule = new ComebackRule(ScriptableObject.CreateInstance<ComebackData>());
            var men = new[] { new Vector3(1f, 0f, 0f), new Vector3(5f, 50f, 0f), new Vector3(9f, 0f, 0f) };

            // The nearest is contested; height does not count.
            Assert.Equal(1, rule.ChooseMan(Vector3.zero, men, new[] { 2, 0, 0 }, 3));
            // With counts 1, 1 and 1 no man is chosen, and -1 is returned.
            Assert.Equal(-1, rule.ChooseMan(Vector3.zero, men, new[] { 1, 1, 1 }, 3));

            // The spot lands at z −4, on the opposite side of the origin from the point at z 10.
            var spot = rule.SpotBehind(Vector3.zero, true, new Vector3(0f, 0f, 10f), Vector3.zero, 0);
            Assert.Equal(-4f, spot.z, 3);
        }

        [Fact]
        public void RefundsAreWholeGrenadesUpToTheCap()
        {
            // A negative count gives 0; 9 against 4 gives 2, whole grenades only; 9 against 0
            // gives 9.
            Assert.Equal(0, GrenadeRefund.Earned(-3, 4));
            Assert.Equal(2, GrenadeRefund.Earned(9, 4));
            Assert.Equal(9, GrenadeRefund.Earned(9, 0));

            // The total never passes the cap: 4 + 3 stops at 5.
            Assert.Equal(3, GrenadeRefund.After(3, 0, 5));
            Assert.Equal(5, GrenadeRefund.After(5, 2, 5));
            Assert.Equal(5, GrenadeRefund.After(4, 3, 5));
        }

        [Fact]
        public void DazeTakesOnlyAHarderShellAndFades()
        {
            var data = ScriptableObject.CreateInstance<BlastDazeData>();
            var daze = new BlastDaze(data);

            // Closeness is 0 at full reach; after the pulse attack, a weaker hit of 0.2 is refused
            // but 1 is taken, and past ringSeconds the daze ends.
            Assert.Equal(0f, BlastDaze.Closeness(data.reach, data.reach, data.closenessCurve));
            Assert.True(daze.Hit(0.8f));
            daze.Tick(data.pulseAttack);
            Assert.False(daze.Hit(0.2f));
            Assert.True(daze.Hit(1f));

            daze.Tick(data.ringSeconds + 0.01f);
            Assert.False(daze.Active);
            Assert.Equal(data.dullCutoff, BlastDaze.Cutoff(1f, data.openCutoff, data.dullCutoff), 1);
        }

        [Fact]
        public void CrowdFramingEntersAtOneCountAndLingersBelowTheOther()
        {
            // Enters at 4 and lingers below 2 for up to 1 s: 0.6 s at 1 stays on, 2 restarts the
            // linger, and 0.6 + 0.6 = 1.2 s ends it.
            var rule = new CrowdFramingRule(4, 2, 1f);

            Assert.False(rule.Update(3, 0.1f));
            Assert.True(rule.Update(4, 0.1f));
            Assert.True(rule.Update(1, 0.6f));
            Assert.True(rule.Update(2, 0.1f));   // back at the stay count: the linger starts over
            Assert.True(rule.Update(1, 0.6f));
            Assert.False(rule.Update(1, 0.6f));
        }

        [Fact]
        public void BossBarShowsOnAnyOfItsThreeReasons()
        {
            // Off only when all three fail; 401 to 400 or 10 to 3 alone turns it on.
            Assert.False(BossBarRule.Show(false, 401f, 10f, 20f, 3f));
            Assert.True(BossBarRule.Show(true, 401f, 10f, 20f, 3f));
            Assert.True(BossBarRule.Show(false, 400f, 10f, 20f, 3f));
            Assert.True(BossBarRule.Show(false, 401f, 3f, 20f, 3f));
        }
    }
}
