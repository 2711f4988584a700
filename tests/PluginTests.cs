/*
 * Checks the plug-in's set-up outside the face effects: the settings file and its defaults, the
 * patches that give each player its controllers, each suit's body replacement, scale, HUD and view
 * model, the registration of the glow network messages, and the camera lift at the terminal. Most
 * tests start a scene through Game, which loads the plug-ins once per run; the test of the facial
 * movements setting runs a separate program instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AR;
using EmotionController;
using GameNetcodeStuff;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SuitPack.Tests
{
    public class PluginTests
    {
        [Fact]
        public void NewSettingsFileGetsTheThreeSettingsWithTheirDefaults()
        {
            Game.NewScene();

            // The file lands in the temporary folder that Game sets as the config path before the
            // plug-ins load.
            string text = File.ReadAllText(Path.Combine(Game.ConfigFolder, EmotionControllerPlugin.PluginGuid + ".cfg"));
            Assert.Contains("ToggleKey = L", text);
            Assert.Contains("CombatModeEnabled = true", text);
            Assert.Contains("Facial Movements = true", text);
            Assert.Equal(Key.L, EmotionControllerPlugin.GlowToggleKeyConfig.Value);
        }

        [Fact]
        public void FacialMovementsOffIsReadAndNoPlayerGetsControllers()
        {
            // Patches stay for the whole process, so the start runs in a process of its own.
            string folder = Path.Combine(Game.ConfigFolder, "off");
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // The file holds only the Facial Movements setting; the output is expected to show the
            // other settings added with their defaults, such as ToggleKey = L.
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", EmotionControllerPlugin.PluginGuid + ".cfg"), "[Facial Movements]\nFacial Movements = false\n");
            // The program is run from beside the test assembly, with a working folder whose
            // BepInEx/config holds the prepared file.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true
            };

            using var process = Process.Start(start);
            // Output is read to the end before WaitForExit, so the child cannot block on a full
            // output pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Contains("Facial Movements = false", output);
            Assert.Contains("ToggleKey = L", output);
            Assert.Contains("Controllers on the player: none", output);
        }

        [Fact]
        public void EachSuitPutOnByNameGivesItsBodyReplacementAndModel()
        {
            Game.NewScene();
            var player = Game.Player(null);

            foreach (var (suit, type) in new[] { ("Wanderer", typeof(WANDERER)), ("Faruzan", typeof(FARUZAN)), ("Layla", typeof(LAYLA)), ("Dori", typeof(DORI)) })
            {
                // The same player changes suit each time; Assert.Single below shows that the old
                // body replacement is removed before the new one is added.
                ModelReplacementAPI.PutOnSuit(player, suit);

                var body = Assert.Single(player.GetComponents<BodyReplacementBase>());
                Assert.IsType(type, body);
                // The model is expected to be an instance of the suit's prefab, hence the usual
                // Unity "(Clone)" suffix.
                Assert.Equal(suit + "(Clone)", body.replacementModel.name);
            }
        }

        [Fact]
        public void GameNetworkManagerStartOrRoundAwakeGivesEachPlayerOneOfEachController()
        {
            Game.NewScene();
            var first = Game.Player("Wanderer");
            // A frame is stepped after the first player only, so the first player can get its
            // controllers on that frame and the round's Awake must still not give it a second set.
            FrameDriver.Step();
            var second = Game.Player("Dori");
            Game.StartRound(first, second);

            foreach (var player in new[] { first, second })
            {
                Assert.Single(player.GetComponents<EmotionController.EmotionController>());
                Assert.Single(player.GetComponents<HeadTrackController>());
            }
        }

        [Fact]
        public void ExistingEmotionControllerGetsThisAssemblysNamesMergedIn()
        {
            Game.NewScene();
            var player = Game.Player("Wanderer");
            var existing = player.gameObject.AddComponent<EmotionController.EmotionController>();
            // The list already holds "wanderer" in lower case, so a case-insensitive merge adds
            // only Layla, Faruzan and Dori after the existing names.
            existing.allowedModelNames = new List<string> { "wanderer", "Nahida" };
            // A null list is expected to come out empty instead of null.
            existing.nonBlinkingModelNames = null;

            Game.StartRound(player);

            Assert.Same(existing, Assert.Single(player.GetComponents<EmotionController.EmotionController>()));
            Assert.Equal(new[] { "wanderer", "Nahida", "Layla", "Faruzan", "Dori" }, existing.allowedModelNames);
            Assert.Empty(existing.nonBlinkingModelNames);
        }

        [Fact]
        public void GlowMessagesRegisterAtOnceWhenNetworkingIsUp()
        {
            Game.NewScene();

            var logs = Game.Logs(() => Game.StartRound(Game.Player("Wanderer")));

            // With a host already running, starting the round registers the messages straight away
            // for client 0.
            Assert.Contains("[EmotionController] Glow custom messages registered (client 0).", logs);
        }

        [Fact]
        public void WithoutNetworkingOneRunnerRegistersTheMessagesOnceTheHostStarts()
        {
            var host = Game.NewScene();
            // Without a NetworkManager the round cannot register the messages itself, so a runner
            // object is expected to wait for networking.
            UnityEngine.Object.DestroyImmediate(host.gameObject);
            // Runners left by earlier tests are counted first, so the check only looks for the one
            // added here.
            int runners = Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == "EC_RegistrationRunner");

            var logs = Game.Logs(() =>
            {
                new GameObject("StartOfRound").AddComponent<StartOfRound>();
                FrameDriver.Step();
                new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
                // The host starts one frame after the round, and for the next 0.3 s nothing is
                // logged.
                FrameDriver.Run(0.3f);
            });
            Assert.Equal(runners + 1, Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == "EC_RegistrationRunner"));
            Assert.Empty(logs);

            logs = Game.Logs(() => FrameDriver.Run(0.25f));
            // Worked timing: the single registration log comes after 0.3 s but within 0.55 s of
            // the host starting.
            Assert.Single(logs, "[EmotionController] Glow custom messages registered (client 0).");
        }

        [Fact]
        public void SuitSetsScaleHudAndViewModelAndTakingItOffRestoresThem()
        {
            Game.NewScene();
            var player = Game.Player(null);
            Transform hud = player.transform.Find("ScavengerModel/metarig/CameraContainer/MainCamera/HUDHelmetPosition");

            foreach (var (suit, scale, hudPosition) in new[]
            {
                ("Wanderer", 0.925f, new Vector3(0.01f, -0.058f, -0.063f)),
                ("Faruzan", 0.885f, new Vector3(0.01f, -0.060f, -0.063f)),
                ("Layla", 0.885f, new Vector3(0.01f, -0.060f, -0.063f)),
                ("Dori", 0.7f, new Vector3(0.01f, -0.075f, -0.093f))
            })
            {
                ModelReplacementAPI.PutOnSuit(player, suit);

                // Each suit sets its own player scale and HUD position, while the view model is
                // always scaled to 1.7.
                Assert.Equal(Vector3.one * scale, player.transform.localScale);
                Assert.Equal(hudPosition, hud.localPosition);
                Assert.Equal(Vector3.one * 1.7f, player.GetComponent<BodyReplacementBase>().replacementViewModel.transform.localScale);
            }

            ModelReplacementAPI.RemovePlayerModelReplacement(player);
            Assert.Equal(Vector3.one, player.transform.localScale);
            // Taking the suit off brings the scale back to one and the HUD back to a y of -0.048.
            Assert.Equal(new Vector3(0.01f, -0.048f, -0.063f), hud.localPosition);
        }

        [Fact]
        public void TerminalRaisesTheCameraForSmallerModelsAndLeavingResetsIt()
        {
            Game.NewScene();
            var player = Game.Player(null);
            // The terminal is expected to act on the local player, so it is set here without
            // starting a round.
            GameNetworkManager.Instance.localPlayerController = player;
            var terminal = new GameObject("Terminal").AddComponent<Terminal>();
            Transform camera = player.gameplayCamera.transform;

            foreach (var (suit, height) in new[] { ("Wanderer", new Vector3(0f, 0.15f, -0.1f)), ("Layla", new Vector3(0f, 0.25f, -0.1f)), ("Dori", new Vector3(0f, 0.85f, 0f)) })
            {
                ModelReplacementAPI.PutOnSuit(player, suit);
                terminal.BeginUsingTerminal();
                // Smaller models get a higher camera: 0.15 for Wanderer, 0.25 for Layla, 0.85 for
                // Dori.
                Assert.Equal(height, camera.localPosition);
                terminal.QuitTerminal();
                Assert.Equal(Vector3.zero, camera.localPosition);
            }

            ModelReplacementAPI.RemovePlayerModelReplacement(player);
            camera.localPosition = new Vector3(0f, 0.3f, 0f);
            // With no suit the terminal leaves the camera where it is, so the 0.3 set just before
            // is kept.
            terminal.BeginUsingTerminal();
            Assert.Equal(new Vector3(0f, 0.3f, 0f), camera.localPosition);
        }
    }
}
