// The start: does the host's part and no more. It loads the plug-ins as the mod loader does, sets up
// the game's scene on the stand-ins, puts the Wanderer suit on the local player, runs some frames, uses
// the terminal, and prints what the plug-ins did.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Dissonance;
using GameNetcodeStuff;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;

var plugins = Chainloader.LoadPlugins(typeof(EmotionController.EmotionControllerPlugin).Assembly);
Console.WriteLine($"Plug-ins loaded: {string.Join(", ", plugins.Select(p => p.GetType().Name))}");

var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
network.StartHost();
var player = PlayerControllerB.CreatePlayerObject("Player #0");
var gameNetworkManager = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
gameNetworkManager.localPlayerController = player;
var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
round.voiceChatModule = new GameObject("Voice").AddComponent<DissonanceComms>();
round.allPlayerScripts = new[] { player };
var terminal = new GameObject("Terminal").AddComponent<Terminal>();
player.GetComponent<NetworkObject>().SpawnWithOwnership(NetworkManager.ServerClientId);

ModelReplacementAPI.PutOnSuit(player, "Wanderer");
FrameDriver.Run(1f);

string settingsFile = plugins[0].Config.ConfigFilePath;
Console.WriteLine($"Settings file {settingsFile}:");
Console.WriteLine(File.ReadAllText(settingsFile));
var controllers = player.GetComponents<MonoBehaviour>()
    .Where(c => c is EmotionController.EmotionController || c is EmotionController.HeadTrackController)
    .Select(c => c.GetType().Name)
    .ToList();
Console.WriteLine($"Controllers on the player: {(controllers.Count == 0 ? "none" : string.Join(", ", controllers))}");
var body = player.GetComponent<BodyReplacementBase>();
Console.WriteLine($"Suit: {body.GetType().Name}, model {body.replacementModel.name}");
Console.WriteLine($"Player scale: {player.transform.localScale}");

Transform camera = player.gameplayCamera.transform;
terminal.BeginUsingTerminal();
Console.WriteLine($"Camera at the terminal: {camera.localPosition}");
terminal.QuitTerminal();
Console.WriteLine($"Camera after leaving it: {camera.localPosition}");
