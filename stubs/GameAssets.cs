// Placeholders for the game's assets that the plugin loads by key, served by the Addressables
// stand-in: Acrid's body prefab with a bare skeleton, an impact effect with particle systems, and
// a trail material. They carry no art.
using System;
using EntityStates;
using EntityStates.Croco;
using RoR2.Skills;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.AddressableAssets.ResourceLocators;

namespace RoR2
{
    internal static class GameAssets
    {
        // Prefabs sit under an inactive holder, so they serve as assets and never run in the scene.
        private static readonly Lazy<GameObject> holder = new Lazy<GameObject>(() =>
        {
            var go = new GameObject("GameAssets");
            // Unity keeps Addressables assets outside any scene. Here they are ordinary objects,
            // hidden from FindObjectsOfType, Awake and the frame loop only because this holder
            // stays inactive.
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            return go;
        });

        internal static ResourceLocationMap Catalog()
        {
            var map = new ResourceLocationMap();
            map.Add("RoR2/Base/Croco/CrocoBody.prefab", CrocoBody);
            map.Add("RoR2/Base/Enforcer/enforcerLeapImpact.prefab", LeapImpact);
            map.Add("RoR2/Base/Common/VFX/matTracerBright.mat",
                    () => new Material(new Shader("Particles/Additive", true, "_TintColor")) { name = "matTracerBright" });
            return map;
        }

        private static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.Value.transform, false);
            return go;
        }

        private static Transform Child(string name, Transform parent, Vector3 position)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.position = position;
            return t;
        }

        private static GameObject LeapImpact()
        {
            var fx = Prefab("EnforcerLeapImpact");
            fx.transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);
            fx.AddComponent<ParticleSystem>();
            Child("Debris", fx.transform, Vector3.zero).gameObject.AddComponent<ParticleSystem>();
            return fx;
        }

        private static GameObject CrocoBody()
        {
            var body = Prefab("CrocoBody");
            body.AddComponent<TeamComponent>();
            body.AddComponent<CharacterBody>();
            body.AddComponent<HealthComponent>();
            body.AddComponent<CharacterMotor>();
            body.AddComponent<CharacterDirection>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<CrocoDamageTypeController>();
            foreach (var name in new[] { "Body", "Weapon" })
            {
                var machine = body.AddComponent<EntityStateMachine>();
                machine.customName = name;
                machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            }

            var slash = new SteppedSkillDef
            {
                name = "CrocoSlash",
                skillName = "CrocoSlash",
                skillNameToken = "CROCO_PRIMARY_NAME",
                skillDescriptionToken = "CROCO_PRIMARY_DESCRIPTION",
                keywordTokens = new[] { "KEYWORD_POISON" },
                activationState = new SerializableEntityStateType(typeof(Slash)),
                stepCount = 3
            };
            var primary = body.AddComponent<GenericSkill>();
            primary.skillFamily = new SkillFamily { name = "CrocoPrimaryFamily", variants = new[] { new SkillFamily.Variant { skillDef = slash } } };
            body.AddComponent<SkillLocator>().primary = primary;

            var model = Child("mdlCroco", body.transform, Vector3.zero);
            body.AddComponent<ModelLocator>().modelTransform = model;
            var animator = model.gameObject.AddComponent<Animator>();
            animator.layers = Array.ConvertAll(new[] { "Base Layer", "Gesture, Override", "Gesture, AdditiveHigh", "Gesture, Additive", "Impact" },
                                               n => new Animator.Layer { name = n, weight = n == "Impact" ? 0f : 1f });
            Skeleton(model);
            return body;
        }

        // Standing at the origin facing +z (its right is +x), arms hanging at its sides, palms in.
        private static void Skeleton(Transform model)
        {
            var hip = Child("hip", model, new Vector3(0f, 1f, 0f));
            var chest = Child("chest", hip, new Vector3(0f, 1.5f, 0f));
            Child("head", chest, new Vector3(0f, 2.1f, 0f));
            foreach (var side in new[] { -1f, 1f })
            {
                string s = side < 0f ? "l" : "r";
                float x = 0.4f * side;
                var upper = Child("upper_arm." + s, chest, new Vector3(x, 1.8f, 0f));
                var lower = Child("lower_arm." + s, upper, new Vector3(x, 1.4f, 0f));
                var hand = Child("hand." + s, lower, new Vector3(x, 1f, 0f));
                Child(side < 0f ? "MuzzleHandL" : "MuzzleHandR", hand, new Vector3(x, 0.8f, 0f));
                for (int f = 1; f <= 3; f++)
                {
                    var bone = hand;
                    for (int j = 1; j <= 3; j++)
                        bone = Child("finger" + f + "." + j + "." + s, bone, new Vector3(x, 0.95f - 0.05f * j, 0.03f * (f - 2)));
                }
                var thumb = Child("thumb.1." + s, hand, new Vector3(x, 0.97f, 0.06f));
                Child("thumb.2." + s, thumb, new Vector3(x, 0.93f, 0.08f));
            }
        }
    }
}
