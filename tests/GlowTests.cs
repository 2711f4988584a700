/*
 * Checks the glow that the emotion controller puts on a suit's face materials: a key from the
 * settings toggles it, a local weapon use pulses it, and networking carries it to the other peer's
 * copy of the player. Each test builds a fresh scene through Game, adds a face whose materials
 * start with black emission, moves time forward with FrameDriver, and reads the emission colour
 * back with Game.Glow.
 */
using System;
using System.IO;
using System.Linq;
using EmotionController;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SuitPack.Tests
{
    public class GlowTests
    {
        /// <summary>
        /// The emission expected from a material named GlowMaterial50 once the glow is on;
        /// GlowMaterial00 is expected to give full white.
        /// </summary>
        private static readonly Color Half = new Color(0.5f, 0.5f, 0.5f);

        /// <summary>
        /// A face with all three blend shapes and one GlowMaterial00 material, so Game.Glow(face)
        /// reads white when the glow is on and black when it is off.
        /// </summary>
        private static SkinnedMeshRenderer GlowingFace(PlayerControllerB player) =>
            Game.Face(player, Game.FaceShapes, Game.Material("GlowMaterial00"));

        private static void Press(Key key)
        {
            // The key is pressed and then one frame is stepped, because the press is only seen by
            // code that runs on a frame.
            Keyboard.current.Press(key);
            FrameDriver.Step();
        }

        [Fact]
        public void GlowKeyTurnsTheGlowMaterialsOnAtTheirLevelAndOffAndTheSettingsFileNamesTheKey()
        {
            Game.NewScene();
            var player = Game.StartRound(Game.Player("Wanderer"))[0];
            // Two glow materials and a skin material, so the test can check that each glow
            // material gets its own level and that a material not named as a glow material is left
            // alone.
            var shared = new[] { Game.Material("GlowMaterial50"), Game.Material("GlowMaterial00"), Game.Material("Skin") };
            var face = Game.Face(player, Game.FaceShapes, shared);
            // A first frame lets the player's controllers pick up the face before any key is
            // pressed.
            FrameDriver.Step();

            Press(Key.L);
            // After the toggle the renderer is expected to hold per-renderer instances, named with
            // the usual Unity " (Instance)" suffix, rather than the shared materials.
            var instances = face.sharedMaterials;
            Assert.Equal(new[] { "GlowMaterial50 (Instance)", "GlowMaterial00 (Instance)", "Skin (Instance)" }, instances.Select(m => m.name));
            // Worked case: GlowMaterial50 gives 0.5 grey, GlowMaterial00 gives white, and Skin
            // stays black with its emissive keyword off.
            Assert.Equal(new[] { Half, Color.white, Color.black }, instances.Select(m => m.GetColor(Game.Emission)));
            Assert.Equal(new[] { true, true, false }, instances.Select(m => m.IsKeywordEnabled("_EMISSIVE_SIMPLE")));
            // The shared materials must stay black, so the glow never leaks to other renderers
            // that use the same assets.
            Assert.All(shared, m => Assert.Equal(Color.black, m.GetColor(Game.Emission)));

            // A second press of the same key turns every instance back to black and disables the
            // keyword.
            Press(Key.L);
            Assert.All(instances, m => Assert.Equal(Color.black, m.GetColor(Game.Emission)));
            Assert.All(instances, m => Assert.False(m.IsKeywordEnabled("_EMISSIVE_SIMPLE")));

            var config = Game.Plugins.OfType<EmotionControllerPlugin>().Single().Config;
            string original = File.ReadAllText(config.ConfigFilePath);
            try
            {
                // The settings file is rewritten and reloaded so the toggle key becomes K; after
                // this L must do nothing and K must toggle.
                File.WriteAllText(config.ConfigFilePath, original.Replace("ToggleKey = L", "ToggleKey = K"));
                config.Reload();
                Press(Key.L);
                // Index 1 is the GlowMaterial00 instance, whose on state is white.
                Assert.Equal(Color.black, Game.Glow(face, 1));
                Press(Key.K);
                Assert.Equal(Color.white, Game.Glow(face, 1));
            }
            finally
            {
                // The file and the loaded value are put back, because the plug-ins are loaded once
                // per run and later tests expect the key to be L.
                File.WriteAllText(config.ConfigFilePath, original);
                config.Reload();
            }
        }

        [Fact]
        public void LocalWeaponUseHoldsTheGlowForFiveSecondsThenFadesOverFive()
        {
            Game.NewScene();
            var player = Game.StartRound(Game.Player("Wanderer"))[0];
            var face = GlowingFace(player);
            var shovel = new GameObject("Shovel").AddComponent<Shovel>();
            var knife = new GameObject("Knife").AddComponent<KnifeItem>();
            var shotgun = new GameObject("Shotgun").AddComponent<ShotgunItem>();
            shovel.playerHeldBy = knife.playerHeldBy = shotgun.playerHeldBy = player;
            FrameDriver.Step();

            // Passing false gives a swing that goes through, which is expected to start a pulse.
            shovel.HitShovel(false);
            // Worked timing: the glow holds at white for 5 s, so at 4.9 s it is still full.
            FrameDriver.Run(4.9f);
            Assert.Equal(Color.white, Game.Glow(face));
            FrameDriver.Run(2.6f);
            // At 7.5 s the fade is 2.5 s into its 5 s, so the red channel is near half, within
            // 0.45 to 0.55.
            Assert.InRange(Game.Glow(face).r, 0.45f, 0.55f);
            FrameDriver.Run(2.6f);
            // At 10.1 s the 5 s hold and the 5 s fade are both over and the colour is black again.
            Assert.Equal(Color.black, Game.Glow(face));

            // The knife and the shotgun are each expected to give the same pulse: white on the
            // next frame and black after 10.1 s.
            foreach (Action use in new Action[] { () => knife.HitKnife(false), () => shotgun.ShootGun(Vector3.zero, Vector3.forward) })
            {
                use();
                FrameDriver.Step();
                Assert.Equal(Color.white, Game.Glow(face));
                FrameDriver.Run(10.1f);
                Assert.Equal(Color.black, Game.Glow(face));
            }
        }

        [Fact]
        public void CancelledSwingAnotherPlayersWeaponOrCombatModeOffGivesNoPulse()
        {
            Game.NewScene();
            var players = Game.StartRound(Game.Player("Wanderer"), Game.Player("Dori"));
            var face = GlowingFace(players[0]);
            var shovel = new GameObject("Shovel").AddComponent<Shovel>();
            var knife = new GameObject("Knife").AddComponent<KnifeItem>();
            shovel.playerHeldBy = players[0];
            knife.playerHeldBy = players[1];
            FrameDriver.Step();

            // Passing true gives a cancelled swing, which must not pulse.
            shovel.HitShovel(true);
            // The knife is held by the second player, so its hit is not a local weapon use and
            // must not light the first player's face.
            knife.HitKnife(false);
            FrameDriver.Step();
            Assert.Equal(Color.black, Game.Glow(face));

            // The setting is static and shared by the whole run, so the finally block puts it back
            // to true for later tests.
            EmotionControllerPlugin.CombatModeEnabledConfig.Value = false;
            try
            {
                shovel.HitShovel(false);
                FrameDriver.Step();
                Assert.Equal(Color.black, Game.Glow(face));
            }
            finally
            {
                EmotionControllerPlugin.CombatModeEnabledConfig.Value = true;
            }
        }

        [Fact]
        public void AnOwnersGlowReachesTheOtherPeersCopy()
        {
            var host = Game.NewScene();
            // A second NetworkManager in the same process acts as a client that is connected to
            // the host.
            var client = new GameObject("ClientNetworkManager").AddComponent<NetworkManager>();
            client.StartClient(host);
            // Each peer gets its own pair of player objects: A in the Wanderer suit and B in the
            // Layla suit.
            var copies = new[] { host, client }.Select(peer => new[] { Game.Player("Wanderer", "A"), Game.Player("Layla", "B") }).ToArray();
            // A round object is added without Game.StartRound, so no player list, voice module or
            // local player is set on it.
            new GameObject("StartOfRound").AddComponent<StartOfRound>();
            var faces = copies.Select(pair => pair.Select(GlowingFace).ToArray()).ToArray();
            foreach (var (peer, pair) in new[] { (host, copies[0]), (client, copies[1]) })
            {
                // On both peers A is owned by the host and B by the client, so each peer has one
                // object of its own and a copy of the other peer's player.
                pair[0].GetComponent<NetworkObject>().SpawnWithOwnership(host.LocalClientId, peer);
                pair[1].GetComponent<NetworkObject>().SpawnWithOwnership(client.LocalClientId, peer);
            }
            FrameDriver.Step();

            // One press is expected to turn on the glow of both owners, and each owner's glow must
            // then show on the other peer's copy.
            Press(Key.L);

            Assert.Equal(Color.white, Game.Glow(faces[1][0]));
            Assert.Equal(Color.white, Game.Glow(faces[0][1]));
        }

        [Fact]
        public void AClientThatSpawnsLaterAsksTheServerForTheGlow()
        {
            var host = Game.NewScene();
            var hostCopy = Game.StartRound(Game.Player("Wanderer"))[0];
            GlowingFace(hostCopy);
            FrameDriver.Step();
            // The host's player is already glowing before the client exists, so the client has to
            // ask for the current glow state instead of waiting for a change.
            Press(Key.L);

            var client = new GameObject("ClientNetworkManager").AddComponent<NetworkManager>();
            client.StartClient(host);
            var clientCopy = Game.Player("Wanderer");
            new GameObject("StartOfRound").AddComponent<StartOfRound>();
            var face = GlowingFace(clientCopy);
            // The client's copy is spawned after the toggle, owned by the host.
            clientCopy.GetComponent<NetworkObject>().SpawnWithOwnership(host.LocalClientId, client);
            FrameDriver.Step();

            // One frame after the spawn the copy already shows white, which can only come from the
            // server's answer.
            Assert.Equal(Color.white, Game.Glow(face));
        }
    }
}
