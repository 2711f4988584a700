using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Dissonance;
using EmotionController;
using GameNetcodeStuff;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuitPack.Tests
{
    /// <summary>
    /// The host's part for the tests: the plug-ins are loaded once per run (a patch applied twice would
    /// run twice), and each test starts a new scene with a networking host and the game's managers.
    /// </summary>
    internal static class Game
    {
        public const string Emission = "_Emissive_Color";
        public static readonly string[] FaceShapes = { "Eye_WinkB_L", "Eye_WinkB_R", "Mouth_A01" };
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "suitpack-tests-" + Guid.NewGuid().ToString("N"));
        private static List<BaseUnityPlugin> _plugins;

        public static List<BaseUnityPlugin> Plugins
        {
            get
            {
                if (_plugins == null)
                {
                    Paths.ConfigPath = ConfigFolder;
                    _plugins = Chainloader.LoadPlugins(typeof(EmotionControllerPlugin).Assembly);
                }
                return _plugins;
            }
        }

        public static NetworkManager NewScene()
        {
            _ = Plugins;
            SceneManager.LoadScene("Test");
            var host = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            host.StartHost();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            return host;
        }

        public static PlayerControllerB Player(string suit, string name = "Player")
        {
            var player = PlayerControllerB.CreatePlayerObject(name);
            if (suit != null) ModelReplacementAPI.PutOnSuit(player, suit);
            return player;
        }

        /// <summary>
        /// The round starts (its Awake gives the players their controllers) with the first player as the
        /// local one; then each player is spawned on the host, player i owned by client i.
        /// </summary>
        public static PlayerControllerB[] StartRound(params PlayerControllerB[] players)
        {
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.voiceChatModule = new GameObject("Voice").AddComponent<DissonanceComms>();
            round.allPlayerScripts = players;
            GameNetworkManager.Instance.localPlayerController = players[0];
            for (int i = 0; i < players.Length; i++)
            {
                players[i].GetComponent<NetworkObject>().SpawnWithOwnership((ulong)i);
            }
            return players;
        }

        public static GameObject Model(PlayerControllerB player) => player.GetComponent<BodyReplacementBase>().replacementModel;

        /// <summary>Builds the model's face onto the suit's model instance: a renderer with these shapes and materials.</summary>
        public static SkinnedMeshRenderer Face(PlayerControllerB player, string[] shapes, params Material[] materials)
        {
            var renderer = Bone(Model(player).transform, "Body").gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = new Mesh();
            foreach (var shape in shapes)
            {
                renderer.sharedMesh.AddBlendShapeFrame(shape, 100f, null, null, null);
            }
            renderer.sharedMaterials = materials;
            return renderer;
        }

        public static float Weight(SkinnedMeshRenderer face, string shape) =>
            face.GetBlendShapeWeight(Enumerable.Range(0, face.sharedMesh.blendShapeCount).First(i => face.sharedMesh.GetBlendShapeName(i) == shape));

        public static Material Material(string name)
        {
            var material = new Material { name = name };
            material.SetColor(Emission, Color.black);
            return material;
        }

        public static Color Glow(SkinnedMeshRenderer face, int index = 0) => face.sharedMaterials[index].GetColor(Emission);

        /// <summary>Makes the chain of child objects named by the path and returns the last.</summary>
        public static Transform Bone(Transform parent, string path)
        {
            foreach (var part in path.Split('/'))
            {
                var child = parent.Find(part) ?? new GameObject(part).transform;
                child.SetParent(parent, false);
                parent = child;
            }
            return parent;
        }

        public static List<string> Logs(Action action)
        {
            var logs = new List<string>();
            Application.LogCallback onLog = (message, stackTrace, type) => logs.Add(message);
            Application.logMessageReceived += onLog;
            try
            {
                action();
            }
            finally
            {
                Application.logMessageReceived -= onLog;
            }
            return logs;
        }
    }
}
