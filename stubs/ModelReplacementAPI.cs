// Stand-in for ModelReplacementAPI, the plug-in that puts a suit's model on a player: the body
// replacement component, the registry of suits by name, and the host's suit choice.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement
{
    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public GameObject replacementModel;
        public GameObject replacementViewModel;

        protected abstract GameObject LoadAssetsAndReturnModel();

        /// <summary>Puts a copy of the suit's model under the player, and a second copy as its view model.</summary>
        protected virtual void Awake()
        {
            GameObject model = LoadAssetsAndReturnModel();
            replacementModel = Instantiate(model);
            replacementModel.transform.SetParent(transform, false);
            replacementViewModel = Instantiate(model);
            replacementViewModel.transform.SetParent(transform, false);
        }

        protected virtual void OnDestroy()
        {
            Destroy(replacementModel);
            Destroy(replacementViewModel);
        }
    }

    public static class ModelReplacementAPI
    {
        private static readonly Dictionary<string, Type> SuitReplacements = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacement)
        {
            SuitReplacements[suitNameToReplace] = bodyReplacement;
        }

        /// <summary>Gives the player a body replacement of this type, in place of one of another type.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetPlayerModelReplacement(PlayerControllerB player, Type type)
        {
            var current = player.GetComponent<BodyReplacementBase>();
            if (current != null && current.GetType() == type) return;
            UnityEngine.Object.DestroyImmediate(current);
            player.gameObject.AddComponent(type);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemovePlayerModelReplacement(PlayerControllerB player)
        {
            UnityEngine.Object.DestroyImmediate(player.GetComponent<BodyReplacementBase>());
        }

        /// <summary>The host's suit choice: a suit registered under this name sets its type; any other suit takes the replacement off.</summary>
        public static void PutOnSuit(PlayerControllerB player, string suitName)
        {
            if (SuitReplacements.TryGetValue(suitName, out var type)) SetPlayerModelReplacement(player, type);
            else RemovePlayerModelReplacement(player);
        }
    }
}
