/*
 * Checks what loading the plugin does to the game: Acrid's primary skill family gains a Crushing
 * Slam variant, the default skill stays unchanged, and new states, skill defs and a scaled ground
 * crack effect are registered. It also checks that loading carries on when assets are missing.
 * Host's constructor clears the scene and loads the plugin if no crack effect exists yet.
 * LoadPlugin returns the console output, so tests assert on log text. The failure tests replace
 * Addressables.ResourceLocators and restore them in finally blocks, because later tests resolve
 * the body prefab through those catalogs.
 */
using System.Linq;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using Xunit;

namespace AcridSlam.Tests
{
    public class PluginTests : Host
    {
        [Fact]
        public void LoadingAddsTheCrushingSlamVariant()
        {
            // The constructor may already have loaded the plugin, so these values are read just
            // before this test's own load. The assertions then check that one more load appends
            // exactly one variant, at index count.
            var family = BodyPrefab.GetComponent<SkillLocator>().primary.skillFamily;
            int count = family.variants.Length, defaultIndex = family.defaultVariantIndex;
            var source = (SteppedSkillDef)family.variants[defaultIndex].skillDef;

            Assert.Contains("AcridSlam 1.0.0 loaded", LoadPlugin());

            Assert.Equal("Crushing Slam", LanguageAPI.tokens["ACRIDSLAM_PRIMARY_NAME"]);
            Assert.Contains("360% damage", LanguageAPI.tokens["ACRIDSLAM_PRIMARY_DESC"]);
            Assert.Equal(count + 1, family.variants.Length);
            var added = (SteppedSkillDef)family.variants[count].skillDef;
            Assert.Equal("AcridSlamPrimary", added.name);
            Assert.Equal("AcridSlamPrimary", added.skillName);
            Assert.Equal("ACRIDSLAM_PRIMARY_NAME", added.skillNameToken);
            Assert.Equal("ACRIDSLAM_PRIMARY_DESC", added.skillDescriptionToken);
            Assert.Empty(added.keywordTokens);
            Assert.Equal(typeof(AcridComboState), added.activationState.stateType);
            Assert.Equal(source.stepCount, added.stepCount);
            // The default choice and the source skill are left as they were.
            Assert.Equal(defaultIndex, family.defaultVariantIndex);
            Assert.Same(source, family.variants[defaultIndex].skillDef);
            Assert.Equal("CROCO_PRIMARY_NAME", source.skillNameToken);
            Assert.NotEmpty(source.keywordTokens);
            Assert.Contains(typeof(AcridComboState), ContentAddition.entityStates);
            Assert.Contains(typeof(AcridSlamState), ContentAddition.entityStates);
            Assert.Contains(added, ContentAddition.skillDefs);
        }

        [Fact]
        public void WithoutTheBodyPrefabSetupFailsAndLoadingGoesOn()
        {
            var catalogs = Addressables.ResourceLocators.ToList();
            // With no locators at all, BodyKey cannot resolve, so setup fails at its first lookup.
            Addressables.ResourceLocators.Clear();
            try
            {
                string log = LoadPlugin();
                Assert.Contains("Setup failed: ", log);
                // No "loaded" line shows that the failure stops the load message from being
                // logged.
                Assert.DoesNotContain("loaded", log);
            }
            finally { Addressables.ResourceLocators.AddRange(catalogs); }
        }

        [Fact]
        public void TheCrackEffectIsAScaledCopyThatFollowsItsHierarchy()
        {
            LoadPlugin();
            var fx = AcridSlamPlugin.CrackEffect;
            var source = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Enforcer/enforcerLeapImpact.prefab").WaitForCompletion();

            Assert.Equal("AcridSlamGroundCrack", fx.name);
            Assert.False(fx.activeInHierarchy);
            Assert.True(AcridSlamPlugin.CrackRegistered);
            Assert.Contains(fx, ContentAddition.effects);
            // This pins the source scale so the ratio is concrete: 1.5 × 0.4 gives a copy scale of
            // 0.6.
            Assert.Equal(1.5f, source.transform.localScale.x);
            Near(source.transform.localScale * 0.4f, fx.transform.localScale);
            var copies = fx.GetComponentsInChildren<ParticleSystem>(true);
            Assert.Equal(2, copies.Length);
            // Hierarchy mode makes the copies' particles follow the reduced transform scale. The
            // source prefab keeping Local proves the copy did not change it.
            Assert.All(copies, ps => Assert.Equal(ParticleSystemScalingMode.Hierarchy, ps.main.scalingMode));
            Assert.All(source.GetComponentsInChildren<ParticleSystem>(true),
                       ps => Assert.Equal(ParticleSystemScalingMode.Local, ps.main.scalingMode));
        }

        [Fact]
        public void AMissingCrackEffectIsWarnedAndLoadingGoesOn()
        {
            // The prefab is fetched before the catalogs are cleared so the one-key map below can
            // still return it.
            var body = BodyPrefab;
            var catalogs = Addressables.ResourceLocators.ToList();
            // Only the body key resolves here, so setup gets past the body and misses only the
            // crack effect.
            var bodyOnly = new ResourceLocationMap();
            bodyOnly.Add(BodyKey, () => body);
            Addressables.ResourceLocators.Clear();
            Addressables.ResourceLocators.Add(bodyOnly);
            try
            {
                string log = LoadPlugin();
                Assert.Contains("Ground crack effect not found: EnforcerLeapImpact", log);
                Assert.Contains("AcridSlam 1.0.0 loaded", log);
            }
            finally
            {
                // The one-key map has to be cleared first, or it would stay ahead of the restored
                // catalogs.
                Addressables.ResourceLocators.Clear();
                Addressables.ResourceLocators.AddRange(catalogs);
            }
        }
    }
}
