/*
 * Implements a slam skill state. On entry it scales its duration by attack speed, clears the
 * gesture animation layers and takes over a pose component on the model. Update maps the elapsed
 * fraction of the duration onto raise, hold, slam and release phases of that pose. FixedUpdate
 * uses the same fractions to spawn claw trails at slamStart. At fireFraction it stops them, plays
 * the impact animation and, on the authority, fires a blast attack. A leap entering the Body state
 * machine cancels the slam, and the trail material and sound-bank load are cached in static fields
 * shared by every instance.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using EntityStates.Croco;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace AcridSlam
{
    /// <summary>
    /// The tuning values below are static, so a change applies to every instance and every later
    /// cast.
    /// </summary>
    public class AcridSlamState : BaseSkillState
    {
        // ---- Cast feel sliders ----
        public static float damageCoefficient = 3.6f;   // 360% of the body's damage stat
        /// <summary>
        /// Blast radius in world units; the sphere is centred forwardOffset ahead of the body along
        /// the flattened aim.
        /// </summary>
        public static float radius = 8f;
        public static float forwardOffset = 4f;
        /// <summary>
        /// Upward force given to each non-champion, non-boss target by the blast callback in Slam.
        /// </summary>
        public static float launchSpeed = 14f;
        /// <summary>
        /// Length at attack speed 1; OnEnter divides by attackSpeedStat, so an attack speed of 1.5
        /// gives 0.6 seconds.
        /// </summary>
        public static float baseDuration = 0.9f;
        /// <summary>
        /// raiseEnd, slamStart, fireFraction and releaseStart are fractions of the duration that
        /// ApplyPose reads as ascending phase boundaries; keep raiseEnd &lt; slamStart &lt;
        /// fireFraction &lt; releaseStart &lt; 1 or phases are skipped.
        /// </summary>
        public static float raiseEnd = 0.3f;
        public static float slamStart = 0.38f;          // speeds up from here
        public static float fireFraction = 0.56f;       // impact: damage + recoil
        public static float releaseStart = 0.72f;       // hand decelerates here
        /// <summary>
        /// Chest angles handed to the pose, with ApplyPose blending from the raised lean to the
        /// slam lean.
        /// </summary>
        public static float raisedChest = -12f;
        public static float slamChest = 28f;
        public static bool useImpactAnim = true;        // the body drops on the impact beat
        public static float blendOutPrevious = 0.34f;   // crossfade time used to clear the gesture layers
        public static float trailWidth = 0.45f;
        public static float trailLifetime = 0.18f;
        public static Color trailColor = new Color(0.75f, 1f, 0.25f, 1f); // acid green
        public static string slamSoundEvent = "Play_loader_R_variant_slam"; // Loader's propeller-slam sound
        public static string slamSoundBank = "char_loader";                 // loaded on demand
        public static float impactRecoil = 1.6f;        // aim-punch on fire
        public static bool groundCrackEffect = true;    // spawn the crater on impact
        public static string groundCrackAssetName = "EnforcerLeapImpact";
        public static float groundCrackScale = 0.4f;

        // The slam applies whichever of poison/blight the passive is not currently using.
        private DamageTypeCombo GetOppositeDebuff()
        {
            // With no controller, an exception, or a type carrying neither flag, the result stays
            // poison.
            DamageType next = DamageType.PoisonOnHit;
            try
            {
                CrocoDamageTypeController c = characterBody ? characterBody.GetComponent<CrocoDamageTypeController>() : null;
                if (c)
                {
                    DamageTypeCombo cur = c.GetDamageType();
                    // Poison is tested first, so a type carrying both flags yields blight.
                    if ((cur.damageType & DamageType.PoisonOnHit) != 0) next = DamageType.BlightOnHit;
                    else if ((cur.damageType & DamageType.BlightOnHit) != 0) next = DamageType.PoisonOnHit;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("AcridSlam: could not read the passive: " + e.Message);
            }

            return new DamageTypeCombo(next, 0, DamageSource.Primary);
        }

        // Trail objects spawned for the current slam.
        private readonly List<GameObject> trailObjects = new List<GameObject>();

        /// <summary>
        /// Fixed at entry, so an attack-speed change mid-slam does not stretch the cast.
        /// </summary>
        private float duration;
        /// <summary>
        /// fired and trailsSpawned are one-shot latches so FixedUpdate runs each event once;
        /// cancelled is set by either update loop when a leap takes over.
        /// </summary>
        private bool fired;
        private bool cancelled;
        private bool trailsSpawned;
        private Animator animator;
        private AcridSlamPose pose;
        private EntityStateMachine bodyMachine;

        // A leap taking over the Body state machine cancels the slam.
        private bool IsLeaping()
        {
            // The Body machine is found lazily and cached; if none exists the search repeats on
            // each call and the slam is never cancelled.
            if (!bodyMachine) bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            return bodyMachine && bodyMachine.state is BaseLeap;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Example: 0.9 / 2.0 attack speed = 0.45 seconds, with impact at 0.56 × 0.45 ≈ 0.25
            // seconds.
            duration = baseDuration / attackSpeedStat;

            base.StartAimMode(0.8f, false);

            animator = GetModelAnimator();

            // Drop whatever the previous ability left on the gesture layers, but NOT the locomotion
            // layers (running/walking) — the body needs to keep running through the slam.
            base.PlayCrossfade("Gesture, Override", "BufferEmpty", blendOutPrevious);
            base.PlayCrossfade("Gesture, AdditiveHigh", "BufferEmpty", blendOutPrevious);
            base.PlayCrossfade("Gesture, Additive", "BufferEmpty", blendOutPrevious);

            Transform model = GetModelTransform();
            if (model)
            {
                // A pose component already on the model is reused and reset, otherwise one is
                // added; later code checks pose before use because the model may be absent.
                pose = model.GetComponent<AcridSlamPose>();
                if (!pose) pose = model.gameObject.AddComponent<AcridSlamPose>();
                pose.weight = 0f;
                pose.slamT = 0f;
                pose.chestAngle = 0f;
                pose.active = true;
            }

            // Turns the body toward the current aim and feeds the pose facing at entry.
            UpdateFacing(true);
        }

        // The slam pose: raise the arm and lean back, hold, slam down, then release.
        private void ApplyPose(float p)
        {
            if (!pose) return;
            float w, t, ch;
            // Raise phase: weight eases from 0 to 1 and the chest leans back toward raisedChest;
            // the next branch holds that pose until slamStart.
            if (p < raiseEnd)      { w = Mathf.SmoothStep(0f, 1f, p / raiseEnd); t = 0f; ch = Mathf.Lerp(0f, raisedChest, w); }
            else if (p < slamStart) { w = 1f; t = 0f; ch = raisedChest; }
            else if (p < fireFraction)
            {
                // q runs from 0 to 1 across the slam and t = q² accelerates it; for example p =
                // 0.47 gives q = 0.5, t = 0.25 and chest = -12 + 40 × 0.25 = -2.
                float q = (p - slamStart) / Mathf.Max(0.001f, fireFraction - slamStart);
                w = 1f; t = q * q; ch = Mathf.Lerp(raisedChest, slamChest, t);
            }
            else if (p < releaseStart) { w = 1f; t = 1f; ch = slamChest; }
            else
            {
                // Release eases the weight and chest back to zero; for example p = 0.86 gives 0.14
                // / 0.28 = 0.5, so weight 0.5 and chest 14.
                float q = Mathf.SmoothStep(0f, 1f, (p - releaseStart) / Mathf.Max(0.001f, 1f - releaseStart));
                w = 1f - q; t = 1f; ch = slamChest * (1f - q);
            }
            pose.weight = w;
            pose.slamT = t;
            pose.chestAngle = ch;
        }

        // ---- Claw trails ----
        //
        // Two TrailRenderers parented to the "MuzzleHandL"/"MuzzleHandR" children.

        private static Material trailMaterial;
        /// <summary>
        /// Set after the first search even when nothing is found, so a failed lookup is not
        /// repeated and trailMaterial stays null.
        /// </summary>
        private static bool trailMaterialSearched;
        /// <summary>
        /// Set before loading, so the bank is requested at most once per process whatever the
        /// result.
        /// </summary>
        private static bool bankLoaded;

        /// <summary>
        /// Tried in order, and the first key that loads a usable material wins.
        /// </summary>
        private static readonly string[] trailMaterialKeys = {
            "RoR2/Base/Common/VFX/matTracerBright.mat",
            "RoR2/Base/Common/VFX/matTracer.mat",
            "RoR2/Base/Common/VFX/matOmniHitspark1.mat",
            "RoR2/Base/Common/VFX/matLoaderTrail.mat",
        };

        private static bool IsUsable(Material m)
        {
            // Rejects missing materials, shaders the platform cannot run and the engine's error
            // shader.
            return m && m.shader && m.shader.isSupported &&
                   m.shader.name != "Hidden/InternalErrorShader";
        }

        private static Material FindTrailMaterial()
        {
            if (trailMaterialSearched) return trailMaterial;
            trailMaterialSearched = true;
            foreach (string key in trailMaterialKeys)
            {
                try
                {
                    // Blocks until the addressable load completes; a bad key can throw, and the
                    // catch moves on to the next key.
                    Material m = Addressables.LoadAssetAsync<Material>(key).WaitForCompletion();
                    if (IsUsable(m)) { trailMaterial = m; return trailMaterial; }
                }
                catch (Exception) { /* bad key, try the next */ }
            }
            // No key resolved, so fall back to a loaded material with a simple shader.
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                // The fallback accepts only these two shader names, takes the first match and
                // otherwise leaves the material null.
                if (!IsUsable(m) || (m.shader.name != "Sprites/Default" && m.shader.name != "Unlit/Color")) continue;
                trailMaterial = m;
                break;
            }
            return trailMaterial;
        }

        private static Material MakeTrailMaterial()
        {
            Material src = FindTrailMaterial();
            if (!src) return null;
            // A copy per cast, so the tint never touches the shared asset; StopClawTrails destroys
            // the copy with its trail.
            Material m = new Material(src);
            // The colour goes on whichever tint property this material has — setting an
            // absent property would be a silent no-op.
            string[] tints = { "_TintColor", "_Color", "_BaseColor", "_EmissionColor", "_MainColor" };
            foreach (string prop in tints)
                if (m.HasProperty(prop)) m.SetColor(prop, trailColor);
            return m;
        }

        private void SpawnClawTrails()
        {
            try
            {
                // Without a pose component no trails are made, and the one-shot latch keeps this
                // from retrying.
                if (!pose) return;
                Material mat = MakeTrailMaterial();
                if (!mat) return;
                string[] nodes = { "MuzzleHandL", "MuzzleHandR" };
                foreach (string node in nodes)
                {
                    Transform parent = pose.FindChild(node);
                    // A missing hand node is skipped, so a model may end up with one trail or
                    // none.
                    if (!parent) continue;
                    GameObject go = new GameObject("AcridSlamTrail");
                    // Passing false keeps a zero local offset, so the trail sits exactly on the
                    // hand node.
                    go.transform.SetParent(parent, false);
                    TrailRenderer tr = go.AddComponent<TrailRenderer>();
                    tr.sharedMaterial = mat;
                    tr.time = trailLifetime;
                    tr.minVertexDistance = 0.04f;
                    tr.alignment = LineAlignment.View;
                    // Width tapers from trailWidth at the head to zero at the tail.
                    tr.widthCurve = new AnimationCurve(new Keyframe(0f, trailWidth), new Keyframe(1f, 0f));
                    Gradient grad = new Gradient();
                    // The colour is constant while alpha fades from 1 at the head to 0 at the
                    // tail.
                    grad.SetKeys(new[] { new GradientColorKey(trailColor, 0f), new GradientColorKey(trailColor, 1f) },
                                 new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                    tr.colorGradient = grad;
                    tr.emitting = true;
                    trailObjects.Add(go);
                }
            }
            catch (Exception e) { Debug.LogWarning("AcridSlam: claw trail failed: " + e.Message); }
        }

        private void StopClawTrails()
        {
            foreach (GameObject go in trailObjects)
            {
                if (!go) continue;
                TrailRenderer tr = go.GetComponent<TrailRenderer>();
                if (tr) tr.emitting = false;  // stop emitting; let the existing arc fade out
                // With the defaults the object and material go after 0.18 + 0.2 = 0.38 seconds,
                // long enough for the last arc to fade.
                UnityEngine.Object.Destroy(go, trailLifetime + 0.2f);
                if (tr) UnityEngine.Object.Destroy(tr.sharedMaterial, trailLifetime + 0.2f);  // the tinted copy goes with it
            }
            // Clearing the list means the later call from OnExit finds nothing left to stop after
            // impact.
            trailObjects.Clear();
        }

        private void UpdateFacing(bool turnBody)
        {
            Vector3 dir = GetAimRay().direction;
            dir.y = 0f;
            // A near-vertical aim has no usable horizontal part, so the facing is left unchanged.
            if (dir.sqrMagnitude < 0.001f) return;
            dir.Normalize();
            // Each call moves the pose facing 30% toward the aim to smooth it; an unset facing
            // snaps straight to the aim.
            if (pose) pose.facing = pose.facing.sqrMagnitude > 0.01f ? Vector3.Slerp(pose.facing, dir, 0.3f) : dir;

            if (turnBody && characterDirection) characterDirection.moveVector = dir;
        }

        // Drive the pose every frame.
        public override void Update()
        {
            base.Update();
            if (cancelled) return;
            if (IsLeaping())
            {
                cancelled = true;
                if (pose) pose.active = false;
                return;
            }

            // Clamped, so once the duration has passed the pose rests at the end of the release
            // with weight zero.
            float f = Mathf.Clamp01(age / duration);
            // Only the arm raise tracks the aim; once the blow is committed the facing holds.
            if (f < slamStart) UpdateFacing(false);

            // Update only turns the pose facing; FixedUpdate turns the body.
            ApplyPose(f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Once a leap takes over, release the pose and exit.
            if (!cancelled && IsLeaping())
            {
                cancelled = true;
                if (pose) pose.active = false;
            }
            if (cancelled)
            {
                // Only the authority changes state; other instances keep returning here until the
                // state machine moves on.
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }
            // Unclamped fixedAge, so the thresholds below still trip if a fixed step overshoots
            // them.
            float f = fixedAge / duration;
            if (f < slamStart) UpdateFacing(true);

            if (!trailsSpawned && f >= slamStart)
            {
                trailsSpawned = true;
                SpawnClawTrails();
            }

            if (!fired && f >= fireFraction)
            {
                fired = true;
                // Trails stop at impact, so only the slam arc is drawn before it fades over
                // trailLifetime.
                StopClawTrails();
                if (useImpactAnim && animator)
                {
                    int layer = animator.GetLayerIndex("Impact");
                    // GetLayerIndex returns -1 when the layer is absent, and then the weight is
                    // left alone.
                    if (layer >= 0) animator.SetLayerWeight(layer, 1f);
                    PlayAnimation("Impact", "LightImpact");
                }
                // The pose, trails and animation run on every instance, while the blast runs only
                // on the authority.
                if (isAuthority) Slam();
            }

            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // Also covers exits before impact, such as a leap cancel, when the trails are still
            // emitting.
            StopClawTrails();
            if (pose)
            {
                pose.active = false;
                pose.weight = 0f;
                pose.chestAngle = 0f;
            }
            base.OnExit();
        }

        // The slam sound lives in Loader's own bank, which is not necessarily loaded yet.
        private static void LoadSoundBank()
        {
            if (bankLoaded) return;
            bankLoaded = true;
            AkSoundEngine.LoadBank(slamSoundBank, out _);
        }

        // Spawns the crater effect at the body's feet: through the EffectManager when the
        // effect is registered, otherwise as a local instance that is destroyed after a while.
        private void SpawnGroundCrack()
        {
            if (!groundCrackEffect) return;
            if (!AcridSlamPlugin.CrackEffect) return;
            // The crater is placed at the feet rather than at the blast centre ahead of the body.
            Vector3 pos = characterBody.footPosition; // ground at the body's feet
            if (AcridSlamPlugin.CrackRegistered)
            {
                EffectData data = new EffectData();
                data.origin = pos;
                data.rotation = Quaternion.identity;
                EffectManager.SpawnEffect(AcridSlamPlugin.CrackEffect, data, true);
            }
            else
            {
                UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(AcridSlamPlugin.CrackEffect, pos, Quaternion.identity), 8f);
            }
        }

        private void Slam()
        {
            // An airborne slam still deals damage and recoil; only the sound and crater need
            // ground.
            bool grounded = characterMotor && characterMotor.isGrounded;
            // Sound and ground crater: only when standing on something.
            if (grounded)
            {
                LoadSoundBank();
                Util.PlaySound(slamSoundEvent, gameObject);
            }
            // Each recoil component scales with impactRecoil, so 0 removes the aim-punch.
            AddRecoil(-2f * impactRecoil, -3f * impactRecoil, -1f * impactRecoil, 1f * impactRecoil);

            Vector3 dir = GetAimRay().direction;
            dir.y = 0f;
            // A straight-up or straight-down aim falls back to the body's forward direction.
            if (dir.sqrMagnitude < 0.001f) dir = transform.forward;
            dir.Normalize();

            BlastAttack b = new BlastAttack();
            b.attacker = gameObject;
            b.inflictor = gameObject;
            b.teamIndex = characterBody.teamComponent.teamIndex;
            // With the defaults the blast centre is 4 units ahead and its radius is 8, so it
            // reaches 12 units in front and 4 units behind the body.
            b.position = transform.position + dir * forwardOffset;
            b.radius = radius;
            // For example, a damage stat of 12 gives 12 × 3.6 = 43.2 per hit.
            b.baseDamage = damageStat * damageCoefficient;
            b.baseForce = 0f;
            b.bonusForce = Vector3.up;
            b.crit = Util.CheckRoll(critStat, characterBody.master);
            b.procCoefficient = 1f;
            // No falloff and no line-of-sight check: every target inside the sphere takes full
            // damage.
            b.falloffModel = BlastAttack.FalloffModel.None;
            b.losType = BlastAttack.LoSType.None;
            b.attackerFiltering = AttackerFiltering.NeverHitSelf;
            // The debuff type the passive is not using lands with the damage.
            b.damageType = GetOppositeDebuff();
            b.modifyOutgoingBlastInfoCallback = delegate (ref BlastAttack.BlastAttackDamageInfo info, BlastAttack.HitPoint hit)
            {
                var hc = info.hitHealthComponent;
                var body = hc ? hc.body : null;
                if (!body) return;
                // Champions and bosses take damage but no push.
                if (body.isChampion || body.isBoss) { info.force = Vector3.zero; return; }
                info.force = Vector3.up * launchSpeed;
                // The force ignores ground sticking and treats mass as one, so every other target
                // gets the same launchSpeed lift.
                info.physForceFlags = PhysForceFlags.ignoreGroundStick | PhysForceFlags.massIsOne;
                info.canRejectForce = false;
            };
            b.Fire();

            // The crater spawns after the blast, and only on the authority, since Slam runs only
            // there.
            if (grounded) SpawnGroundCrack();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Higher priority holds through the first 60% of the duration, which covers impact at
            // 56%; after that an ordinary skill can interrupt.
            return fixedAge < duration * 0.6f ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
        }
    }
}
