using System;
using BepInEx;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;
using Croco = EntityStates.Croco;

namespace AcridSlam
{
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInPlugin("com.Dordenix.acridslam", "AcridSlam", "1.0.0")]
    public class AcridSlamPlugin : BaseUnityPlugin
    {
        private const string BodyKey = "RoR2/Base/Croco/CrocoBody.prefab";
        public static GameObject CrackEffect;
        public static bool CrackRegistered;
        private static GameObject effectHolder;

        private void Awake()
        {
            // Any failure in setup is caught and logged, so loading carries on without the skill
            // instead of stopping.
            try { Register(); Logger.LogInfo("AcridSlam 1.0.0 loaded"); }
            catch (Exception ex) { Logger.LogError("Setup failed: " + ex); }
        }

        private void BuildCrackEffect()
        {
            try
            {
                // Crack setup is skipped entirely when the state leaves the effect off.
                if (!AcridSlamState.groundCrackEffect) return;
                // Find the asset among the already loaded Addressables catalogs.
                string location = null;
                foreach (var loc in Addressables.ResourceLocators)
                {
                    foreach (var key in loc.Keys)
                    {
                        var s = key as string;
                        // The first key ending in the asset name wins, with case ignored.
                        if (s != null &&
                            s.EndsWith(AcridSlamState.groundCrackAssetName + ".prefab",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            location = s;
                            break;
                        }
                    }
                    if (location != null) break;
                }
                if (location == null)
                {
                    Logger.LogWarning("Ground crack effect not found: " + AcridSlamState.groundCrackAssetName);
                    return;
                }
                // Load synchronously so it never races the skill's fire.
                var source = Addressables.LoadAssetAsync<GameObject>(location).WaitForCompletion();
                if (!source) { Logger.LogWarning("Could not load " + location); return; }
                // Keep a scaled copy under an inactive holder, with particles following the hierarchy's scale.
                effectHolder = new GameObject("AcridSlamEffectHolder");
                // The holder is inactive, so the scaled copy never plays in the scene itself and
                // serves only as the registered prefab.
                effectHolder.SetActive(false);
                Object.DontDestroyOnLoad(effectHolder);
                var fx = Object.Instantiate(source, effectHolder.transform);
                fx.name = "AcridSlamGroundCrack";
                // The scale multiplies the source's own scale, and Hierarchy scaling mode lets the
                // particles follow it.
                fx.transform.localScale = source.transform.localScale * AcridSlamState.groundCrackScale;
                foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                // If registration fails, the effect is still kept for local use.
                CrackRegistered = R2API.ContentAddition.AddEffect(fx);
                CrackEffect = fx;
                if (!CrackRegistered)
                    Logger.LogWarning("Could not register the ground crack effect; it will only show locally.");
            }
            catch (Exception ex) { Logger.LogWarning("Ground crack setup failed: " + ex.Message); }
        }

        private void Register()
        {
            R2API.LanguageAPI.Add("ACRIDSLAM_PRIMARY_NAME", "Crushing Slam");
            R2API.LanguageAPI.Add("ACRIDSLAM_PRIMARY_DESC",
                "Claw an enemy for <style=cIsDamage>200% damage</style>. Every 3rd hit does <style=cIsDamage>" +
                Mathf.RoundToInt(AcridSlamState.damageCoefficient * 100) +
                "% damage</style> in an area, and applies the opposite of your selected passive effect to enemies.");

            var body = Addressables.LoadAssetAsync<GameObject>(BodyKey).WaitForCompletion();
            // Without the body prefab there is no skill family to extend, so setup stops here.
            if (!body) throw new Exception("Could not load " + BodyKey);
            var locator = body.GetComponent<SkillLocator>();

            var family = locator.primary.skillFamily;
            var sourceVariant = family.variants[family.defaultVariantIndex];
            var sourceDef = sourceVariant.skillDef as SteppedSkillDef;
            if (!sourceDef) throw new Exception("Default primary is not a stepped skill.");

            // The default primary is cloned, so its step count and timings carry over while the
            // original definition is left unchanged.
            var skillDef = Object.Instantiate(sourceDef);
            skillDef.name = "AcridSlamPrimary";
            skillDef.skillName = "AcridSlamPrimary";
            skillDef.skillNameToken = "ACRIDSLAM_PRIMARY_NAME";
            skillDef.skillDescriptionToken = "ACRIDSLAM_PRIMARY_DESC";
            // The keywords copied from the source skill are cleared so they do not show on this
            // skill.
            skillDef.keywordTokens = new string[0];
            skillDef.activationState = new SerializableEntityStateType(typeof(AcridComboState));

            R2API.ContentAddition.AddEntityState<AcridComboState>(out _);
            R2API.ContentAddition.AddEntityState<AcridSlamState>(out _);
            R2API.ContentAddition.AddSkillDef(skillDef);
            BuildCrackEffect();

            // The new variant is appended after the existing ones, so the default choice and
            // earlier indices stay the same.
            var index = family.variants.Length;
            Array.Resize(ref family.variants, index + 1);
            family.variants[index] = new SkillFamily.Variant
            {
                skillDef = skillDef,
                unlockableDef = null,
                viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false, null)
            };
        }
    }

    // Step 0 and 1 are plain claw swipes; from step 2 on it is the slam.
    public class AcridComboState : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        private int step;

        public void SetStep(int i) { step = i; }

        public override void OnEnter()
        {
            base.OnEnter();
            // Only the authoritative copy picks the next state. Other copies receive the state
            // change instead of choosing it themselves.
            if (!isAuthority) return;
            if (step < 2)
            {
                var swipe = new Croco.Slash();
                ((SteppedSkillDef.IStepSetter)swipe).SetStep(step);
                outer.SetNextState(swipe);
            }
            else
            {
                outer.SetNextState(new AcridSlamState());
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }

    // Poses the arms for the slam in LateUpdate, on top of the animation: the upper arm is
    // slerped through fixed targets, the forearm bends toward an elbow hint, and the hand turns
    // and curls into a fist. All targets are built from the avatar's own forward/up/right axes,
    // so the pose holds however the character is facing.
    [DefaultExecutionOrder(10000)]
    public class AcridSlamPose : MonoBehaviour
    {
        public bool active;
        public float weight;                        // 0 = at rest, 1 = fully posed
        public float slamT;                         // 0 = ready position, 1 = slammed down
        public float chestAngle;                    // degrees to pitch the torso
        public Vector3 facing;                      // in-scene forward toward the target

        public static float handRoll = 0f;
        public static float fistAmount = 1f;
        public static Vector3 raisedUpper = new Vector3(0.35f, 0.75f, 0.30f);
        public static Vector3 raisedHint  = new Vector3(0.10f, 0.95f, -0.10f);
        public static Vector3 slamHint    = new Vector3(0.30f, -0.80f, -0.30f);
        public static float raisedBend = 70f;
        public static float slamBend  = 35f;

        // Swing keyframes: rise, mid-sweep and slam.
        public static Vector3 riseUpper = new Vector3(0.85f, 0.45f, 0.15f);
        public static Vector3 midUpper  = new Vector3(0.90f, 0.35f, 0.15f);
        public static Vector3 slamUpper = new Vector3(0.70f, -0.55f, 0.35f);

        private class Arm
        {
            public Transform upper, lower, hand, finger, thumb;
            public Transform[] curl;
            public float side;   // +1 or -1, whichever sits on the avatar's own right
        }

        private Arm left, right;
        private Transform chest, hip, head;
        private bool searched;

        public Transform FindChild(string name) { return FindDeep(transform, name); }

        private static Transform FindDeep(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindDeep(root.GetChild(i), name);
                if (found) return found;
            }
            return null;
        }

        private Arm MakeArm(string suffix)
        {
            var a = new Arm();
            a.upper  = FindDeep(transform, "upper_arm." + suffix);
            a.lower  = FindDeep(transform, "lower_arm." + suffix);
            a.hand   = FindDeep(transform, "hand." + suffix);
            a.finger = FindDeep(transform, "finger2.1." + suffix);
            a.thumb  = FindDeep(transform, "thumb.1." + suffix);
            string[] names = { "finger1.1.", "finger1.2.", "finger1.3.", "finger2.1.", "finger2.2.",
                               "finger2.3.", "finger3.1.", "finger3.2.", "finger3.3.", "thumb.1.", "thumb.2." };
            a.curl = new Transform[names.Length];
            for (int i = 0; i < names.Length; i++) a.curl[i] = FindDeep(transform, names[i] + suffix);
            // Fingers and thumb are optional. Without them only the upper and lower arm are posed,
            // but an arm lacking any of the three main bones is dropped.
            if (!a.upper || !a.lower || !a.hand) return null;
            return a;
        }

        private void LateUpdate()
        {
            // Nothing runs, and no bones are searched, until the pose is switched on with a
            // positive weight.
            if (!active || weight <= 0.0001f) return;
            if (!searched)
            {
                // The search is made only once. Bones missing at that moment stay missing for this
                // component's life.
                searched = true;
                chest = FindDeep(transform, "chest");
                hip = FindDeep(transform, "hip");
                head = FindDeep(transform, "head");
                left = MakeArm("l");
                right = MakeArm("r");
            }

            // The avatar's own facing, where it has one.
            Vector3 fwd = facing.sqrMagnitude > 0.01f ? facing.normalized : transform.forward;
            if (hip && head)
            {
                Vector3 bodyUp = head.position - hip.position;
                // The vertical part is dropped, so hip-to-head is used only as a horizontal lean
                // direction.
                bodyUp.y = 0f;
                // Below 0.2 the lean is too small to give a stable direction, and the earlier
                // forward stands.
                if (bodyUp.magnitude > 0.2f) fwd = bodyUp.normalized;
            }

            Vector3 up = Vector3.up;
            // The cross product is zero if fwd is vertical. fwd is built from a flattened vector
            // or from facing/transform forward.
            Vector3 rt = Vector3.Cross(up, fwd).normalized;

            // Pitch the torso about the avatar's right axis.
            if (chest) chest.rotation = Quaternion.AngleAxis(chestAngle, rt) * chest.rotation;

            // Work out which arm sits on which side from where the shoulders ended up.
            Vector3 pivot = chest ? chest.position : transform.position;
            // Side is worked out again every frame from where the shoulders actually are, so a
            // mirrored or turned rig still bends each arm outward.
            if (left != null) left.side = Mathf.Sign(Vector3.Dot(left.upper.position - pivot, rt));
            if (right != null) right.side = Mathf.Sign(Vector3.Dot(right.upper.position - pivot, rt));

            Aim(left, fwd, up, rt);
            Aim(right, fwd, up, rt);
        }

        // Builds a world-space direction from a fixed offset in the avatar's own axes. rt is the
        // avatar's right, so side is what mirrors the gesture automatically for the left arm.
        private Vector3 ToWorld(Vector3 d, Vector3 fwd, Vector3 up, Vector3 rt, float side)
        {
            // d.x is forward, d.y is up and d.z is the avatar's right, with side flipping d.z for
            // the opposite arm.
            return (fwd * d.x + up * d.y + rt * (d.z * side)).normalized;
        }

        // Swing an existing direction onto a new one, about the axis between them.
        private static void Turn(Transform bone, Vector3 from, Vector3 to)
        {
            // The delta is applied in world space on top of the current rotation, so whatever the
            // animation posed is kept and only corrected.
            bone.rotation = Quaternion.FromToRotation(from, to) * bone.rotation;
        }

        private void Aim(Arm a, Vector3 fwd, Vector3 up, Vector3 rt)
        {
            if (a == null) return;

            // Where this arm is actually pointing, so we only ever add on top of the animation.
            // Raising goes current -> rise -> raised; the slam sweeps raised -> mid -> slam.
            Vector3 cur = (a.lower.position - a.upper.position).normalized;
            Vector3 uRaised = ToWorld(raisedUpper, fwd, up, rt, a.side);
            Vector3 uMid = ToWorld(midUpper, fwd, up, rt, a.side);
            Vector3 uSlam = ToWorld(slamUpper, fwd, up, rt, a.side);
            Vector3 uNew;
            if (slamT < 0.001f)
            {
                Vector3 uRise = ToWorld(riseUpper, fwd, up, rt, a.side);
                // Weight is split into two halves. At 0.25 the arm is halfway from its animated
                // direction to the rise keyframe, and at 0.75 it is halfway from rise to raised.
                if (weight < 0.5f) uNew = Vector3.Slerp(cur, uRise, weight * 2f);
                else uNew = Vector3.Slerp(uRise, uRaised, (weight * 2f) - 1f);
            }
            else
            {
                // slamT is split the same way. At 0.25 the arm is halfway from raised to mid, and
                // at 0.75 halfway from mid to slam.
                Vector3 sweep = slamT < 0.5f ? Vector3.Slerp(uRaised, uMid, slamT * 2f)
                                             : Vector3.Slerp(uMid, uSlam, (slamT * 2f) - 1f);
                // Once slamming, the sweep point is still blended from the animated direction by
                // weight, so fading weight out hands back to the animation.
                uNew = Vector3.Slerp(cur, sweep, weight);
            }

            Turn(a.upper, cur, uNew);

            // The elbow hint eases from the raised one to the slam's.
            Vector3 hint = Vector3.Slerp(ToWorld(raisedHint, fwd, up, rt, a.side),
                                         ToWorld(slamHint, fwd, up, rt, a.side), slamT);

            // Orthogonalize the hint against the upper arm.
            Vector3 hintOrth = hint - uNew * Vector3.Dot(hint, uNew);
            // When the hint lies along the upper arm, nothing is left after orthogonalizing, so
            // forward stands in as the bend plane.
            if (hintOrth.sqrMagnitude < 0.0001f) hintOrth = fwd;
            hintOrth.Normalize();

            // The elbow angle eases from 70 to 35 degrees by default. At slamT 0.5 it is 52.5
            // degrees.
            float bendAngle = Mathf.Lerp(raisedBend, slamBend, slamT) * Mathf.Deg2Rad;
            // The forearm target lies bendAngle away from the upper arm, inside the plane holding
            // the hint.
            Vector3 target = (uNew * Mathf.Cos(bendAngle) + hintOrth * Mathf.Sin(bendAngle)).normalized;

            Vector3 curLower = (a.hand.position - a.lower.position).normalized;
            Vector3 lNew = Vector3.Slerp(curLower, target, weight);
            Turn(a.lower, curLower, lNew);

            if (a.finger && a.thumb)
            {
                Vector3 curHand = (a.finger.position - a.hand.position).normalized;
                Vector3 thumbDir = a.thumb.position - a.hand.position;
                Vector3 curThumb = thumbDir - curHand * Vector3.Dot(thumbDir, curHand);
                // The thumb is first made perpendicular to the finger direction, because
                // LookRotation needs an up that is not parallel to forward. A thumb lying along
                // the finger line leaves the hand unposed.
                if (curThumb.sqrMagnitude > 1e-6f)
                {
                    curThumb.Normalize();

                    // The hand turns from forward and slightly up toward forward and down
                    // as the slam lands.
                    Vector3 handUp = Vector3.Slerp((fwd * 0.85f + up * 0.25f).normalized, (fwd * 0.5f - up * 0.85f).normalized, slamT);
                    // Keep the knuckle plane at a tilt (handRoll) rather than in the fore-aft plane.
                    Vector3 handRef = up - handUp * Vector3.Dot(up, handUp);
                    handRef.Normalize();
                    // handRoll spins the knuckle plane about the hand direction. At 0 the
                    // reference stays in the vertical plane through handUp.
                    handRef = Quaternion.AngleAxis(handRoll, handUp) * handRef;

                    Quaternion tCur = Quaternion.LookRotation(curHand, curThumb);
                    Quaternion tTgt = Quaternion.LookRotation(handUp, handRef);
                    // Slerping from identity by weight applies only that fraction of the correcting
                    // rotation. At weight 0 the animated hand is untouched, and at weight 1 its
                    // finger/thumb frame lands exactly on the target frame.
                    a.hand.rotation = Quaternion.Slerp(Quaternion.identity, tTgt * Quaternion.Inverse(tCur), weight) * a.hand.rotation;

                    // Curl the finger bones into a fist. Hammer axis: cross the hand
                    // direction with the direction across the knuckles.
                    Vector3 sideDir = -rt * a.side;
                    sideDir -= handUp * Vector3.Dot(sideDir, handUp);
                    if (sideDir.sqrMagnitude > 1e-6f && a.curl != null)
                    {
                        sideDir.Normalize();
                        Vector3 hammer = Vector3.Cross(handUp, sideDir);
                        // Where the hand's own bone chain actually bends, each segment pair
                        // gives a rotation axis; their sum, when clear enough, replaces it.
                        Vector3 bendAxis = Vector3.zero;
                        // Only entries 0 to 8 are sampled, as three runs of three: the three
                        // finger chains (b = 0, 3, 6). The thumb entries 9 and 10 never add to the
                        // bend axis.
                        for (int b = 0; b + 2 < 9; b += 3)
                        {
                            // A chain with any bone missing is skipped whole, so the axis comes
                            // only from fully present fingers.
                            if (!a.curl[b] || !a.curl[b + 1] || !a.curl[b + 2]) continue;
                            Vector3 d0 = a.curl[b + 1].position - a.curl[b].position;
                            Vector3 d1 = a.curl[b + 2].position - a.curl[b + 1].position;
                            bendAxis += Vector3.Cross(d0.normalized, d1.normalized);
                        }
                        // Below 0.05 the summed crosses are too near straight or cancel out, and
                        // the derived hammer axis stays.
                        if (bendAxis.magnitude > 0.05f) hammer = bendAxis.normalized;

                        // Per-bone curl amounts in degrees, scaled by fistAmount and weight.
                        float[] amt = {
                            80f, 90f, 60f,     // finger1
                            80f, 90f, 60f,     // finger2
                            80f, 90f, 60f,     // finger3
                            25f, 35f           // thumb
                        };
                        for (int b = 0; b < a.curl.Length; b++)
                        {
                            if (!a.curl[b]) continue;
                            // amt is indexed by the same position as curl, so its 11 entries must
                            // stay in step with the names list in MakeArm. For example, weight 0.5
                            // with fistAmount 1 curls a middle knuckle by 45 degrees.
                            a.curl[b].rotation = Quaternion.AngleAxis(amt[b] * fistAmount * weight, hammer) * a.curl[b].rotation;
                        }
                    }
                }
            }
        }
    }
}
