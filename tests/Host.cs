using System;
using System.IO;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

// The stand-ins keep one engine and one game per process, as the host has.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AcridSlam.Tests
{
    // Each test starts on an empty scene with the plugin loaded, as the host leaves it.
    public abstract class Host
    {
        protected const string BodyKey = "RoR2/Base/Croco/CrocoBody.prefab";

        protected Host()
        {
            Engine.UnloadScene();
            if (!AcridSlamPlugin.CrackEffect) LoadPlugin();
        }

        protected static GameObject BodyPrefab { get { return Addressables.LoadAssetAsync<GameObject>(BodyKey).WaitForCompletion(); } }

        // Loads the plugin the way BepInEx does and returns what it logged.
        protected static string LoadPlugin()
        {
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try { new GameObject("BepInEx_Manager").AddComponent<AcridSlamPlugin>(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        protected static CharacterBody SpawnAcrid()
        {
            var acrid = CharacterMaster.Spawn(BodyPrefab, Vector3.zero, TeamIndex.Player);
            acrid.GetComponent<SkillLocator>().primary.SetVariant("AcridSlamPrimary");
            return acrid;
        }

        protected static CharacterBody Spawn(Vector3 position, TeamIndex team = TeamIndex.Monster)
        {
            return CharacterMaster.Spawn(BodyPrefab, position, team);
        }

        protected static EntityStateMachine Weapon(CharacterBody body) { return EntityStateMachine.FindByCustomName(body.gameObject, "Weapon"); }

        // Presses primary and runs the frame in which its state starts.
        protected static void Press(CharacterBody body)
        {
            Assert.True(body.GetComponent<SkillLocator>().primary.ExecuteIfReady());
            Engine.RunFrame();
        }

        protected static void PressAndFinish(CharacterBody body, Action eachFrame = null)
        {
            Press(body);
            Assert.True(Engine.RunUntil(() => { eachFrame?.Invoke(); return Weapon(body).state is Idle; }));
        }

        // Two swipes run to their end, then the press that starts the slam.
        protected static void StartSlam(CharacterBody acrid)
        {
            PressAndFinish(acrid);
            PressAndFinish(acrid);
            Press(acrid);
        }

        // Two swipes, then the slam, each run to its end.
        protected static void Slam(CharacterBody acrid, Action eachFrame = null)
        {
            for (int press = 0; press < 3; press++) PressAndFinish(acrid, eachFrame);
        }

        protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
        {
            Assert.True((expected - actual).magnitude < tolerance, "expected " + expected + ", got " + actual);
        }
    }
}
