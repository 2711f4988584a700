/*
 * Adjusts how players with certain replacement models are sized and viewed, through Harmony
 * postfixes on the model replacement API and on the terminal. When a replacement is set, the
 * player object is shrunk, its helmet HUD anchor is moved and its view model is enlarged,
 * depending on which replacement component the player carries. Removing the replacement restores
 * scale 1 and the default anchor. Entering the terminal reads that scale back as a marker of the
 * model and lifts the main camera, and leaving the terminal returns the camera to its local
 * origin.
 */
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace AR
{
    /// <summary>
    /// Identifies the plugin to BepInEx, which creates this component and calls Awake once at load.
    /// </summary>
    [BepInPlugin("ModelReplacementCameraVisualsSumeruSuits3", "Jallania.SumeruSuitsVol3", "2.0.0")]
    public class CameraVisuals : BaseUnityPlugin
    {
        private readonly Harmony harmony = new Harmony("CameraVisualsSumeruSuits3");

        private static CameraVisuals Instance;

        public static Vector3 baseSize;
        /// <summary>
        /// Set in Awake; the replacement postfix logs through it when the camera container is
        /// missing.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource mls;

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            mls = this.Logger;

            // Applies the postfixes declared by the attributes on this class's static methods.
            harmony.PatchAll(typeof(CameraVisuals));

            mls.LogInfo("CAMERA HEIGHTS LOADED");
        }

        /// <summary>
        /// Runs after SetPlayerModelReplacement and receives the same player argument.
        /// </summary>
        [HarmonyPatch(typeof(ModelReplacementAPI), nameof(ModelReplacementAPI.SetPlayerModelReplacement))]
        [HarmonyPostfix]
        public static void DetectCamera(PlayerControllerB player)
        {
            var replacementModel = player.gameObject;

            Transform childTransform = replacementModel.transform.Find("ScavengerModel")
                                            .Find("metarig")
                                            .Find("CameraContainer");

            if (childTransform != null)
            {
                // The component checks are independent, so a player carrying several of these
                // types ends with the values of the last matching block. The scales set here
                // (0.925, 0.885, 0.7) are what the terminal postfix later compares against.
                if (replacementModel.GetComponent<WANDERER>())
                {
                    // Moves the helmet HUD anchor below the default y of -0.048 that ResetCamera
                    // restores, here by 0.01.
                    replacementModel.transform.Find("ScavengerModel").Find("metarig").Find("CameraContainer").Find("MainCamera").Find("HUDHelmetPosition").localPosition = new Vector3(0.01f, -0.058f, -0.063f);
                    replacementModel.transform.localScale = new Vector3(0.925f, 0.925f, 0.925f);
                    replacementModel.GetComponent<WANDERER>().replacementViewModel.transform.localScale = new Vector3(1.7f, 1.7f, 1.7f);
                }
                if (replacementModel.GetComponent<FARUZAN>())
                {
                    replacementModel.transform.Find("ScavengerModel").Find("metarig").Find("CameraContainer").Find("MainCamera").Find("HUDHelmetPosition").localPosition = new Vector3(0.01f, -0.060f, -0.063f);
                    replacementModel.transform.localScale = new Vector3(0.885f, 0.885f, 0.885f);
                    replacementModel.GetComponent<FARUZAN>().replacementViewModel.transform.localScale = new Vector3(1.7f, 1.7f, 1.7f);
                }
                if (replacementModel.GetComponent<LAYLA>())
                {
                    replacementModel.transform.Find("ScavengerModel").Find("metarig").Find("CameraContainer").Find("MainCamera").Find("HUDHelmetPosition").localPosition = new Vector3(0.01f, -0.060f, -0.063f);
                    replacementModel.transform.localScale = new Vector3(0.885f, 0.885f, 0.885f);
                    replacementModel.GetComponent<LAYLA>().replacementViewModel.transform.localScale = new Vector3(1.7f, 1.7f, 1.7f);
                }
                if (replacementModel.GetComponent<DORI>())
                {
                    // The smallest model gets the lowest and furthest-back anchor.
                    replacementModel.transform.Find("ScavengerModel").Find("metarig").Find("CameraContainer").Find("MainCamera").Find("HUDHelmetPosition").localPosition = new Vector3(0.01f, -0.075f, -0.093f);
                    replacementModel.transform.localScale = new Vector3(0.7f, 0.7f, 0.7f);
                    replacementModel.GetComponent<DORI>().replacementViewModel.transform.localScale = new Vector3(1.7f, 1.7f, 1.7f);
                }


            }
            else
            {
                mls.LogInfo("Child GameObject not found.");
            }
        }

        [HarmonyPatch(typeof(ModelReplacementAPI), "RemovePlayerModelReplacement")]
        [HarmonyPostfix]
        public static void ResetCamera(PlayerControllerB player)
        {
            var replacementModel = player.gameObject;

            // Undoes the shrink applied when the replacement was set.
            replacementModel.transform.localScale = new Vector3(1f, 1f, 1f);

            replacementModel.transform.Find("ScavengerModel").Find("metarig").Find("CameraContainer").Find("MainCamera").Find("HUDHelmetPosition").localPosition = new Vector3(0.01f, -0.048f, -0.063f);
        }








        /// <summary>
        /// Uses the local player rather than an argument, so only the local camera moves.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "BeginUsingTerminal")]
        [HarmonyPostfix]
        public static void DetectCamera()
        {
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;

            // Stored in the shared field; the checks below compare it with the per-model scales,
            // and Unity's Vector3 equality is approximate. A scale of 1 matches none of them,
            // which leaves the camera in place.
            baseSize = player.gameObject.transform.localScale;


            if (baseSize == new Vector3(0.925f, 0.925f, 0.925f))
            {
                player.gameObject.transform.Find("ScavengerModel").Find("metarig").Find("CameraContainer").Find("MainCamera").localPosition = new Vector3(0f,0.15f,-0.1f);
            }
            if (baseSize == new Vector3(0.885f, 0.885f, 0.885f))
            {
                player.gameObject.transform.Find("ScavengerModel").Find("metarig").Find("CameraContainer").Find("MainCamera").localPosition = new Vector3(0f, 0.25f, -0.1f);
            }
            if (baseSize == new Vector3(0.7f, 0.7f, 0.7f))
            {
                // At scale 0.7 the camera rises furthest: 0.85, against 0.15 for 0.925.
                player.gameObject.transform.Find("ScavengerModel").Find("metarig").Find("CameraContainer").Find("MainCamera").localPosition = new Vector3(0f, 0.85f, 0f);
            }
        }


        [HarmonyPatch(typeof(Terminal), "QuitTerminal")]
        [HarmonyPostfix]
        public static void ResetCamera()
        {
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;

            // Puts the camera back at its parent's origin, whatever offset was applied on entry.
            player.gameObject.transform.Find("ScavengerModel").Find("metarig").Find("CameraContainer").Find("MainCamera").localPosition = new Vector3(0f, 0f, 0f);
        }
    }
}
