// Stand-in for the game's code (namespaces RoR2, RoR2.Skills, EntityStates, EntityStates.Croco):
// bodies, skills run through entity state machines, and blast damage, plain but working, so the
// plugin's states run the way the game runs them. No networking: this instance has authority.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class CharacterMaster : MonoBehaviour
    {
        // The game's spawn, for the host: a master on the team, and a copy of the body prefab in
        // the scene.
        public static CharacterBody Spawn(GameObject bodyPrefab, Vector3 position, TeamIndex team)
        {
            var master = new GameObject(bodyPrefab.name + "Master").AddComponent<CharacterMaster>();
            var body = Object.Instantiate(bodyPrefab, position, Quaternion.identity).GetComponent<CharacterBody>();
            body.master = master;
            body.teamComponent.teamIndex = team;
            return body;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public float attackSpeed = 1f;
        public float damage = 12f;
        public float crit = 1f;
        public bool isChampion;
        public bool isBoss;
        public CharacterMaster master;

        public Vector3 footPosition { get { return transform.position; } }
        public TeamComponent teamComponent { get { return GetComponent<TeamComponent>(); } }
    }

    public class CharacterMotor : MonoBehaviour
    {
        public bool isGrounded = true;
        public float mass = 100f;
        public Vector3 velocity;
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection = Vector3.forward;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    // Acrid's passive: the host picks poison, blight or neither (Generic).
    public class CrocoDamageTypeController : MonoBehaviour
    {
        public DamageType passive = DamageType.PoisonOnHit;

        public DamageTypeCombo GetDamageType() { return new DamageTypeCombo(passive, 0, DamageSource.NoneSpecified); }
    }

    [Flags]
    public enum DamageType : uint { Generic = 0, PoisonOnHit = 1, BlightOnHit = 2 }

    [Flags]
    public enum DamageTypeExtended : ulong { Generic = 0 }

    [Flags]
    public enum DamageSource { NoneSpecified = 0, Primary = 1 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }
    }

    [Flags]
    public enum PhysForceFlags { none = 0, ignoreGroundStick = 1, massIsOne = 2 }

    public enum AttackerFiltering { Default, NeverHitSelf }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public DamageTypeCombo damageType;
        public Vector3 force;
        public PhysForceFlags physForceFlags;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public DamageInfo lastDamage;       // what the last hit did, for the host to read

        public CharacterBody body { get { return GetComponent<CharacterBody>(); } }

        public void TakeDamage(DamageInfo damageInfo)
        {
            // The game's TakeDamage also applies armour and raises crit damage. Here damage is
            // subtracted as given, crit is ignored and force is never rejected.
            health -= damageInfo.damage;
            lastDamage = damageInfo;
            var motor = GetComponent<CharacterMotor>();
            if (!motor) return;
            // The force becomes velocity; with massIsOne the mass counts as 1.
            float mass = (damageInfo.physForceFlags & PhysForceFlags.massIsOne) != 0 ? 1f : motor.mass;
            motor.velocity += damageInfo.force * (1f / mass);
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear }
        public enum LoSType { None, NearestHit }

        public struct BlastAttackDamageInfo
        {
            public HealthComponent hitHealthComponent;
            public float damage;
            public bool crit;
            public DamageTypeCombo damageType;
            public Vector3 force;
            public PhysForceFlags physForceFlags;
            public bool canRejectForce;
        }

        public struct HitPoint { }

        public delegate void ModifyOutgoingBlastInfoCallback(ref BlastAttackDamageInfo info, HitPoint hitPoint);

        public static BlastAttack lastFired;    // for the host to read

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public float procCoefficient;
        public FalloffModel falloffModel;
        public LoSType losType;
        public AttackerFiltering attackerFiltering;
        public DamageTypeCombo damageType;
        public ModifyOutgoingBlastInfoCallback modifyOutgoingBlastInfoCallback;

        // Hits every body in the sphere that is on another team, at full damage.
        public void Fire()
        {
            lastFired = this;
            // Unlike the game's blast, this ignores falloffModel, losType and procCoefficient, and
            // it measures range to each body's transform rather than its hurtboxes. So every body
            // within radius takes baseDamage unchanged.
            foreach (var hc in Object.FindObjectsOfType<HealthComponent>())
            {
                var body = hc.body;
                if (!body || body.teamComponent.teamIndex == teamIndex) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && hc.gameObject == attacker) continue;
                Vector3 offset = body.transform.position - position;
                if (offset.sqrMagnitude > radius * radius) continue;
                var info = new BlastAttackDamageInfo
                {
                    hitHealthComponent = hc,
                    damage = baseDamage,
                    crit = crit,
                    damageType = damageType,
                    force = offset.normalized * baseForce + bonusForce,
                    canRejectForce = true
                };
                modifyOutgoingBlastInfoCallback?.Invoke(ref info, new HitPoint());
                hc.TakeDamage(new DamageInfo
                {
                    damage = info.damage,
                    crit = info.crit,
                    damageType = info.damageType,
                    force = info.force,
                    physForceFlags = info.physForceFlags
                });
            }
        }
    }

    public static class Util
    {
        public static readonly List<string> soundsPlayed = new List<string>();
        private static readonly System.Random random = new System.Random();

        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            // The game returns a sound engine playing id; this returns the running count of sounds
            // recorded.
            soundsPlayed.Add(soundString);
            return (uint)soundsPlayed.Count;
        }

        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster)
        {
            // effectOriginMaster is ignored, whereas the game adds that master's luck to the roll.
            return percentChance > 0f && random.NextDouble() * 100.0 < percentChance;
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation;
    }

    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // transmit is ignored, and the effect is only instantiated locally, where the game
            // would also send it to clients when transmit is true.
            Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
        }
    }

    public class UnlockableDef : ScriptableObject { }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public Node(string name, bool isFolder, Node parent) { this.name = name; }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
        public SkillDef skillDef;           // the variant chosen in the loadout
        internal int step;                  // where a stepped skill stands

        public EntityStateMachine stateMachine
        {
            get { return EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName); }
        }

        private void Awake()
        {
            if (!skillDef) skillDef = skillFamily.variants[skillFamily.defaultVariantIndex].skillDef;
        }

        // The loadout's part: the family's variant whose skill def has this name.
        public void SetVariant(string skillName)
        {
            skillDef = Array.Find(skillFamily.variants, v => v.skillDef.skillName == skillName).skillDef;
            step = 0;
        }

        // A press: the skill starts its state when the machine's current state lets it.
        public bool ExecuteIfReady()
        {
            var machine = stateMachine;
            // Unlike the game, stock and cooldown are not checked, so a press succeeds whenever
            // the current or queued state allows the skill's interrupt priority.
            if (!machine || !machine.CanInterruptState(skillDef.interruptPriority)) return false;
            skillDef.OnExecute(this);
            return true;
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType mainStateType;
        private EntityState nextState;

        public EntityState state { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        // Takes effect at the machine's next update.
        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() { SetNextState(mainStateType.Instantiate()); }

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            return (nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;
        }

        private void Awake() { SetState(mainStateType.Instantiate()); }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state.FixedUpdate();
        }

        private void Update()
        {
            if (nextState != null) SetState(nextState);
            state.Update();
        }

        private void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Any;

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot) { return activationState.Instantiate(); }

        public virtual void OnExecute(GenericSkill skillSlot) { skillSlot.stateMachine.SetNextState(InstantiateNextState(skillSlot)); }
    }

    public class SteppedSkillDef : SkillDef
    {
        public int stepCount = 2;

        public interface IStepSetter
        {
            void SetStep(int i);
        }

        protected override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = base.InstantiateNextState(skillSlot);
            if (state is IStepSetter setter) setter.SetStep(skillSlot.step);
            return state;
        }

        // Each press moves on one step, back to the first after the last.
        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            skillSlot.step = (skillSlot.step + 1) % stepCount;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants;
        public int defaultVariantIndex;

        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; }

        internal EntityState Instantiate() { return (EntityState)Activator.CreateInstance(stateType); }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        protected float age;
        protected float fixedAge;

        protected GameObject gameObject { get { return outer.gameObject; } }
        protected Transform transform { get { return outer.transform; } }
        protected bool isAuthority { get { return true; } }
        protected CharacterBody characterBody { get { return gameObject.GetComponent<CharacterBody>(); } }
        protected CharacterMotor characterMotor { get { return gameObject.GetComponent<CharacterMotor>(); } }
        protected CharacterDirection characterDirection { get { return gameObject.GetComponent<CharacterDirection>(); } }

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Any; }

        protected Transform GetModelTransform()
        {
            var locator = gameObject.GetComponent<ModelLocator>();
            return locator ? locator.modelTransform : null;
        }

        protected Animator GetModelAnimator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }

        protected void PlayAnimation(string layerName, string animationStateName)
        {
            var animator = GetModelAnimator();
            if (animator) animator.Play(animationStateName, animator.GetLayerIndex(layerName));
        }

        protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration)
        {
            var animator = GetModelAnimator();
            if (animator) animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, animator.GetLayerIndex(layerName));
        }
    }

    // The main state of a machine: it waits.
    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;
        protected float damageStat;
        protected float critStat;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!characterBody) return;
            attackSpeedStat = characterBody.attackSpeed;
            damageStat = characterBody.damage;
            critStat = characterBody.crit;
        }

        protected Ray GetAimRay()
        {
            var bank = gameObject.GetComponent<InputBankTest>();
            return new Ray(transform.position, bank ? bank.aimDirection : transform.forward);
        }

        // Aim mode and recoil move the camera, which the host does not have.
        protected void StartAimMode(float duration, bool snap) { }
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
    }

    public class BaseSkillState : BaseState { }
}

namespace EntityStates.Croco
{
    // Acrid's claw swipe: it keeps its step, lasts a short while, then hands back to main.
    public class Slash : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        public static float baseDuration = 0.5f;

        public int step { get; private set; }

        void SteppedSkillDef.IStepSetter.SetStep(int i) { step = i; }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= baseDuration / attackSpeedStat) outer.SetNextStateToMain();
        }
    }

    // A leap on the Body machine; it lasts until the machine is set to another state.
    public class BaseLeap : BaseState { }
}
