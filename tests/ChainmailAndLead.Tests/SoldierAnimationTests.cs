using System;
using System.IO;
using ChainmailAndLead;
using ChainmailAndLead.Host;
using UnityEngine;
using Xunit;

namespace ChainmailAndLead.Tests
{
    // A Viking's body: the swing, the stagger and the death the killing shot picks play on his
    // animator (the lift through the host: SoldierTests).
    public class SoldierAnimationTests
    {
        /// <summary>
        /// Hashes of the trigger names the controller below declares.
        /// </summary>
        static readonly int Swing = Animator.StringToHash("Swing");
        static readonly int Stagger = Animator.StringToHash("Stagger");

        /// <summary>
        /// Layer 0's current state, by short name.
        /// </summary>
        static int State(Enemy man) => man.GetComponentInChildren<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash;

        // A Viking prefab as a scene holds one (the man, his model with its animator, handed to his
        // body by RandomAppearance), his data and the spawner whose pool he comes from and goes back to.
        static EnemySpawner Camp(out EnemyData data, out Avatar avatar)
        {
            var prefab = new GameObject("Viking");
            // Marked as an asset so it stands as a prefab rather than a man in play.
            PlayerLoop.MarkAsset(prefab);
            Enemy man = prefab.AddComponent<Enemy>();
            var model = new GameObject("Model");
            model.transform.SetParent(prefab.transform, false);
            var animator = model.AddComponent<Animator>();
            animator.avatar = avatar = new Avatar();
            // Locomotion and every death pose the killing shot can pick, with the random ones
            // added by Concat.
            var states = new[] { "Locomotion", DeathPoses.FrontState, DeathPoses.BackState, DeathPoses.LeftState,
                DeathPoses.RightState, DeathPoses.HeadFrontState, DeathPoses.HeadBackState, DeathPoses.RunningState };
            animator.runtimeAnimatorController = new RuntimeAnimatorController
            {
                states = Concat(states, DeathPoses.RandomStates),
                parameters = new[]
                {
                    Parameter("Speed", AnimatorControllerParameterType.Float),
                    Parameter("Guard", AnimatorControllerParameterType.Bool),
                    Parameter("Swing", AnimatorControllerParameterType.Trigger),
                    Parameter("Stagger", AnimatorControllerParameterType.Trigger),
                    Parameter("ShieldHit", AnimatorControllerParameterType.Trigger),
                    Parameter("DeathLift", AnimatorControllerParameterType.Float),
                },
            };
            // His one animator is the only model RandomAppearance can give him.
            Wiring.Set(prefab.AddComponent<RandomAppearance>(), "models", new[] { animator });
            data = ScriptableObject.CreateInstance<EnemyData>();
            data.prefab = man;
            data.deathLifts = ScriptableObject.CreateInstance<DeathLiftData>();
            var player = new GameObject("Player").AddComponent<Health>();
            // The player holds a single attack slot.
            return new EnemySpawner(new GameObject("Enemies").transform, new Faction(), new Faction(),
                new Combatant(player.transform, player, new AttackSlots(1)));
        }

        static AnimatorControllerParameter Parameter(string name, AnimatorControllerParameterType type) =>
            new AnimatorControllerParameter { name = name, type = type };

        static string[] Concat(string[] a, string[] b)
        {
            var all = new string[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }

        static void Frames(int count)
        {
            // Each frame is 0.1 s.
            for (int i = 0; i < count; i++) PlayerLoop.Step(0.1f);
        }

        // He faces +z: a shot travelling -z meets him from the front.
        static void ShootDead(Enemy man, Vector3 along)
        {
            // The direction goes in before the damage so the killing blow carries its way.
            man.ShotAlong(along, false);
            man.Health.TakeDamage(1000f);
        }

        [Fact]
        public void SwingStaggerAndDeathsFromFrontAndBehindPlayTheirStates()
        {
            PlayerLoop.DestroyAll();
            EnemySpawner spawner = Camp(out EnemyData data, out _);
            // He wakes with the body RandomAppearance hands him, before his own OnEnable wants it.
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            Enemy man = spawner.Spawn(data, Vector3.zero, Quaternion.identity, _ => { });
            Console.SetOut(console);
            Assert.Equal("", log.ToString());
            Animator body = man.GetComponentInChildren<Animator>();
            // A frame to settle before the swing.
            Frames(1);

            man.Swing();
            man.Health.TakeDamage(10f);
            // A swing and a hit that leaves him standing set both triggers.
            Assert.True(body.GetBool(Swing) && body.GetBool(Stagger));

            ShootDead(man, Vector3.back);
            Frames(3);
            Assert.Equal(Animator.StringToHash(DeathPoses.FrontState), State(man));
            // Dying clears the pending swing.
            Assert.False(body.GetBool(Swing));

            // The only man of his kind: the next one called up is he, taken back off the yard.
            Assert.Same(man, spawner.Spawn(data, Vector3.zero, Quaternion.identity, _ => { }));
            Frames(1);
            Assert.Equal(Animator.StringToHash("Locomotion"), State(man));
            // A shot travelling +z takes him from behind.
            ShootDead(man, Vector3.forward);
            Frames(3);
            Assert.Equal(Animator.StringToHash(DeathPoses.BackState), State(man));
        }

        [Fact]
        public void ADeathWithNoWayOfTheBlowPlaysOneLeftToChance()
        {
            PlayerLoop.DestroyAll();
            EnemySpawner spawner = Camp(out EnemyData data, out _);
            Enemy man = spawner.Spawn(data, Vector3.zero, Quaternion.identity, _ => { });
            Frames(1);

            // No ShotAlong first, so the fall has no way and draws from the random states.
            man.Health.TakeDamage(1000f);
            Frames(3);
            Assert.Contains(State(man), Array.ConvertAll(DeathPoses.RandomStates, Animator.StringToHash));
        }
    }
}
