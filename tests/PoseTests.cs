/*
 * Tests for the slam's arm and finger pose and its claw trails, checked against bone positions and
 * cast timing. AssertArmsAlong maps a target given as (forward, up, right) onto Acrid's axes,
 * mirrors it for each side and compares it with the upper-to-lower arm bone direction.
 * AssertFingersCurled measures the angle at the middle joint of each finger. The pose test checks
 * only frames where the pose is fully weighted. The trail test records when the trails appear,
 * stop emitting and are destroyed.
 */
using System;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace AcridSlam.Tests
{
    public class PoseTests : Host
    {
        // Acrid faces +z with its right along +x; a target is (forward, up, right), mirrored by side.
        private static void AssertArmsAlong(AcridSlamPose pose, Vector3 target)
        {
            // Side -1 is the left arm and +1 the right, so only the sideways part flips: a target
            // of (1, 0, 0.5) becomes (0.5, 0, 1) on the right and (-0.5, 0, 1) on the left before
            // normalising.
            foreach (var side in new[] { -1f, 1f })
            {
                string s = side < 0f ? "l" : "r";
                var upper = pose.FindChild("upper_arm." + s).position;
                Near(new Vector3(target.z * side, target.y, target.x).normalized,
                     (pose.FindChild("lower_arm." + s).position - upper).normalized);
            }
        }

        private static void AssertFingersCurled(AcridSlamPose pose)
        {
            foreach (var s in new[] { "l", "r" })
                for (int f = 1; f <= 3; f++)
                {
                    Vector3 a = pose.FindChild("finger" + f + ".1." + s).position, b = pose.FindChild("finger" + f + ".2." + s).position,
                            c = pose.FindChild("finger" + f + ".3." + s).position;
                    // The angle between consecutive segments gives the bend: 0° for a straight
                    // finger, and 90° when the two unit vectors have a dot product of 0.
                    float bend = (float)Math.Acos(Vector3.Dot((b - a).normalized, (c - b).normalized)) * Mathf.Rad2Deg;
                    Assert.InRange(bend, 60f, 120f);
                }
        }

        [Fact]
        public void TheArmsHoldRaisedThenSlamWithFistsClenched()
        {
            var acrid = SpawnAcrid();
            var model = acrid.GetComponent<ModelLocator>().modelTransform;
            int held = 0, slammed = 0;

            Slam(acrid, () =>
            {
                var pose = model.GetComponent<AcridSlamPose>();
                // Frames where the pose is blending in or out are skipped, since the bones then
                // sit between the animation and the target.
                if (!pose || !pose.active || pose.weight < 1f) return;
                // slamT 0 is the raised hold and 1 the slam; frames in between are skipped, so
                // fingers are checked only during the two holds.
                if (pose.slamT == 0f) { AssertArmsAlong(pose, AcridSlamPose.raisedUpper); held++; }
                else if (pose.slamT == 1f) { AssertArmsAlong(pose, AcridSlamPose.slamUpper); slammed++; }
                else return;
                AssertFingersCurled(pose);
            });

            // Each holds over several frames, so the corrections must not pile up.
            Assert.True(held > 1 && slammed > 1);
            // Once the cast ends, the pose must be switched off and fully unweighted.
            var after = model.GetComponent<AcridSlamPose>();
            Assert.False(after.active);
            Assert.Equal(0f, after.weight);
        }

        [Fact]
        public void ClawTrailsRunFromTheDownswingToJustAfterTheImpact()
        {
            var acrid = SpawnAcrid();
            var weapon = Weapon(acrid);
            // 0.9 s is the cast length at an attack speed of 1, the value SlamTests divides by
            // attack speed.
            float duration = 0.9f, start = 0f;
            float? shown = null, stopped = null, gone = null;
            TrailRenderer[] trails = null;
            StartSlam(acrid);
            start = Time.time;
            var pose = acrid.GetComponent<ModelLocator>().modelTransform.GetComponent<AcridSlamPose>();

            Engine.RunUntil(() =>
            {
                float t = Time.time - start;
                // A trail counts as shown on the first frame a child appears under the left hand
                // muzzle.
                if (trails == null && pose.FindChild("MuzzleHandL").childCount > 0)
                {
                    shown = t;
                    trails = new[] { "MuzzleHandL", "MuzzleHandR" }.Select(n => pose.FindChild(n).GetChild(0).GetComponent<TrailRenderer>()).ToArray();
                }
                if (trails != null && stopped == null && !trails[0].emitting) stopped = t;
                // Destroyed Unity objects compare as false, so this records the frame both trails
                // are gone.
                if (trails != null && gone == null && !trails[0] && !trails[1]) gone = t;
                return weapon.state is Idle;
            });

            float frame = Time.fixedDeltaTime;
            // With duration 0.9, trails must appear between 0.342 s and one fixed step later.
            Assert.InRange(shown.Value, 0.38f * duration, 0.38f * duration + frame);
            // Emission must stop at 56% of the cast, 0.504 s, the same point as the impact.
            Assert.InRange(stopped.Value, 0.56f * duration, 0.56f * duration + frame);
            // Trails linger 0.38 s after emission stops, whatever the cast length.
            Assert.InRange(gone.Value - stopped.Value, 0.38f - 1e-4f, 0.38f + frame);
            var material = trails[0].sharedMaterial;
            Assert.Equal(AcridSlamState.trailColor, material.GetColor("_TintColor"));
            // The trail width tapers from 0.45 at its first key to 0 at its second.
            Assert.Equal(0.45f, trails[0].widthCurve.keys[0].value);
            Assert.Equal(0f, trails[0].widthCurve.keys[1].value);
            // The tinted copy goes with the trails, not one left behind per cast.
            Assert.False(material);
        }
    }
}
