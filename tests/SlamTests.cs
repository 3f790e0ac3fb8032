/*
 * Tests for the three-press combo, the slam's timing, its interrupt windows, cancelling, and what
 * the blast hits. Each test spawns an Acrid, and some also spawn targets. It then drives the cast
 * through the Host helpers. Results are read back from BlastAttack.lastFired, each
 * HealthComponent's lastDamage, Util.soundsPlayed and AkSoundEngine.banksLoaded.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.Croco;
using RoR2;
using UnityEngine;
using Xunit;

namespace AcridSlam.Tests
{
    public class SlamTests : Host
    {
        private static GameObject[] Cracks()
        {
            // Ground cracks are found by the name Unity gives an instantiated copy of the crack
            // prefab.
            return Object.FindObjectsOfType<GameObject>().Where(g => g.name == "AcridSlamGroundCrack(Clone)").ToArray();
        }

        [Fact]
        public void ThreePressesSwipeSwipeSlamThenStartOver()
        {
            var acrid = SpawnAcrid();
            var weapon = Weapon(acrid);
            var started = new List<string>();
            // Each press records the state it started, then waits for Idle so the next press
            // begins from rest. The third press should give the slam, and the fourth should wrap
            // back to the first swipe.
            for (int press = 0; press < 4; press++)
            {
                Press(acrid);
                started.Add(weapon.state is Slash slash ? "Slash " + slash.step : weapon.state.GetType().Name);
                Engine.RunUntil(() => weapon.state is Idle);
            }
            Assert.Equal(new[] { "Slash 0", "Slash 1", "AcridSlamState", "Slash 0" }, started);
        }

        [Fact]
        public void TheCastTurnsImpactsAndEndsWithAttackSpeed()
        {
            var acrid = SpawnAcrid();
            acrid.attackSpeed = 1.5f;
            // The aim points partly downward, so the body must turn toward its flattened
            // horizontal part, (1, 0, 1) normalised, as checked below.
            acrid.GetComponent<InputBankTest>().aimDirection = new Vector3(1f, -0.5f, 1f);
            var weapon = Weapon(acrid);
            var animator = acrid.GetComponent<ModelLocator>().modelTransform.GetComponent<Animator>();
            int impact = animator.GetLayerIndex("Impact");
            // With an attack speed of 1.5, the 0.9 s base cast lasts 0.6 s.
            float duration = 0.9f / 1.5f;
            StartSlam(acrid);
            float start = Time.time;
            Assert.IsType<AcridSlamState>(weapon.state);
            // Entering the slam must reset each of these gesture layers to BufferEmpty.
            foreach (var layer in new[] { "Gesture, Override", "Gesture, AdditiveHigh", "Gesture, Additive" })
                Assert.Equal("BufferEmpty", animator.layers[animator.GetLayerIndex(layer)].state);
            Near(new Vector3(1f, 0f, 1f).normalized, acrid.GetComponent<CharacterDirection>().moveVector);

            // At 50%, 0.3 s, the impact has not happened, so the impact layer is still at weight
            // 0.
            Engine.RunUntil(() => Time.time - start >= 0.5f * duration);
            Assert.Equal(0f, animator.layers[impact].weight);
            Assert.False(weapon.CanInterruptState(InterruptPriority.Skill));
            // Just past the impact at 56%, still inside the first 60%.
            Engine.RunUntil(() => Time.time - start >= 0.58f * duration);
            // At 58%, 0.348 s, the LightImpact layer is fully on, and only a PrioritySkill can
            // interrupt.
            Assert.Equal(1f, animator.layers[impact].weight);
            Assert.Equal("LightImpact", animator.layers[impact].state);
            Assert.False(weapon.CanInterruptState(InterruptPriority.Skill));
            Assert.True(weapon.CanInterruptState(InterruptPriority.PrioritySkill));
            // At 62%, 0.372 s, the cast is still running but is past the 60% window, so ordinary
            // skills may now interrupt it.
            Engine.RunUntil(() => Time.time - start >= 0.62f * duration);
            Assert.IsType<AcridSlamState>(weapon.state);
            Assert.True(weapon.CanInterruptState(InterruptPriority.Skill));

            Engine.RunUntil(() => weapon.state is Idle);
            // The cast must end no earlier than 0.599 s and within two fixed steps after 0.6 s.
            Assert.InRange(Time.time - start, duration - 1e-3f, duration + 2f * Time.fixedDeltaTime);
        }

        [Fact]
        public void ALeapCancelsTheSlamWithoutFiring()
        {
            var acrid = SpawnAcrid();
            // The enemy stands where a blast would reach it, so an untouched enemy proves nothing
            // fired.
            var enemy = Spawn(new Vector3(0f, 0f, 6f));
            var weapon = Weapon(acrid);
            StartSlam(acrid);
            Engine.RunFor(0.2f);
            var pose = acrid.GetComponent<ModelLocator>().modelTransform.GetComponent<AcridSlamPose>();
            Assert.True(pose.active);

            // Forcing the Body machine into a leap must return the weapon to Idle within 0.05 s
            // and drop the pose.
            EntityStateMachine.FindByCustomName(acrid.gameObject, "Body").SetNextState(new BaseLeap());
            Assert.True(Engine.RunUntil(() => weapon.state is Idle, 0.05f));
            Assert.False(pose.active);
            // Another second gives any late blast time to fire before lastDamage is checked.
            Engine.RunFor(1f);
            Assert.Null(enemy.GetComponent<HealthComponent>().lastDamage);
        }

        [Fact]
        public void TheSlamBlastsLaunchesSoundsAndCracksTheGround()
        {
            var acrid = SpawnAcrid();
            acrid.damage = 10f;
            // A crit chance of 0 keeps the damage fixed at 3.6 times the base 10, which is 36.
            acrid.crit = 0f;
            // The blast is centred 4 units ahead with radius 8. The target ahead is 6 away and the
            // one behind is 7 away, so both are hit. The one at 13 is 9 away, so it is missed.
            var ahead = Spawn(new Vector3(0f, 0f, 10f));
            var behind = Spawn(new Vector3(0f, 0f, -3f));
            var outOfRange = Spawn(new Vector3(0f, 0f, 13f));
            // A teammate inside the radius, and Acrid itself, must take no damage.
            var mate = Spawn(new Vector3(0f, 0f, 2f), TeamIndex.Player);
            int sounds = Util.soundsPlayed.Count;

            Slam(acrid);

            Near(new Vector3(0f, 0f, 4f), BlastAttack.lastFired.position);
            Assert.Equal(8f, BlastAttack.lastFired.radius);
            foreach (var enemy in new[] { ahead, behind })
            {
                var hit = enemy.GetComponent<HealthComponent>().lastDamage;
                Assert.Equal(36f, hit.damage, 3);
                Assert.Equal(64f, enemy.GetComponent<HealthComponent>().health, 3);
                Assert.Equal(DamageSource.Primary, hit.damageType.damageSource);
                Assert.Equal(PhysForceFlags.ignoreGroundStick | PhysForceFlags.massIsOne, hit.physForceFlags);
                // Non-boss targets are launched straight up at 14 units per second.
                Near(new Vector3(0f, 14f, 0f), enemy.GetComponent<CharacterMotor>().velocity);
            }
            foreach (var spared in new[] { outOfRange, mate, acrid })
                Assert.Null(spared.GetComponent<HealthComponent>().lastDamage);
            // Exactly one crack must be placed at Acrid's feet.
            Assert.Equal(acrid.footPosition, Assert.Single(Cracks()).transform.position);
            Assert.Equal("Play_loader_R_variant_slam", Util.soundsPlayed.Last());

            // Every grounded slam plays the sound; the bank is loaded once per process.
            Slam(acrid);
            Assert.Equal(sounds + 2, Util.soundsPlayed.Count);
            // After two slams, the sound bank must appear in the loaded list exactly once.
            Assert.Single(AkSoundEngine.banksLoaded, "char_loader");
        }

        [Fact]
        public void InTheAirTheSlamHitsWithoutSoundOrCrack()
        {
            var acrid = SpawnAcrid();
            // Airborne, the slam still deals damage but plays no sound, loads no bank and leaves
            // no crack.
            acrid.GetComponent<CharacterMotor>().isGrounded = false;
            var enemy = Spawn(new Vector3(0f, 0f, 6f));
            int sounds = Util.soundsPlayed.Count, banks = AkSoundEngine.banksLoaded.Count;

            Slam(acrid);

            Assert.NotNull(enemy.GetComponent<HealthComponent>().lastDamage);
            Assert.Equal(sounds, Util.soundsPlayed.Count);
            Assert.Equal(banks, AkSoundEngine.banksLoaded.Count);
            Assert.Empty(Cracks());
        }

        /// <summary>
        /// The slam applies poison or blight, whichever the passive lacks; a Generic passive gets
        /// poison.
        /// </summary>
        [Theory]
        [InlineData(DamageType.PoisonOnHit, DamageType.BlightOnHit)]
        [InlineData(DamageType.BlightOnHit, DamageType.PoisonOnHit)]
        [InlineData(DamageType.Generic, DamageType.PoisonOnHit)]
        public void TheSlamAppliesTheDebuffThePassiveDoesNot(DamageType passive, DamageType applied)
        {
            var acrid = SpawnAcrid();
            acrid.GetComponent<CrocoDamageTypeController>().passive = passive;
            var enemy = Spawn(new Vector3(0f, 0f, 6f));

            Slam(acrid);

            Assert.Equal(applied, enemy.GetComponent<HealthComponent>().lastDamage.damageType.damageType);
        }

        [Fact]
        public void BossesAndChampionsTakeTheHitInPlace()
        {
            var acrid = SpawnAcrid();
            acrid.damage = 10f;
            var boss = Spawn(new Vector3(0f, 0f, 6f));
            boss.isBoss = true;
            var champion = Spawn(new Vector3(2f, 0f, 4f));
            champion.isChampion = true;

            Slam(acrid);

            foreach (var big in new[] { boss, champion })
            {
                var hit = big.GetComponent<HealthComponent>().lastDamage;
                Assert.Equal(36f, hit.damage, 3);
                // Bosses and champions take full damage but get no force flags and stay at zero
                // velocity.
                Assert.Equal(PhysForceFlags.none, hit.physForceFlags);
                Assert.Equal(Vector3.zero, big.GetComponent<CharacterMotor>().velocity);
            }
        }

        [Fact]
        public void AimingStraightDownCentresTheBlastAlongTheBodysForward()
        {
            var acrid = SpawnAcrid();
            // A 90° turn about up points the body's forward along +x. A straight-down aim has no
            // horizontal part, so the blast centre falls back to that forward, giving (4, 0, 0).
            acrid.transform.rotation = Quaternion.AngleAxis(90f, Vector3.up);
            acrid.GetComponent<InputBankTest>().aimDirection = new Vector3(0f, -1f, 0f);

            Slam(acrid);

            Near(new Vector3(4f, 0f, 0f), BlastAttack.lastFired.position);
        }
    }
}
