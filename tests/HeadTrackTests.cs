/*
 * Checks the head tracking the plug-in adds to a suit's rig: the order in which the head turns
 * toward nearby enemies, talkers, items and buttons, the targets it skips, the limits on head and
 * eye rotation, and the per-model options. Rig builds a head with two eyes on the local player's
 * model, Around places targets relative to that head, and the helpers at the end turn a bone's
 * local rotation into yaw, pitch and eye angles.
 */
using System;
using System.Linq;
using Dissonance;
using EmotionController;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace SuitPack.Tests
{
    public class HeadTrackTests
    {
        /// <summary>
        /// Set by Rig and used by Around, so Rig must run before any position is computed from the
        /// head.
        /// </summary>
        private Transform _head;
        private Transform _leftEye;

        /// <summary>Builds the rig onto the local player's suit model; the player stands at the origin facing +z.</summary>
        private PlayerControllerB Rig(string suit, params PlayerControllerB[] others)
        {
            var player = Game.StartRound(new[] { Game.Player(suit) }.Concat(others).ToArray())[0];
            var model = Game.Model(player).transform;
            // The full bone path is built because the tracking is expected to find the head by
            // this chain of names.
            _head = Game.Bone(model, "Armature/Hips/Spine/Chest/Upper Chest/Neck/Head");
            // Lifting the armature puts the head 1.6 m above the player, who stands at the origin.
            model.Find("Armature").localPosition = new Vector3(0f, 1.6f, 0f);
            _leftEye = Game.Bone(_head, "Left Eye");
            _leftEye.localPosition = new Vector3(-0.03f, 0.05f, 0.08f);
            Game.Bone(_head, "Right Eye").localPosition = new Vector3(0.03f, 0.05f, 0.08f);
            return player;
        }

        private Vector3 Around(float yaw, float distance, float rise = 0f) =>
            _head.position + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * distance + Vector3.up * rise;

        private static T Target<T>(string layer, Vector3 position) where T : Component
        {
            // The layer is set by name because targets are expected to be told apart by their
            // layer: Enemies, Props or InteractableObject.
            var go = new GameObject(typeof(T).Name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = position;
            go.AddComponent<Collider>();
            return go.AddComponent<T>();
        }

        private static EnemyAI Enemy(Vector3 position)
        {
            var enemy = Target<EnemyAI>("Enemies", position);
            // The collision component points back to the enemy, so something that finds the
            // collider can reach the EnemyAI.
            enemy.gameObject.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
            return enemy;
        }

        private static PlayerControllerB Talker(Vector3 position)
        {
            var talker = Game.Player(null, "Ann");
            talker.transform.position = position;
            // A non-zero amplitude makes this player count as talking; setting it to 0 makes the
            // talker fall silent.
            talker.voicePlayerState = new VoicePlayerState("Ann") { Amplitude = 0.06f };
            return talker;
        }

        private static Vector3 Forward(Transform bone) => bone.localRotation * Vector3.forward;
        /// <summary>
        /// Yaw is measured from +z toward +x, so a target placed with Around(30f, ...) reads as 30.
        /// </summary>
        private static float Yaw(Transform bone) => Mathf.Atan2(Forward(bone).x, Forward(bone).z) * Mathf.Rad2Deg;
        /// <summary>
        /// Pitch is positive when the bone's forward points up and negative when it points down.
        /// </summary>
        private static float Pitch(Transform bone) => (float)Math.Asin(Forward(bone).y) * Mathf.Rad2Deg;
        /// <summary>
        /// The eye's angle away from straight ahead, whatever its direction.
        /// </summary>
        private static float EyeTurn(Transform eye) => Vector3.Angle(Vector3.forward, Forward(eye));

        [Fact]
        public void HeadTurnsToEnemyThenTalkerThenItemThenButtonAndGlancesAreRemembered()
        {
            Game.NewScene();
            // The talker is made at the origin and moved after Rig, because Around needs the head
            // that only Rig creates, while the talker must already be passed to the round.
            var talker = Talker(Vector3.zero);
            Rig("Wanderer", talker);
            talker.transform.position = Around(-30f, 4f);
            var enemy = Enemy(Around(30f, 5f));
            Target<GrabbableObject>("Props", Around(15f, 3f));
            Target<InteractTrigger>("InteractableObject", Around(-15f, 3f));

            // The enemy at 30° is chosen over the talker, the item and the button.
            FrameDriver.Run(2f);
            Assert.Equal(30f, Yaw(_head), 0.5f);

            enemy.isEnemyDead = true;
            FrameDriver.Run(2f);
            Assert.Equal(-30f, Yaw(_head), 0.5f);

            // Once the talker falls silent the head is expected to stay on it for at least 2.9 s,
            // then glance at the item at 15°, then at the button at -15°, and then come back to
            // straight ahead with the eyes centred.
            talker.voicePlayerState.Amplitude = 0f;
            FrameDriver.Run(2.9f);
            Assert.Equal(-30f, Yaw(_head), 0.5f);
            FrameDriver.Run(2.3f);
            Assert.Equal(15f, Yaw(_head), 0.5f);
            FrameDriver.Run(2.3f);
            Assert.Equal(-15f, Yaw(_head), 0.5f);
            FrameDriver.Run(3f);
            Assert.Equal(0f, Yaw(_head), 0.5f);
            Assert.Equal(0f, EyeTurn(_leftEye), 0.5f);
            // After a further 56 s the item at 15° is looked at again.
            FrameDriver.Run(56f);
            Assert.Equal(15f, Yaw(_head), 0.5f);
        }

        [Fact]
        public void DeadBehindOrDistantTargetsAndHeldOrPocketedItemsAreIgnored()
        {
            Game.NewScene();
            var talker = Talker(Vector3.zero);
            Rig("Wanderer", talker);
            // At 7 m the talker is also passed over, since the head is expected to end on the
            // button.
            talker.transform.position = Around(10f, 7f);
            Enemy(Around(20f, 3f)).isEnemyDead = true;
            Enemy(Around(180f, 3f));
            Enemy(Around(20f, 12f));
            Target<GrabbableObject>("Props", Around(20f, 2f)).isHeld = true;
            Target<GrabbableObject>("Props", Around(25f, 2f)).isPocketed = true;
            Target<InteractTrigger>("InteractableObject", Around(-20f, 3f));

            // Out of all the targets, only the button at -20° is expected to be looked at.
            FrameDriver.Run(2f);

            Assert.Equal(-20f, Yaw(_head), 0.5f);
        }

        [Fact]
        public void HeadYawAndPitchAreClampedAndTheEyesStayInTheirCone()
        {
            Game.NewScene();
            Rig("Wanderer");
            // The enemy is 0.6 m ahead at ground level, far below the 1.6 m head, so the head
            // wants to look steeply down.
            var enemy = Enemy(new Vector3(0f, 0f, 0.6f));

            FrameDriver.Run(2f);
            // Worked case: the head stops at 25° down and the left eye turns a further 25°.
            Assert.Equal(-25f, Pitch(_head), 0.5f);
            Assert.Equal(25f, EyeTurn(_leftEye), 0.5f);

            enemy.transform.position = Around(50f, 4f);
            FrameDriver.Run(2f);
            // The target is at 50°, but the head stops at 40°.
            Assert.Equal(40f, Yaw(_head), 0.5f);

            enemy.transform.position = Around(0f, 3f, 2f);
            FrameDriver.Run(2f);
            // A target 2 m higher at 3 m lies about 33.7° up, but the head stops at 18°.
            Assert.Equal(18f, Pitch(_head), 0.5f);
        }

        [Fact]
        public void ChildModelLooksFurtherUpAndAModelWithoutEyeTrackingTurnsItsHeadOnly()
        {
            Game.NewScene();
            var player = Rig("Dori");
            // Adding the model to this list is expected to leave the eyes centred while the head
            // still turns.
            player.GetComponent<HeadTrackController>().nonEyeTrackingModelNames.Add("Dori");
            Enemy(Around(0f, 3f));

            FrameDriver.Run(2f);

            // The enemy is level with the head, yet this model is expected to look 15° up.
            Assert.Equal(15f, Pitch(_head), 0.5f);
            Assert.Equal(0f, EyeTurn(_leftEye), 0.5f);
        }
    }
}
