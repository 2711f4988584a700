// Stand-in for the game's own assembly: the classes and fields the plug-in reads, weapon methods that
// record their holder as the game does, and the player object as the game lays it out.
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public Camera gameplayCamera;
        public VoicePlayerState voicePlayerState;

        /// <summary>
        /// Builds a player object as the game lays it out: PlayerControllerB, NetworkObject, and
        /// ScavengerModel/metarig/CameraContainer/MainCamera (the gameplay camera)/HUDHelmetPosition.
        /// </summary>
        public static PlayerControllerB CreatePlayerObject(string username)
        {
            var root = new GameObject("Player");
            root.layer = LayerMask.NameToLayer("Player");
            Transform parent = root.transform;
            foreach (var part in new[] { "ScavengerModel", "metarig", "CameraContainer", "MainCamera", "HUDHelmetPosition" })
            {
                var child = new GameObject(part).transform;
                child.SetParent(parent, false);
                parent = child;
            }
            parent.localPosition = new Vector3(0.01f, -0.048f, -0.063f);
            root.AddComponent<NetworkObject>();
            var player = root.AddComponent<PlayerControllerB>();
            player.playerUsername = username;
            player.isPlayerControlled = true;
            player.gameplayCamera = parent.parent.gameObject.AddComponent<Camera>();
            return player;
        }
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public DissonanceComms voiceChatModule;
    public PlayerControllerB[] allPlayerScripts;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

public class Terminal : NetworkBehaviour
{
    /// <summary>
    /// Both bodies are empty in this stub, so calling them changes nothing unless a patch on them
    /// does; the game's Terminal does its own work in them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginUsingTerminal()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitTerminal()
    {
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isHeld;
    public bool isPocketed;
    public PlayerControllerB playerHeldBy;
}

public class Shovel : GrabbableObject
{
    private PlayerControllerB previousPlayerHeldBy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitShovel(bool cancel = false)
    {
        previousPlayerHeldBy = playerHeldBy;
    }
}

public class KnifeItem : GrabbableObject
{
    public PlayerControllerB previousPlayerHeldBy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitKnife(bool cancel = false)
    {
        previousPlayerHeldBy = playerHeldBy;
    }
}

public class ShotgunItem : GrabbableObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward)
    {
    }
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
}

public class InteractTrigger : NetworkBehaviour
{
}
