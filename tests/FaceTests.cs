/*
 * Tests drive the face blend shapes of suit models frame by frame and read their weights back. A
 * helper counts blinks from the paired wink shapes. The tests cover blinking on an allowed model
 * and on the next suit's model, and models that skip blinking or sit outside the allow list. The
 * rest check mouth weights from local microphone input and from remote voice states.
 */
using Dissonance;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;

namespace SuitPack.Tests
{
    public class FaceTests
    {
        /// <summary>A suit whose model is not in the allow list.</summary>
        private class NAHIDA : BodyReplacementBase
        {
            /// <summary>
            /// Builds a bare object named Nahida, which the second test expects to get neither
            /// blinks nor mouth movement.
            /// </summary>
            protected override GameObject LoadAssetsAndReturnModel() => new GameObject("Nahida");
        }

        /// <summary>
        /// Steps 60 frames per simulated second and counts each move into a fully closed left eye;
        /// weights 0, 50, 100, 100, 60, 0, 100 count as two blinks, since the closed flag clears
        /// only at exactly 0.
        /// </summary>
        private static int CountBlinks(SkinnedMeshRenderer face, float seconds)
        {
            int blinks = 0;
            bool closed = false;
            for (float t = 0f; t < seconds; t += 1f / 60f)
            {
                FrameDriver.Step();
                float left = Game.Weight(face, "Eye_WinkB_L");
                // Both eyes must carry the same weight on every frame.
                Assert.Equal(left, Game.Weight(face, "Eye_WinkB_R"));
                if (!closed && left == 100f) blinks++;
                if (left == 100f) closed = true;
                if (left == 0f) closed = false;
            }
            return blinks;
        }

        [Fact]
        public void AllowedModelBlinksWithBothShapesAgainAndTheNextSuitsModelIsBound()
        {
            Game.NewScene();
            var player = Game.StartRound(Game.Player("Wanderer"))[0];
            var face = Game.Face(player, Game.FaceShapes);

            Assert.True(CountBlinks(face, 13f) >= 2);

            ModelReplacementAPI.PutOnSuit(player, "Layla");
            // The face is fetched again because the new suit brings its own model.
            var nextFace = Game.Face(player, Game.FaceShapes);
            Assert.True(CountBlinks(nextFace, 7f) >= 1);
        }

        [Fact]
        public void NonBlinkingModelStillMovesItsMouthAndAModelOutsideTheAllowListGetsNothing()
        {
            Game.NewScene();
            var player = Game.StartRound(Game.Player("Wanderer"))[0];
            // The name is added in lower case, so the match does not depend on the player's
            // capitalised name.
            player.GetComponent<EmotionController.EmotionController>().nonBlinkingModelNames.Add("wanderer");
            var face = Game.Face(player, Game.FaceShapes);
            StartOfRound.Instance.voiceChatModule.MicrophoneHears(0.06f);

            Assert.Equal(0, CountBlinks(face, 7f));
            Assert.Equal(100f, Game.Weight(face, "Mouth_A01"), 2);

            // The microphone level set above stays in place, so the zero mouth weight comes from
            // the model, not from silence.
            ModelReplacementAPI.SetPlayerModelReplacement(player, typeof(NAHIDA));
            var otherFace = Game.Face(player, Game.FaceShapes);
            Assert.Equal(0, CountBlinks(otherFace, 7f));
            Assert.Equal(0f, Game.Weight(otherFace, "Mouth_A01"));
        }

        [Fact]
        public void LocalMouthFollowsTheMicrophoneAboveTheNoiseFloor()
        {
            Game.NewScene();
            var player = Game.StartRound(Game.Player("Wanderer"))[0];
            var face = Game.Face(player, Game.FaceShapes);
            var voice = StartOfRound.Instance.voiceChatModule;

            // The 0.2 seconds run after each input lets the weight settle before it is read.
            voice.MicrophoneHears(0.01f, -0.06f, 0.03f);
            FrameDriver.Run(0.2f);
            Assert.Equal(100f, Game.Weight(face, "Mouth_A01"), 2);

            // A steady 0.02 must leave the mouth shut.
            voice.MicrophoneHears(0.02f);
            FrameDriver.Run(0.2f);
            Assert.Equal(0f, Game.Weight(face, "Mouth_A01"));
        }

        [Fact]
        public void RemoteMouthFollowsItsVoiceStateOrTheOneItsNameFinds()
        {
            Game.NewScene();
            var players = Game.StartRound(Game.Player("Wanderer"), Game.Player("Faruzan", "Ann"), Game.Player("Layla", "Bob"));
            // One remote player has its voice state set directly, while Bob's state can be found
            // only by name in the voice module.
            players[1].voicePlayerState = new VoicePlayerState("Ann") { Amplitude = 0.06f };
            StartOfRound.Instance.voiceChatModule.Players.Add(new VoicePlayerState("Bob") { Amplitude = 0.06f });
            var faces = new[] { Game.Face(players[0], Game.FaceShapes), Game.Face(players[1], Game.FaceShapes), Game.Face(players[2], Game.FaceShapes) };

            FrameDriver.Run(0.2f);

            Assert.Equal(0f, Game.Weight(faces[0], "Mouth_A01"));
            Assert.Equal(100f, Game.Weight(faces[1], "Mouth_A01"), 2);
            Assert.Equal(100f, Game.Weight(faces[2], "Mouth_A01"), 2);
        }
    }
}
