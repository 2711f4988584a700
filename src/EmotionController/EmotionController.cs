using System;
using System.Collections;
using System.Linq;
using ModelReplacement;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Unity.Collections;
using Unity.Netcode;
using System.Collections.Generic;
using Dissonance;
using System.Reflection;


namespace EmotionController
{
    public class EmotionController : NetworkBehaviour
    {
        // ========= Blink blend shape names =========
        public List<string> blinkLeftNames  = new List<string> { "Eye_WinkB_L" };
        public List<string> blinkRightNames = new List<string> { "Eye_WinkB_R" };

        public List<string> mouthBlendShapeNames = new List<string> { "Mouth_A01" };

        // Blink timing
        public float minBlinkInterval = 2.0f;
        public float maxBlinkInterval = 6.0f;
        public float blinkDuration     = 0.18f;

        public bool autoRefreshOnMissingTarget = true;

        private int   _blinkLeftIndex  = -1;
        private int   _blinkRightIndex = -1;

        // ========= Mouth / talking =========
        
        public float mouthSensitivity = 25f;  // amplitude → weight multiplier
        public float mouthMaxWeight   = 100f; // 0..100 range
        public float mouthSmoothing   = 64f;  // lerp speed

        // How much “base” amplitude is considered noise (e.g. 0.01–0.03 depending on mic)
        public float mouthNoiseFloor  = 0.02f;  // tweak in Inspector

        private int   _mouthShapeIndex   = -1;
        private float _currentMouthWeight = 0f;

        private float _combatGlowTimer = 0f;
        private bool _manualGlowOn = false;
        private List<GlowTarget> _glowTargets = new List<GlowTarget>();
        private float _glowIntensity = 0f;

        private float _lastSentGlowIntensity = 0f;
        private float _glowNetworkSendInterval = 0.1f; // seconds
        private float _glowNetworkSendTimer = 0f;

        private const float CombatGlowHoldDuration = 5f;
        private const float CombatGlowDecayDuration = 5f;

        // List of model base names that are allowed to use EmoteControllerV2 logic.
        // Base name = model name without the "(1)", "(2)", etc. suffix.
        public List<string> allowedModelNames = new List<string>
        {
            "Wanderer",
            "Layla",
            "Faruzan",
            "Dori",
        };

        // List of model names that should NOT have blinking (renderer still usable for mouth, etc.)
        // Leave empty by default; you can add names here in the inspector or in code.
        public List<string> nonBlinkingModelNames = new List<string>();

        public List<string> nonMouthMovementModelNames = new List<string>();

        // Internal flags (purely runtime)
        private bool _blinkDisabledForThisModel = false;
        private bool _mouthDisabledForThisModel = false;

        private bool  _modelAllowed        = true;
        private bool  _hasCheckedAllowList = false;


        // ========= Internals =========
        private GameNetcodeStuff.PlayerControllerB _player;
        private SkinnedMeshRenderer _targetRenderer;

        // Replacement model root we cache so we notice when it changes (e.g. lethal leash swaps models)
        private GameObject _lastCheckedModelRoot;

        private float    _nextBlinkTime;
        private Coroutine _blinkRoutine;

        private VoicePlayerState _voice;

        private struct GlowTarget
        {
            public Material material;
            public Color originalEmission;
            public Color onColor;
        }

        // ========== PUBLIC API ==========

        /// <summary>
        /// Returns the current replacement model root for external callers.
        /// </summary>
        public GameObject GetModelRootForExternalUse()
        {
            return GetReplacementModelRoot();
        }

        // ============== Netcode ==============

        public override void OnNetworkSpawn()
        {
            // Register our named messages once
            EmotionControllerPatches.RegisterGlowMessagesIfNeeded();

            // Apply whatever glow we have locally (probably 0)
            ApplyGlowState(_glowIntensity);

            // For non-owners, ask the server "what is my glow state?"
            if (!IsOwner)
            {
                // Owners produce the glow state themselves. Only non-owners need the server's
                // current value, so late joiners see a glow that is already on.
                RequestGlowStateFromServer();
            }
        }

        private void RequestGlowStateFromServer()
        {
            if (NetworkManager.Singleton == null)
                return;

            // The payload is only the NetworkObjectId. The server looks up the instance from it
            // and replies with MsgGlowBroadcast to this client alone.
            using var w = new FastBufferWriter(sizeof(ulong), Allocator.Temp, -1);
            ulong netId = NetworkObjectId;
            w.WriteValueSafe(netId);

            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                EmotionControllerPlugin.MsgGlowRequest,
                NetworkManager.ServerClientId,
                w,
                NetworkDelivery.ReliableSequenced);
        }

        // called on server
        public void ServerSendGlowStateTo(ulong targetClientId, ulong netObjId)
        {
            // The buffer size is exactly one ulong id plus one float intensity. The reader must
            // use the same order and types.
            using var w = new FastBufferWriter(sizeof(ulong) + sizeof(float), Allocator.Temp, -1);
            w.WriteValueSafe(netObjId);
            w.WriteValueSafe(_glowIntensity);

            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                EmotionControllerPlugin.MsgGlowBroadcast,
                targetClientId,
                w,
                NetworkDelivery.ReliableSequenced);
        }

        // called on server
        public void ServerReceiveGlowSet(float intensity)
        {
            // always update server-side value
            _glowIntensity = intensity;

            // broadcast to everyone
            using var w = new FastBufferWriter(sizeof(ulong) + sizeof(float), Allocator.Temp, -1);
            ulong netObjId = NetworkObjectId;
            w.WriteValueSafe(netObjId);
            w.WriteValueSafe(intensity);

            // The broadcast also reaches the sender. ApplyGlowStateFromNetwork ignores it on the
            // owner.
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll(
                EmotionControllerPlugin.MsgGlowBroadcast,
                w,
                NetworkDelivery.ReliableSequenced);
        }

        private void SendGlowStateToServer(float intensity)
        {
            if (NetworkManager.Singleton == null)
                return;

            // A host has no server to send to, so it applies and broadcasts the value itself
            // instead of messaging its own ServerClientId.
            if (IsServer)
            {
                // The host applies and broadcasts directly
                ServerReceiveGlowSet(intensity);
                return;
            }

            using var w = new FastBufferWriter(sizeof(ulong) + sizeof(float), Allocator.Temp, -1);
            ulong netObjId = NetworkObjectId;
            w.WriteValueSafe(netObjId);
            w.WriteValueSafe(intensity);

            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                EmotionControllerPlugin.MsgGlowSet,
                NetworkManager.ServerClientId,
                w,
                NetworkDelivery.ReliableSequenced);
        }

        public void ApplyGlowStateFromNetwork(float intensity)
        {
            // On the owner, we've already set it locally
            if (IsOwner)
                return;
            
            _glowIntensity = intensity;
            ApplyGlowState(intensity);
        }

        public void SetGlowIntensity(float intensity)
        {
            intensity = Mathf.Clamp01(intensity);
            _glowIntensity = intensity;

            // Update local visuals immediately for the owner
            ApplyGlowState(intensity);

            // Rate-limit network updates
            _glowNetworkSendTimer -= Time.deltaTime;

            // The 0.01 threshold and the timer must both pass before anything is sent. A fade that
            // ends at 0 within 0.01 of the last sent value still sends the final 0 once the timer
            // passes, so peers turn the glow fully off.
            bool changedEnough = Mathf.Abs(intensity - _lastSentGlowIntensity) > 0.01f
                || (intensity == 0f && _lastSentGlowIntensity != 0f);
            bool timeToSend    = _glowNetworkSendTimer <= 0f;

            if (changedEnough && timeToSend)
            {
                _lastSentGlowIntensity = intensity;
                _glowNetworkSendTimer = _glowNetworkSendInterval;

                // Client tells server what its glow is
                SendGlowStateToServer(intensity);
            }
        }

        /// <summary>
        /// Returns true if this model is allowed to use EmoteController logic.
        /// </summary>
        private bool IsModelAllowed(GameObject modelRoot)
        {
            // An empty or null allow list disables every model, not none.
            if (allowedModelNames == null || allowedModelNames.Count == 0)
            {
                // No allowed models configured -> no model is allowed.
                return false;
            }

            string baseName = GetBaseModelName(modelRoot);
            // The helper is named for exclusion, but here it does the case-insensitive allow-list
            // match on the base name.
            return IsModelInExclusionList(baseName, allowedModelNames);
        }

        private void Awake()
        {
            _player = GetComponent<GameNetcodeStuff.PlayerControllerB>();
            if (_player == null)
            {
                // Without PlayerControllerB the component disables itself, so Start and Update
                // never run. The network callbacks and public methods can still be called.
                enabled = false;
                return;
            }
        }

        private void Start()
        {
            RefreshBlendShapeTarget();
            RefreshMouthBlendShapeTarget();
            RefreshGlowTargets();
            InitVoice();
            ScheduleNextBlink();
        }

        // Re-check every frame whether the replacement model root has changed.
        // If it has, force a full re-evaluation as a "new" model.
        private void Update()
        {
            GameObject currentRoot = GetReplacementModelRoot();

            // A swapped replacement model gets new renderers and materials. Every cached index and
            // material reference points to the old model, so all of them are dropped and rebound.
            if (currentRoot != _lastCheckedModelRoot)
            {
                _lastCheckedModelRoot = currentRoot;

                // Always force a fresh allow-list evaluation for the new model.
                _hasCheckedAllowList = false;

                // Force a full rebind of the blendshape target and indexes.
                _targetRenderer   = null;
                _blinkLeftIndex   = -1;
                _blinkRightIndex  = -1;
                _mouthShapeIndex  = -1;
                _glowTargets.Clear();

                RefreshBlendShapeTarget();

                // Mouth and glow are bound only when a renderer was found. RefreshBlendShapeTarget
                // leaves the renderer null for a missing or disallowed model.
                if (_targetRenderer != null)
                {
                    RefreshMouthBlendShapeTarget();
                    RefreshGlowTargets();
                }
            }

            // If this model has been checked and is not allowed, skip.
            if (_hasCheckedAllowList && !_modelAllowed)
            {
                return;
            }

            // --- Safety / fallback logic ---

            if (_targetRenderer == null || (!_blinkDisabledForThisModel && (_blinkLeftIndex < 0 || _blinkRightIndex < 0)))
            {
                if (autoRefreshOnMissingTarget)
                {
                    RefreshBlendShapeTarget();
                    if (_targetRenderer != null)
                    {
                        RefreshMouthBlendShapeTarget();
                        RefreshGlowTargets();
                    }
                }
            }

            if (_mouthShapeIndex < 0 && _targetRenderer != null && !_mouthDisabledForThisModel && autoRefreshOnMissingTarget)
            {
                RefreshMouthBlendShapeTarget();
            }

            // A model with no GlowMaterial materials is rescanned every frame. RefreshGlowTargets
            // also reassigns materials each time, though only when a target was found.
            if (_glowTargets.Count == 0 && _targetRenderer != null && autoRefreshOnMissingTarget)
            {
                RefreshGlowTargets();
            }

            // --- BLINKING (only if this model is allowed to blink) ---
            if (!_blinkDisabledForThisModel &&
                _targetRenderer != null &&
                _blinkLeftIndex >= 0 &&
                _blinkRightIndex >= 0)
            {
                // A null _blinkRoutine ensures only one blink runs at a time. The next time is
                // scheduled only after the routine finishes.
                if (Time.time >= _nextBlinkTime && _blinkRoutine == null)
                {
                    _blinkRoutine = StartCoroutine(BlinkRoutine());
                }
            }

            // --- TALKING ---
            if (_voice == null)
            {
                InitVoice();
            }
            UpdateTalking();

            HandleGlowInput();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            
            // do nothing
        }

        // Exposed so Patches.cs can grab it if needed
        public GameNetcodeStuff.PlayerControllerB Player => _player;

        // ========= Public helpers =========

        /// <summary>
        /// Find the actual replacement-model SkinnedMeshRenderer and use it as our blendshape target.
        /// 
        /// - For models allowed to blink, we search for blink blendshapes and ensure both exist.
        /// - For models that are in nonBlinkingModelNames, we STILL bind to the first usable
        ///   SkinnedMeshRenderer (by mesh), but we skip blink blendshape searching/setup so that
        ///   mouth and other face blendshapes can still be used.
        /// 
        /// - For models not allowed entirely (allowedModelNames), _modelAllowed stays false
        ///   and Update() early-returns.
        /// </summary>
        public void RefreshBlendShapeTarget()
        {
            // The renderer and blink indices are reset first. Early returns then leave "no target"
            // rather than indices left over from a previous model.
            _targetRenderer   = null;
            _blinkLeftIndex   = -1;
            _blinkRightIndex  = -1;

            GameObject modelRoot = GetReplacementModelRoot();
            if (modelRoot == null)
            {
                return;
            }

            // Evaluate allow/deny rules
            _modelAllowed        = IsModelAllowed(modelRoot);
            // This flag is set only once a model root exists. Until then
            // IsModelAllowedForExternalUse reports true.
            _hasCheckedAllowList = true;

            if (!_modelAllowed)
            {
                // Not allowed: EmoteControllerV2 effectively does nothing for this model.
                return;
            }

            // Determine per-model flags for what this renderer is allowed to do.
            string baseName = GetBaseModelName(modelRoot);

            _blinkDisabledForThisModel = IsModelInExclusionList(baseName, nonBlinkingModelNames);
            _mouthDisabledForThisModel = IsModelInExclusionList(baseName, nonMouthMovementModelNames);

            // Gather all skinned meshes under the replacement model
            SkinnedMeshRenderer[] smrs = modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (smrs.Length == 0) return;

            // Non-blinking models bind the first renderer that has a mesh, whether or not it has a
            // mouth shape. RefreshMouthBlendShapeTarget may then find no index.
            if (_blinkDisabledForThisModel)
            {
                // No blink blendshapes expected for this model.
                // We still want to drive other face blendshapes (like mouth) on a usable renderer,
                // so we just pick the first renderer that has a mesh.
                foreach (var smr in smrs)
                {
                    if (smr.sharedMesh != null)
                    {
                        _targetRenderer = smr;
                        break;
                    }
                }
            }
            else
            {
                // First, try renderers that contain blink blendshapes on their own mesh
                foreach (var smr in smrs)
                {
                    Mesh mesh = smr.sharedMesh;
                    if (mesh == null)
                    {
                        continue;
                    }

                    int l = FindBlendShapeIndex(mesh, blinkLeftNames);
                    int r = FindBlendShapeIndex(mesh, blinkRightNames);

                    // A renderer qualifies only if its own mesh has both eyes. Splitting the left
                    // and right shapes across meshes is never matched.
                    if (l >= 0 && r >= 0)
                    {
                        _targetRenderer   = smr;
                        _blinkLeftIndex   = l;
                        _blinkRightIndex  = r;
                        break;
                    }
                }
            }
        }

        private void RefreshMouthBlendShapeTarget()
        {
            _mouthShapeIndex = -1;

            if (_targetRenderer == null || _mouthDisabledForThisModel)
                return;

            Mesh mesh = _targetRenderer.sharedMesh;
            if (mesh == null) return;

            // Search for any known mouth blendshape names
            foreach (string name in mouthBlendShapeNames)
            {
                for (int i = 0; i < mesh.blendShapeCount; i++)
                {
                    // This is a case-insensitive substring match. The first configured name in
                    // list order wins, and within a name the lowest blend shape index wins.
                    if (mesh.GetBlendShapeName(i).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _mouthShapeIndex = i;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Find the VoicePlayerState that drives this replacement model's talking.
        /// </summary>
        private void InitVoice()
        {
            try
            {
                if (_player == null)
                    return;

                // 1) Try PlayerControllerB.voicePlayerState (field or property)
                var pType = _player.GetType();

                // Field
                FieldInfo vpField = pType.GetField("voicePlayerState",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Lookup order is the field, then the property, then a name lookup in the voice
                // module. Any reflection failure leaves _voice null, and Update retries every
                // frame.
                if (vpField != null && vpField.GetValue(_player) is VoicePlayerState vpsFromField && vpsFromField != null)
                {
                    _voice = vpsFromField;
                    return;
                }

                // Property
                PropertyInfo vpProp = pType.GetProperty("voicePlayerState",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (vpProp != null && vpProp.GetValue(_player) is VoicePlayerState vpsFromProp && vpsFromProp != null)
                {
                    _voice = vpsFromProp;
                    return;
                }

                // 2) Fallback: use VoiceChatModule.FindPlayer(playerUsername)
                StartOfRound sor = StartOfRound.Instance;
                if (sor != null && sor.voiceChatModule != null)
                {
                    // Use playerUsername on PlayerControllerB as the voice player name
                    string usernameForVoice = null;
                    var nameField = pType.GetField("playerUsername",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (nameField != null)
                        usernameForVoice = nameField.GetValue(_player) as string;

                    bool isLocal = _player == GameNetworkManager.Instance?.localPlayerController;

                    // LocalPlayerName is used only for the local player. A remote player with no
                    // username gets no voice state.
                    if (string.IsNullOrEmpty(usernameForVoice) && isLocal)
                    {
                        // As a final fallback for the local player, ask the module
                        usernameForVoice = sor.voiceChatModule.LocalPlayerName;
                    }

                    if (!string.IsNullOrEmpty(usernameForVoice))
                    {
                        _voice = sor.voiceChatModule.FindPlayer(usernameForVoice);
                    }
                }
            }
            catch (Exception)
            {
                _voice = null;
            }
        }

        private void UpdateTalking()
        {
            if (_mouthDisabledForThisModel) return;
            if (_targetRenderer == null || _mouthShapeIndex < 0)
                return;

            float amp;

            bool isLocal = _player == GameNetworkManager.Instance?.localPlayerController;

            // The local player reads capture amplitude directly, not through Dissonance's player
            // state.
            if (isLocal)
            {
                // LOCAL PLAYER: use direct mic amplitude like EmoteController v3
                amp = GetLocalMicAmplitude();
            }
            else
            {
                // REMOTE PLAYERS: still use Dissonance voicePlayerState
                if (_voice == null)
                    InitVoice();

                amp = 0f;
                if (_voice != null)
                {
                    try
                    {
                        amp = _voice.Amplitude;
                    }
                    catch { }
                }
            }

            // --- improved speech-only normalized mouth motion ---
            float effective = amp - mouthNoiseFloor;
            // Amplitude at or below the noise floor gives zero, so the mouth closes on mic hiss.
            // With a floor of 0.02 and sensitivity 25, an amplitude of 0.06 gives 0.04 * 25 = 1,
            // which is full weight 100.
            if (effective < 0f) effective = 0f;

            // IMPORTANT: No smoothing on the effective value before this.
            // If you preserve extreme peaks, syllables remain distinct.

            float target = Mathf.Clamp01(effective * mouthSensitivity) * mouthMaxWeight;

            // Lerp's t is clamped to 1. At 64 per second, any frame longer than about 16 ms snaps
            // straight to the target, so smoothing only acts at high frame rates.
            _currentMouthWeight = Mathf.Lerp(
                _currentMouthWeight,
                target,
                Time.deltaTime * mouthSmoothing
            );

            _targetRenderer.SetBlendShapeWeight(_mouthShapeIndex, _currentMouthWeight);
        }

        private void ScheduleNextBlink()
        {
            float wait = UnityEngine.Random.Range(minBlinkInterval, maxBlinkInterval);
            _nextBlinkTime = Time.time + wait;
        }

        private IEnumerator BlinkRoutine()
        {
            if (_targetRenderer == null ||
                _blinkLeftIndex < 0 ||
                _blinkRightIndex < 0)
            {
                // The routine clears its own handle on early exit. Otherwise Update would never
                // start another blink.
                _blinkRoutine = null;
                yield break;
            }

            // Each half takes blinkDuration / 2, about 0.09 seconds. The final SafeSetWeight calls
            // pin exactly 100 and 0, because the last step of t overshoots.
            float half = blinkDuration * 0.5f;
            float t    = 0f;

            // 0 → 100
            while (t < half)
            {
                t += Time.deltaTime;
                float w = Mathf.Lerp(0f, 100f, t / half);
                SafeSetWeight(w);
                yield return null;
            }
            SafeSetWeight(100f);

            // 100 → 0
            t = 0f;
            while (t < half)
            {
                t += Time.deltaTime;
                float w = Mathf.Lerp(100f, 0f, t / half);
                SafeSetWeight(w);
                yield return null;
            }
            SafeSetWeight(0f);

            _blinkRoutine = null;
            ScheduleNextBlink();
        }

        private void SafeSetWeight(float weight)
        {
            if (_targetRenderer == null)
                return;

            if (_blinkLeftIndex >= 0)
                _targetRenderer.SetBlendShapeWeight(_blinkLeftIndex, weight);
            if (_blinkRightIndex >= 0)
                _targetRenderer.SetBlendShapeWeight(_blinkRightIndex, weight);
        }

        private int FindBlendShapeIndex(Mesh mesh, List<string> candidates)
        {
            foreach (string candidate in candidates)
            {
                for (int i = 0; i < mesh.blendShapeCount; i++)
                {
                    string name = mesh.GetBlendShapeName(i);
                    if (name.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the replacement model root for this player (tracking replacements),
        /// or null if we can't find one.
        /// </summary>
        private GameObject GetReplacementModelRoot()
        {
            BodyReplacementBase bb = GetComponent<BodyReplacementBase>();
            if (bb == null)
            {
                return null;
            }
            return bb.replacementModel;
        }

        // ============== GLOW ==============

        private void RefreshGlowTargets()
        {
            _glowTargets.Clear();

            GameObject modelRoot = GetReplacementModelRoot();
            if (modelRoot == null) return;

            SkinnedMeshRenderer[] smrs = modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var smr in smrs)
            {
                // Reading materials creates per-renderer instances, named with " (Instance)". Glow
                // changes then affect only this player's model and not shared assets.
                Material[] mats = smr.materials; // instance materials
                bool anyChanged = false;

                for (int i = 0; i < mats.Length; i++)
                {
                    Material mat = mats[i];
                    if (mat == null) continue;

                    if (!mat.HasProperty("_Emissive_Color")) continue;

                    // The " (Instance)" suffix is removed so the material name can be parsed as
                    // GlowMaterialNN.
                    string matBaseName = mat.name.EndsWith(" (Instance)")
                        ? mat.name.Substring(0, mat.name.Length - " (Instance)".Length)
                        : mat.name;

                    if (!TryParseGlowMaterial(matBaseName, out Color onColor)) continue;

                    _glowTargets.Add(new GlowTarget
                    {
                        material = mat,
                        originalEmission = mat.GetColor("_Emissive_Color"),
                        onColor = onColor
                    });

                    anyChanged = true;
                }

                if (anyChanged)
                {
                    // assign back in case 'materials' returned a new array
                    smr.materials = mats;
                }
            }

            // apply current intensity state (will be 0 at spawn)
            ApplyGlowState(_glowIntensity);
        }

        private void ApplyGlowState(float intensity)
        {
            foreach (var gt in _glowTargets)
            {
                if (gt.material == null) continue;

                // Blend from black to glowMaterialX color as intensity goes 0 → 1
                Color current = Color.Lerp(Color.black, gt.onColor, intensity);

                // Intensities of 0.001 or less count as fully off. The emission keywords are
                // disabled rather than leaving a near-black emissive.
                if (intensity > 0.001f)
                {
                    gt.material.EnableKeyword("_EMISSIVE_SIMPLE");
                    gt.material.DisableKeyword("_EMISSIVE_ANIMATION");
                    gt.material.SetColor("_Emissive_Color", current);
                }
                else
                {
                    // true "off"
                    gt.material.SetColor("_Emissive_Color", Color.black);
                    gt.material.DisableKeyword("_EMISSIVE_SIMPLE");
                    gt.material.DisableKeyword("_EMISSIVE_ANIMATION");
                }
            }
        }

        private void HandleGlowInput()
        {
            // Only the local owner (or local player) drives the glow state
            if (!IsOwner)
                return;

            // Toggle key (toggle)
            if (Keyboard.current != null)
            {
                // The config key indexes the keyboard directly. The toggle flips on the press
                // frame only, so holding the key does not repeat.
                var keyControl = Keyboard.current[EmotionControllerPlugin.GlowToggleKeyConfig.Value];
                if (keyControl != null && keyControl.wasPressedThisFrame)
                {
                    _manualGlowOn = !_manualGlowOn;
                }
            }

            // Combat glow timer
            float combatGlow = 0f;
            if (EmotionControllerPlugin.CombatModeEnabledConfig.Value)
            {
                if (_combatGlowTimer > 0f)
                {
                    _combatGlowTimer = Mathf.Max(0f, _combatGlowTimer - Time.deltaTime);
                }

                // Combat pulses set the timer to hold plus decay, which is 10 seconds. Above 5
                // seconds the glow is fully on. Below that it fades linearly, so at 2.5 seconds it
                // is 0.5 and at 0 it is off.
                if (_combatGlowTimer > CombatGlowHoldDuration)
                {
                    // within "on" window
                    combatGlow = 1f;
                }
                else
                {
                    // decay from 1 → 0
                    combatGlow = _combatGlowTimer / CombatGlowDecayDuration;
                }
            }

            float manualGlow = _manualGlowOn ? 1f : 0f;
            float target = Mathf.Max(manualGlow, combatGlow);

            // Use the shared setter so sending is throttled by value change
            SetGlowIntensity(target);
        }

        public void RegisterCombatPulse()
        {
            // Only drive the GLOW from combat if:
            // - this is the owner's instance
            // - the config has combat mode enabled

            if (!IsOwner)
                return;
            
            if (!EmotionControllerPlugin.CombatModeEnabledConfig.Value)
                return;
            
            // Each pulse restarts the full hold-and-decay cycle instead of adding to the time
            // left.
            _combatGlowTimer = CombatGlowHoldDuration + CombatGlowDecayDuration;
            
        }

        private string GetBaseModelName(GameObject modelRoot)
        {
            if (modelRoot == null) return string.Empty;

            string baseName = modelRoot.name;

            // Convention: models are usually named like "Wanderer" or "Wanderer (1)".
            // We want to normalize away the "(1)" suffix so both match "Wanderer".
            int parenIndex = baseName.IndexOf('(');
            if (parenIndex >= 0)
            {
                baseName = baseName.Substring(0, parenIndex).TrimEnd();
            }

            return baseName;
        }

        private static bool TryParseGlowMaterial(string materialBaseName, out Color color)
        {
            color = Color.black;

            if (string.IsNullOrEmpty(materialBaseName) ||!materialBaseName.StartsWith("GlowMaterial", StringComparison.OrdinalIgnoreCase))
                return false;

            string suffix = materialBaseName.Substring("GlowMaterial".Length);
            
            if (suffix.Length != 2 || !suffix.All(char.IsDigit))
                return false;

            // Only names of exactly two digits after "GlowMaterial" match. "GlowMaterial50" gives
            // 0.5 and "GlowMaterial00" gives 1, because zero is read as full intensity rather than
            // off. There is no way to name a 100% material, since "100" has three digits.
            int val = int.Parse(suffix);
            // Map "00" → full white intensity, otherwise percent
            float intensity = val == 0 ? 1f : (val / 100f);

            // White at given intensity
            color = Color.HSVToRGB(0f, 0f, intensity); // (1,1,1)*intensity effectively
            return true;
        }

        private bool IsModelInExclusionList(string baseName, List<string> exclusionList)
        {
            // An empty base name, such as one from a null root, never matches any list.
            if (string.IsNullOrEmpty(baseName))
                return false;

            foreach (var name in exclusionList)
            {
                if (string.IsNullOrEmpty(name))
                    continue;

                if (string.Equals(baseName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        // Helper to check from the outside (EmotionControllerPlugin) whether
        // this instance is using a replacement model that supports EmoteControllerV2.
        // Returns true if either:
        // - We haven't checked any models yet (we assume it's fine until we see otherwise), or
        // - We've checked and the current model IS allowed.
        public bool IsModelAllowedForExternalUse()
        {
            // If we haven't evaluated yet, assume it's okay until we see a non-registered model.
            if (!_hasCheckedAllowList)
                return true;

            return _modelAllowed;
        }

        private static System.Reflection.FieldInfo _captureField;
        private static System.Reflection.FieldInfo _amplitudeField;
        private static System.Reflection.PropertyInfo _amplitudeProp;

        private float GetLocalMicAmplitude()
        {
            try
            {
                var sor = StartOfRound.Instance;
                if (sor == null || sor.voiceChatModule == null) return 0f;

                var vcm = sor.voiceChatModule;

                // Reflect: VoiceChatModule._capture (private)
                if (_captureField == null)
                {
                    _captureField = vcm.GetType().GetField("_capture",
                        BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                }

                var capture = _captureField?.GetValue(vcm);
                if (capture == null)
                {
                    Debug.Log("[EC] capturePipeline null");
                    return 0f;
                }

                // capture.Amplitude is your outer wrapper (likely a field)
                if (_amplitudeField == null && _amplitudeProp == null)
                {
                    _amplitudeField = capture.GetType().GetField("Amplitude",
                        BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

                    if (_amplitudeField == null)
                    {
                        _amplitudeProp = capture.GetType().GetProperty("Amplitude",
                            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    }
                }

                object val = _amplitudeField != null
                    ? _amplitudeField.GetValue(capture)
                    : _amplitudeProp?.GetValue(capture);

                // Only a boxed float is accepted. Any other Amplitude type logs and returns 0
                // every frame.
                if (val is float f)
                    return f;

                Debug.Log("[EC] amplitude member not found or wrong type");
            }
            catch (Exception e)
            {
                Debug.Log("[EC] GetLocalMicAmplitude exception: " + e);
            }

            return 0f;
        }
    }
}
