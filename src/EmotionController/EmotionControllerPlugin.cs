/*
 * Binds three configuration entries, registers four suit names with their model-replacement types,
 * and applies the controller and weapon-glow Harmony patches only when the facial-movements
 * setting is on. The three message-name properties build their strings from the plugin GUID, so
 * the handlers registered in the patches and any sender agree on the same names.
 */
using AR;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;
using UnityEngine.InputSystem;

namespace EmotionController
{
    [BepInPlugin(PluginGuid, "Sumeru Suits Vol3", "2.0.0")]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    public class EmotionControllerPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "Jallania.SumeruSuits3";

        public static ConfigEntry<bool> Emotions;
        public static ConfigEntry<Key> GlowToggleKeyConfig;
        public static ConfigEntry<bool> CombatModeEnabledConfig;

        /// <summary>
        /// Each suffix after the GUID gives a distinct channel name, which keeps the three glow
        /// messages apart and prefixed by this plugin's id.
        /// </summary>
        public static string MsgGlowSet { get { return PluginGuid + "_EC_GlowSet"; } }
        public static string MsgGlowBroadcast { get { return PluginGuid + "_EC_GlowBroadcast"; } }
        public static string MsgGlowRequest { get { return PluginGuid + "_EC_GlowRequest"; } }

        private void Awake()
        {
            GlowToggleKeyConfig = Config.Bind("Glow (May Not Be Applicable)", "ToggleKey",
                Key.L,
                "Key that manually toggles the glow on/off. Always active regardless of Combat Mode.");

            CombatModeEnabledConfig = Config.Bind("Glow (May Not Be Applicable)", "CombatModeEnabled",
                true,
                "If true, using a weapon also pulses the glow on (holds, then fades) in addition to manual toggling.");

            Emotions = Config.Bind("Facial Movements", "Facial Movements", true,
                "If true, eye tracking, blinking, mouth movements, and glowing bits are enabled on associated models.");

            ModelReplacementAPI.RegisterSuitModelReplacement("Wanderer", typeof(WANDERER));
            ModelReplacementAPI.RegisterSuitModelReplacement("Faruzan", typeof(FARUZAN));
            ModelReplacementAPI.RegisterSuitModelReplacement("Layla", typeof(LAYLA));
            ModelReplacementAPI.RegisterSuitModelReplacement("Dori", typeof(DORI));

            // The value is read once at startup. When it is off, no patches apply, so no
            // controllers are attached, no glow messages are registered and weapon hooks never
            // run, while the suits still register.
            if (Emotions.Value)
            {
                _harmony.PatchAll(typeof(EmotionControllerPatches));
                _harmony.PatchAll(typeof(WeaponGlowPatches));
            }
        }

        /// <summary>
        /// Field initializers run before Awake, so this instance exists by the time PatchAll is
        /// called.
        /// </summary>
        private readonly Harmony _harmony = new Harmony("Jallania.EmotionControllerSumeruSuits3");
    }
}
