/*
 * Runs one short fight with the plugin loaded. It attaches the plugin to a kept GameObject and
 * spawns four copies of the body prefab: one on the Player team, and three on the Monster team at
 * distances 9, about 5.4 and 14. It then selects the plugin's primary by skill name. For each of
 * three presses, it runs frames until the Weapon machine is back in Idle, sampling trails and the
 * right-arm pose along the way. Finally it prints the last blast, each body's last hit, the
 * sounds, the ground crack and those samples.
 */
using System;
using System.Linq;
using AcridSlam;
using EntityStates;
using EntityStates.Croco;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace AcridSlam.Example
{
    // Plays the host: loads the plugin the way BepInEx does, spawns Acrid with Crushing Slam chosen
    // and presses primary three times, printing what each press did.
    public static class Program
    {
        public static void Main()
        {
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            // AddComponent wakes the active manager at once, so the plugin's Awake has already run
            // before the prefab is loaded below.
            manager.AddComponent<AcridSlamPlugin>();

            var prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Croco/CrocoBody.prefab").WaitForCompletion();
            var acrid = CharacterMaster.Spawn(prefab, Vector3.zero, TeamIndex.Player);
            var primary = acrid.GetComponent<SkillLocator>().primary;
            // This needs a family variant with this skill name. The prefab's family lists only
            // CrocoSlash, so one must have been added before now. The call also resets the step to
            // 0.
            primary.SetVariant("AcridSlamPrimary");
            var enemy = CharacterMaster.Spawn(prefab, new Vector3(0f, 0f, 9f), TeamIndex.Monster);
            var boss = CharacterMaster.Spawn(prefab, new Vector3(2f, 0f, 5f), TeamIndex.Monster);
            boss.isBoss = true;
            var far = CharacterMaster.Spawn(prefab, new Vector3(0f, 0f, 14f), TeamIndex.Monster);

            var weapon = EntityStateMachine.FindByCustomName(acrid.gameObject, "Weapon");
            var model = acrid.GetComponent<ModelLocator>().modelTransform;
            int trails = 0;
            string hold = null, impact = null;
            for (int press = 1; press <= 3; press++)
            {
                primary.ExecuteIfReady();
                // The press only queues the state, and the machine switches to it on the next
                // frame, so one frame runs before the state is read.
                Engine.RunFrame();
                var slash = weapon.state as Slash;
                Console.WriteLine("Press " + press + ": " + weapon.state.GetType().Name + (slash != null ? " step " + slash.step : ""));
                // Stops at Idle or after 10 seconds of frames; the result is not checked.
                Engine.RunUntil(() =>
                {
                    trails = Math.Max(trails, Object.FindObjectsOfType<TrailRenderer>().Length);
                    var pose = model.GetComponent<AcridSlamPose>();
                    if (pose && pose.active && pose.weight >= 1f)
                    {
                        var upper = pose.FindChild("upper_arm.r");
                        var arm = (pose.FindChild("lower_arm.r").position - upper.position).normalized.ToString();
                        // Each sample keeps its first value: hold at slam progress 0, impact once
                        // progress reaches 1, and both only while the pose is fully weighted.
                        if (pose.slamT <= 0f) hold = hold ?? arm;
                        else if (pose.slamT >= 1f) impact = impact ?? arm;
                    }
                    return weapon.state is Idle;
                });
            }

            var blast = BlastAttack.lastFired;
            Console.WriteLine("Blast at " + blast.position + ", radius " + blast.radius + ", " + blast.damageType.damageType);
            foreach (var body in new[] { acrid, enemy, boss, far })
            {
                var hit = body.GetComponent<HealthComponent>().lastDamage;
                Console.WriteLine(body.name + " on " + body.teamComponent.teamIndex + (body.isBoss ? " (boss)" : "") + ": " +
                                  (hit == null ? "not hit" : "took " + hit.damage.ToString("F1") + ", velocity " + body.GetComponent<CharacterMotor>().velocity));
            }
            Console.WriteLine("Sound " + string.Join(", ", Util.soundsPlayed) + ", bank " + string.Join(", ", AkSoundEngine.banksLoaded));
            var crack = Object.FindObjectsOfType<GameObject>().First(g => g.name.StartsWith("AcridSlamGroundCrack"));
            Console.WriteLine("Ground crack " + crack.name + " at " + crack.transform.position);
            Console.WriteLine("Claw trails: " + trails + " created, " + Object.FindObjectsOfType<TrailRenderer>().Length + " left after the cast");
            Console.WriteLine("Right upper arm at the raised hold " + hold + ", at the impact " + impact);
        }
    }
}
