/*
 * Attaches an EmotionController and a HeadTrackController to each loaded object that has a
 * PlayerControllerB, or merges this assembly's default name lists into a controller already there,
 * and registers three named Netcode messages that carry glow state. Both Harmony postfixes run the
 * prefab pass first and then try message registration. If the NetworkManager or its
 * CustomMessagingManager is not ready yet, a runner object kept across scene loads polls every
 * half second until TryRegisterOnce succeeds. Incoming messages look up a spawned NetworkObject by
 * id and call a named public method on its EmotionController through reflection, and the weapon
 * postfixes call a combat-pulse method the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace EmotionController
{
    internal class EmotionControllerRegistrationRunner : MonoBehaviour
    {
        /// <summary>
        /// Retries registration every 0.5 s, so a third attempt that succeeds lands about one
        /// second after start. It then clears the started flag so a later failed attempt can launch
        /// a new runner.
        /// </summary>
        public System.Collections.IEnumerator PollAndRegister()
        {
            while (!EmotionControllerPatches.TryRegisterOnce())
            {
                yield return new WaitForSeconds(0.5f);
            }

            EmotionControllerPatches.ResetRegistrationCoroutineFlag();
        }
    }

    internal static class EmotionControllerPatches
    {
        private static bool _messagesRegistered = false;
        private const string RegisteredFlagKey = "EmotionController_GlowMessagesRegistered";

        /// <summary>
        /// Keeps a second runner from starting while one is still polling. It is set before the
        /// runner starts and cleared by the runner when it finishes.
        /// </summary>
        private static bool _registrationCoroutineStarted = false;
        /// <summary>
        /// The manager that last received handlers, compared by reference. The same manager is not
        /// given duplicate handlers, while a different manager instance gets all three again.
        /// </summary>
        private static CustomMessagingManager _registeredMessagingManager = null;

        /// <summary>
        /// Both postfixes run the same two steps, which gives setup and registration another chance
        /// if one hook fires before networking is ready.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        private static void StartOfRound_Awake_Postfix()
        {
            AddEmotionControllerToPrefabs("StartOfRound.Awake");
            RegisterGlowMessagesIfNeeded();
        }

        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        [HarmonyPostfix]
        private static void GameNetworkManager_Start_Postfix()
        {
            AddEmotionControllerToPrefabs("GameNetworkManager.Start");
            RegisterGlowMessagesIfNeeded();
        }

        internal static void ResetRegistrationCoroutineFlag() => _registrationCoroutineStarted = false;

        internal static void RegisterGlowMessagesIfNeeded()
        {
            // Immediate success needs no runner.
            if (TryRegisterOnce()) return;

            if (_registrationCoroutineStarted) return;
            _registrationCoroutineStarted = true;

            // DontDestroyOnLoad keeps the runner alive across scene loads, so a scene change does
            // not stop the polling.
            var runnerGO = new GameObject("EC_RegistrationRunner");
            var runner = runnerGO.AddComponent<EmotionControllerRegistrationRunner>();
            UnityEngine.Object.DontDestroyOnLoad(runnerGO);

            runner.StartCoroutine(runner.PollAndRegister());
        }

        internal static bool TryRegisterOnce()
        {
            var nm = NetworkManager.Singleton;
            // Returning false makes the caller or the runner try again later.
            if (nm == null || nm.CustomMessagingManager == null) return false;

            var mm = nm.CustomMessagingManager;
            if (ReferenceEquals(_registeredMessagingManager, mm)) return true;

            // GlowSet asks the server to set a controller's glow. The payload is the controller's
            // NetworkObject id followed by a float, read in that order, and non-servers ignore it.
            mm.RegisterNamedMessageHandler(EmotionControllerPlugin.MsgGlowSet, (senderClientId, reader) =>
            {
                if (!NetworkManager.Singleton.IsServer) return;
                reader.ReadValueSafe(out ulong ecNetObjId);
                reader.ReadValueSafe(out float intensity);
                InvokeOnController(ecNetObjId, "ServerReceiveGlowSet", intensity);
            });

            // GlowBroadcast has no server check, so every receiver applies the intensity to its
            // local copy of that controller.
            mm.RegisterNamedMessageHandler(EmotionControllerPlugin.MsgGlowBroadcast, (senderClientId, reader) =>
            {
                reader.ReadValueSafe(out ulong ecNetObjId);
                reader.ReadValueSafe(out float intensity);
                InvokeOnController(ecNetObjId, "ApplyGlowStateFromNetwork", intensity);
            });

            // GlowRequest has the server answer the sender. The payload holds only the object id,
            // which is used both as the lookup key and as an argument.
            mm.RegisterNamedMessageHandler(EmotionControllerPlugin.MsgGlowRequest, (senderClientId, reader) =>
            {
                if (!NetworkManager.Singleton.IsServer) return;
                reader.ReadValueSafe(out ulong ecNetObjId);
                InvokeOnControllerWithClient(ecNetObjId, "ServerSendGlowStateTo", senderClientId, ecNetObjId);
            });

            // This is recorded only after all three handlers exist, so a later call with the same
            // manager returns true at the top.
            _registeredMessagingManager = mm;
            UnityEngine.Debug.Log($"[EmotionController] Glow custom messages registered (client {NetworkManager.Singleton.LocalClientId}).");
            return true;
        }

        // Resolve an EmotionController living on the spawned NetworkObject with id targetNetId.
        private static void InvokeOnController(ulong targetNetId, string methodName, float intensity)
        {
            // Unknown or despawned ids are dropped quietly, and a missing method becomes a no-op
            // through the null-conditional.
            if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(targetNetId, out var netObj)) return;
            var ec = FindComponentByTypeName(netObj.gameObject, "EmotionController");
            if (ec == null) return;
            var mi = ec.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance);
            mi?.Invoke(ec, new object[] { intensity });
        }

        private static void InvokeOnControllerWithClient(ulong targetNetId, string methodName, ulong senderClientId, ulong netObjId)
        {
            if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(targetNetId, out var netObj)) return;
            var ec = FindComponentByTypeName(netObj.gameObject, "EmotionController");
            if (ec == null) return;
            var mi = ec.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance);
            // The target method must take two ulong parameters for Invoke to succeed.
            mi?.Invoke(ec, new object[] { senderClientId, netObjId });
        }

        private static void mlog_Info(string msg) => UnityEngine.Debug.Log(msg);

        private static void AddEmotionControllerToPrefabs(string callerName)
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and prefab assets, not only
                // active scene instances.
                GameObject[] allGameObjects = Resources.FindObjectsOfTypeAll<GameObject>();
                int addedCount = 0;
                int updatedCount = 0;

                foreach (GameObject go in allGameObjects)
                {
                    // Only objects with a PlayerControllerB are touched.
                    if (go.GetComponent<PlayerControllerB>() == null) continue;

                    // The match is by type name alone, so a same-named controller from another
                    // assembly counts as existing and gets lists merged instead of a second
                    // component added.
                    var existingEC = FindComponentByTypeName(go, nameof(global::EmotionController.EmotionController));
                    if (existingEC != null)
                    {
                        bool merged = MergeThisDllsNameListsInto(go, existingEC);
                        if (merged) updatedCount++;
                        continue;
                    }

                    var netObj = go.GetComponent<NetworkObject>();
                    go.AddComponent<global::EmotionController.EmotionController>();
                    // HeadTrackController is added only when absent, which avoids duplicates.
                    if (go.GetComponent<HeadTrackController>() == null) go.AddComponent<HeadTrackController>();
                    addedCount++;
                }

            }
            catch (Exception ex)
            {
            }
        }

        // Finds the Component on `go` whose runtime type name matches `typeName`, optionally
        // restricted to a given assembly name.
        internal static Component FindComponentByTypeName(GameObject go, string typeName, string expectedAssemblyName = null)
        {
            // Null entries, such as missing scripts, are skipped, and the first match wins.
            var components = go.GetComponents<Component>();
            foreach (var comp in components)
            {
                if (comp == null) continue;
                if (comp.GetType().Name != typeName) continue;
                if (expectedAssemblyName != null && comp.GetType().Assembly.GetName().Name != expectedAssemblyName) continue;
                return comp;
            }
            return null;
        }

        private static bool MergeThisDllsNameListsInto(GameObject go, Component existingEmotionController)
        {
            bool changed = false;
            // A throwaway object supplies freshly constructed components whose field initializers
            // hold this assembly's default lists.
            var tempGO = new GameObject("EmotionControllerDefaultsTemp");
            try
            {
                var defaultEC = tempGO.AddComponent<global::EmotionController.EmotionController>();
                var defaultHTC = tempGO.AddComponent<HeadTrackController>();

                changed |= MergeStringListField(existingEmotionController, defaultEC, nameof(global::EmotionController.EmotionController.allowedModelNames));
                changed |= MergeStringListField(existingEmotionController, defaultEC, nameof(global::EmotionController.EmotionController.nonBlinkingModelNames));
                changed |= MergeStringListField(existingEmotionController, defaultEC, nameof(global::EmotionController.EmotionController.nonMouthMovementModelNames));
                changed |= MergeStringListField(existingEmotionController, defaultEC, nameof(global::EmotionController.EmotionController.blinkLeftNames));
                changed |= MergeStringListField(existingEmotionController, defaultEC, nameof(global::EmotionController.EmotionController.blinkRightNames));
                changed |= MergeStringListField(existingEmotionController, defaultEC, nameof(global::EmotionController.EmotionController.mouthBlendShapeNames));

                // HeadTrackController lists are merged only if the object already has one, and a
                // missing one is not added here.
                var existingHTC = FindComponentByTypeName(go, nameof(HeadTrackController));
                if (existingHTC != null)
                {
                    changed |= MergeStringListField(existingHTC, defaultHTC, nameof(HeadTrackController.nonEyeTrackingModelNames));
                    changed |= MergeStringListField(existingHTC, defaultHTC, nameof(HeadTrackController.childModelNames));
                    changed |= MergeStringListField(existingHTC, defaultHTC, nameof(HeadTrackController.headBonePaths));
                    changed |= MergeStringListField(existingHTC, defaultHTC, nameof(HeadTrackController.leftEyeBonePaths));
                    changed |= MergeStringListField(existingHTC, defaultHTC, nameof(HeadTrackController.rightEyeBonePaths));
                }
            }
            finally
            {
                // Runs even if a merge throws, and removes the temporary object at once rather
                // than at frame end.
                UnityEngine.Object.DestroyImmediate(tempGO);
            }
            return changed;
        }

        private static bool MergeStringListField(Component targetComponent, Component sourceComponent, string fieldName)
        {
            var targetField = targetComponent.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.Instance);
            var sourceField = sourceComponent.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.Instance);

            // A missing field, or a type that is not exactly List<string> (a string[] for
            // example), leaves nothing to merge.
            if (targetField == null || sourceField == null) return false;
            if (targetField.FieldType != typeof(List<string>) || sourceField.FieldType != typeof(List<string>)) return false;

            var targetList = targetField.GetValue(targetComponent) as List<string>;
            var sourceList = sourceField.GetValue(sourceComponent) as List<string>;

            // A null target list is replaced before the early return below, so the field is
            // non-null afterwards even when nothing is added.
            if (targetList == null)
            {
                targetList = new List<string>();
                targetField.SetValue(targetComponent, targetList);
            }

            if (sourceList == null || sourceList.Count == 0) return false;

            bool changed = false;
            foreach (var value in sourceList)
            {
                if (string.IsNullOrEmpty(value)) continue;

                // Matching ignores case. With target ["Eye_L"] and source ["eye_l", "Blink"], only
                // "Blink" is added and true is returned, and existing entries are never removed or
                // reordered.
                bool alreadyPresent = targetList.Exists(existing => string.Equals(existing, value, StringComparison.OrdinalIgnoreCase));
                if (!alreadyPresent)
                {
                    targetList.Add(value);
                    changed = true;
                }
            }

            return changed;
        }
    }

    // Weapon hooks: when the LOCAL player swings or fires a weapon,
    // tell their EmotionController to register a combat pulse.
    internal static class WeaponGlowPatches
    {
        /// <summary>
        /// Read through reflection because previousPlayerHeldBy is non-public on Shovel. If it is
        /// not found, the player stays null and the shovel hook pulses nothing.
        /// </summary>
        private static readonly FieldInfo ShovelPreviousPlayerHeldByField =
            typeof(Shovel).GetField("previousPlayerHeldBy", BindingFlags.Instance | BindingFlags.NonPublic);

        [HarmonyPatch(typeof(Shovel), nameof(Shovel.HitShovel))]
        [HarmonyPostfix]
        private static void Shovel_HitShovel_Postfix(Shovel __instance, bool cancel)
        {
            // A cancelled hit produces no pulse.
            if (cancel) return;
            PlayerControllerB player = null;
            if (ShovelPreviousPlayerHeldByField != null)
            {
                player = ShovelPreviousPlayerHeldByField.GetValue(__instance) as PlayerControllerB;
            }
            TryPulse(player);
        }

        [HarmonyPatch(typeof(KnifeItem), "HitKnife")]
        [HarmonyPostfix]
        private static void KnifeItem_HitKnife_Postfix(KnifeItem __instance, bool cancel)
        {
            if (cancel) return;
            TryPulse(__instance.previousPlayerHeldBy);
        }

        [HarmonyPatch(typeof(ShotgunItem), "ShootGun")]
        [HarmonyPostfix]
        private static void ShotgunItem_ShootGun_Postfix(ShotgunItem __instance)
        {
            // ShootGun has no cancel flag, so every call tries a pulse for the current holder.
            TryPulse(__instance.playerHeldBy);
        }

        private static void TryPulse(PlayerControllerB player)
        {
            if (player == null) return;
            // Only the local player's controller pulses, and hits by remote players are ignored on
            // this client.
            if (player != GameNetworkManager.Instance?.localPlayerController) return;

            var ec = EmotionControllerPatches.FindComponentByTypeName(player.gameObject, "EmotionController");
            if (ec == null) return;
            // Called with no arguments, and it does nothing if the method is absent.
            var mi = ec.GetType().GetMethod("RegisterCombatPulse", BindingFlags.Public | BindingFlags.Instance);
            mi?.Invoke(ec, null);
        }
    }
}
