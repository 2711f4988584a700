/*
 * Turns the head and eye bones of a player's replacement model toward nearby things of interest,
 * on top of the animated pose. Update finds the model root by reflection on a sibling component
 * whose type is named EmotionController and caches the bones, clearing them when the root changes.
 * It then ticks glance timers and picks a target by priority: living enemies, recently talking
 * players, then brief glances at loose items and interactables, all inside a facing cone.
 * LateUpdate turns the head within yaw and pitch limits and the eyes within a cone, easing both
 * with Slerp.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using GameNetcodeStuff;

namespace EmotionController
{
    /// <summary>
    /// A very late execution order makes this LateUpdate run after most other scripts' LateUpdate
    /// and after the Animator has posed the bones, so the rotations written here override that
    /// pose.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public class HeadTrackController : MonoBehaviour
    {
        /// <summary>Mixamo metarig path to head bone. Adjust in Inspector if needed.</summary>
        public List<string> headBonePaths = new List<string>
        {
            "Armature/Hips/Spine/Chest/Upper Chest/Neck/Head",
            "Armature/Root.001/Hips/Spine/Chest/Upper Chest/Neck/Head"
        };

        /// <summary>
        /// Tried in order against the model root, and the first match wins, as with the head paths.
        /// Eyes are looked up only when eye tracking is enabled for the model.
        /// </summary>
        public List<string> leftEyeBonePaths = new List<string>
        {
            "Armature/Hips/Spine/Chest/Upper Chest/Neck/Head/Left Eye",
            "Armature/Root.001/Hips/Spine/Chest/Upper Chest/Neck/Head/Left Eye"
        };
        public List<string> rightEyeBonePaths = new List<string>
        {
            "Armature/Hips/Spine/Chest/Upper Chest/Neck/Head/Right Eye",
            "Armature/Root.001/Hips/Spine/Chest/Upper Chest/Neck/Head/Right Eye"
        };

        /// <summary>Max head yaw/pitch angle in degrees (legacy blended angle).</summary>
        public float maxHeadAngle = 30f;
        /// <summary>Max eye yaw/pitch angle.</summary>
        public float maxEyeAngle = 25f;
        /// <summary>Head rotation speed (lower = slower, smoother).</summary>
        public float turnSpeed = 6f;
        /// <summary>Eye rotation speed.</summary>
        public float eyeTurnSpeed = 10f;
        /// <summary>Head rest local rotation (from rig).</summary>
        private Quaternion _headBoneRestLocalRotation;
        /// <summary>Eye rest local rotations (from rig).</summary>
        private Quaternion _leftEyeRestLocalRotation;
        private Quaternion _rightEyeRestLocalRotation;
        /// <summary>Smoothed head rotation so motion is stable.</summary>
        private Quaternion _smoothedHeadLocalRotation;
        private Quaternion _smoothedLeftEyeLocalRotation;
        private Quaternion _smoothedRightEyeLocalRotation;
        /// <summary>
        /// False means the next apply snaps straight to the target instead of easing. Update clears
        /// both flags when the model root changes, so a new rig never blends from the old rig's
        /// rotation.
        /// </summary>
        private bool _hasSmoothedHead = false;
        private bool _hasSmoothedEyes = false;
        private Transform _leftEyeBone;
        private Transform _rightEyeBone;

        /// <summary>
        /// Overwritten in Awake with a fixed set of layers, so a value assigned before Awake does
        /// not survive.
        /// </summary>
        public LayerMask lookableLayerMask;

        private PlayerControllerB _player;
        private Transform _headBone;
        /// <summary>
        /// Chosen in Update by PickBestLookTarget and read on every LateUpdate; null means return
        /// to the rest pose.
        /// </summary>
        private Transform _currentLookTarget;
        private float _nextReevaluateTime;

        public float pickupSearchRadius = 4f;
        public float talkerSearchRadius = 6f;
        public float enemySearchRadius = 8f;
        /// <summary>
        /// At 0 the target is re-picked on every Update.
        /// </summary>
        public float targetReevaluateInterval = 0.0f;
        /// <summary>
        /// Seconds a player stays a talker candidate after the last frame their voice crossed the
        /// talk threshold.
        /// </summary>
        public float talkerHoldDuration = 3f;
        /// <summary>Last time we believed this player was speaking (used to keep short talking retention).</summary>
        private Dictionary<PlayerControllerB, float> _lastHeardTalkingTime = new Dictionary<PlayerControllerB, float>();
        /// <summary>
        /// Cached reflection handle, shared by all instances and looked up on first use.
        /// </summary>
        private static FieldInfo _voiceField;
        public float maxHeadYawAngle = 40f;
        public float maxHeadPitchUpAngle = 18f;
        public float maxHeadPitchDownAngle = 25f;
        public float maxFacingAngle = 60f;

        /// <summary>
        /// Seconds a chosen item or interactable is held. The cooldown, 0 by default, then blocks
        /// new glances for that long.
        /// </summary>
        public float itemGlanceDuration = 2.5f;
        public float itemGlanceCooldown = 0f;

        private enum LookTargetType
        {
            None,
            Enemy,
            Talker,
            Item,
            Interactable
        }

        private LookTargetType _currentLookTargetType = LookTargetType.None;
        private Transform _lastLoggedTarget;
        /// <summary>
        /// Decremented in Update by frame time and only tested against 0, so they may end slightly
        /// negative.
        /// </summary>
        private float _glanceTimer = 0f;
        private float _glanceCooldownTimer = 0f;

        /// <summary>Per-target-instance memory of recent glances (item/interactable), with timestamp.</summary>
        private Dictionary<Transform, float> _recentGlanceExpiry = new Dictionary<Transform, float>();
        /// <summary>
        /// Seconds a glanced-at instance is skipped once its glance ends, tracked in
        /// _recentGlanceExpiry.
        /// </summary>
        public float glanceMemoryDuration = 60f;

        /// <summary>
        /// Compared case-insensitively with the model root name minus any bracketed suffix; a match
        /// adds the pitch offset below.
        /// </summary>
        public List<string> childModelNames = new List<string>
        {
            "Dori"
        };
        /// <summary>
        /// Degrees added to the computed head pitch, so a smaller model tilts its head up
        /// further to reach the same target.
        /// </summary>
        public float childModelHeadPitchOffset = 15f;
        private bool _isChildModelForThisModel = false;

        /// <summary>
        /// Empty by default, so every model gets eye tracking unless names are added.
        /// </summary>
        public List<string> nonEyeTrackingModelNames = new List<string>
        {
        };
        private bool _eyeTrackingDisabledForThisModel = false;
        /// <summary>
        /// Last root seen by Update; a different root triggers a fresh bone lookup.
        /// </summary>
        private GameObject _lastCheckedModelRoot;

        private Component _cachedEmotionController;

        /// <summary>
        /// Without a PlayerControllerB the component disables itself, so Update and LateUpdate
        /// never run.
        /// </summary>
        private void Awake()
        {
            _player = GetComponent<PlayerControllerB>();
            if (_player == null)
            {
                enabled = false;
                return;
            }

            lookableLayerMask = LayerMask.GetMask("Enemies", "Player", "Props", "InteractableObject", "MapHazards");
        }

        /// <summary>
        /// Matches by type name rather than type, so no compile-time reference to the controller is
        /// needed. The first match is cached; a destroyed one compares equal to null in Unity and
        /// is searched for again.
        /// </summary>
        private Component GetEmotionController()
        {
            if (_cachedEmotionController == null)
            {
                var comps = GetComponents<Component>();
                foreach (var c in comps)
                {
                    if (c != null && c.GetType().Name == "EmotionController")
                    {
                        _cachedEmotionController = c;
                        break;
                    }
                }
            }
            return _cachedEmotionController;
        }

        /// <summary>
        /// Calls the controller's public GetModelRootForExternalUse by reflection. Returns null if
        /// there is no controller, no such method, or the result is not a GameObject.
        /// </summary>
        private GameObject GetModelRootFromController()
        {
            var ec = GetEmotionController();
            if (ec == null) return null;
            var getter = ec.GetType().GetMethod("GetModelRootForExternalUse", BindingFlags.Public | BindingFlags.Instance);
            return getter?.Invoke(ec, null) as GameObject;
        }

        /// <summary>
        /// With no controller at all, tracking is allowed; with a controller that lacks the method,
        /// it is not.
        /// </summary>
        private bool IsModelAllowedFromController()
        {
            var ec = GetEmotionController();
            if (ec == null) return true;

            var method = ec.GetType().GetMethod("IsModelAllowedForExternalUse", BindingFlags.Public | BindingFlags.Instance);
            return method != null && (bool)method.Invoke(ec, null);
        }

        private void LateUpdate()
        {
            // Skipped until Update has resolved a head bone.
            if (_headBone == null) return;
            ApplyHeadRotation();
            ApplyEyeRotation();
        }

        private void Update()
        {
            var modelRoot = GetModelRootFromController();
            // A new root, including a change to null, drops every cached bone and the smoothing
            // state, and the lookup below then rebinds them.
            if (modelRoot != _lastCheckedModelRoot)
            {
                _lastCheckedModelRoot = modelRoot;

                _headBone = null;
                _leftEyeBone = null;
                _rightEyeBone = null;
                _hasSmoothedHead = false;
                _hasSmoothedEyes = false;
            }

            if (_headBone == null)
            {
                // Retries the lookup each frame until the head bone is found; no target is picked
                // before that.
                if (!IsModelAllowedFromController()) return;
                TryResolveHeadBone();
                if (_headBone == null) return;
            }

            if (_glanceTimer > 0f)
            {
                _glanceTimer -= Time.deltaTime;
            }
            if (_glanceCooldownTimer > 0f)
            {
                _glanceCooldownTimer -= Time.deltaTime;
            }

            // _nextReevaluateTime starts at 0, so the first Update with a head bone picks a target
            // at once.
            if (Time.time >= _nextReevaluateTime)
            {
                _nextReevaluateTime = Time.time + targetReevaluateInterval;
                PickBestLookTarget();
            }
        }

        private void TryResolveHeadBone()
        {
            if (!IsModelAllowedFromController()) return;

            var root = GetModelRootFromController();
            if (root == null) return;

            // The flags are set again on every resolve, so they follow the current model.
            var baseName = GetBaseModelName(root);
            _eyeTrackingDisabledForThisModel = IsModelInExclusionList(baseName, nonEyeTrackingModelNames);
            _isChildModelForThisModel = IsModelInExclusionList(baseName, childModelNames);

            // Always resolve the head so the model can look at targets, even when eye tracking is disabled.
            foreach (var path in headBonePaths)
            {
                // Transform.Find takes the slash-separated path relative to the root.
                var headBone = root.transform.Find(path);
                if (headBone != null)
                {
                    _headBone = headBone;
                    _headBoneRestLocalRotation = headBone.localRotation;
                    break;
                }
            }
            // Models without eye tracking: head turn only, no eye bone tracking.
            if (_eyeTrackingDisabledForThisModel) return;
            // If only one eye is found, ApplyEyeRotation leaves both eyes alone, since it needs
            // both.
            foreach (var path in leftEyeBonePaths)
            {
                var bone = root.transform.Find(path);
                if (bone != null)
                {
                    _leftEyeBone = bone;
                    _leftEyeRestLocalRotation = bone.localRotation;
                    break;
                }
            }
            foreach (var path in rightEyeBonePaths)
            {
                var bone = root.transform.Find(path);
                if (bone != null)
                {
                    _rightEyeBone = bone;
                    _rightEyeRestLocalRotation = bone.localRotation;
                    break;
                }
            }
        }

        /// <summary>
        /// Each call ends in one SetLookTarget or in keeping the current glance. Enemies and
        /// talkers take over from anything, including a glance in progress and the cooldown.
        /// </summary>
        private void PickBestLookTarget()
        {
            if (_player == null || _headBone == null) return;

            // Expire old item/interactable memories
            PruneExpiredGlanceMemory();

            // 1) Enemies (highest priority)
            var enemy = FindNearestEnemy();
            if (enemy != null)
            {
                SetLookTarget(enemy, LookTargetType.Enemy);
                return;
            }

            // 2) Talking players
            var talker = FindNearestTalkingPlayer();
            if (talker != null)
            {
                SetLookTarget(talker, LookTargetType.Talker);
                return;
            }

            // 3) After each glance, cooldown before new items/interactables
            if (_glanceCooldownTimer > 0f)
            {
                // While the cooldown runs, the head faces forward rather than keeping the last
                // glance.
                SetLookTarget(null, LookTargetType.None);
                return;
            }

            // 4) If currently on an item or interactable, keep it until the glance timer ends
            if (_currentLookTargetType == LookTargetType.Item || _currentLookTargetType == LookTargetType.Interactable)
            {
                if (_glanceTimer > 0f)
                {
                    // The held item is not re-checked for range or facing while the timer runs.
                    return;
                }
                // Glance expired: remember this instance, cooldown, then look away
                if (_currentLookTarget != null)
                {
                    // Example: a glance ending at t=100 hides that instance until t=160 with the
                    // default memory of 60 seconds.
                    _recentGlanceExpiry[_currentLookTarget] = Time.time + glanceMemoryDuration;
                }
                // Looking away here lets the next call reach the pickup search, where this
                // instance is now skipped.
                _glanceCooldownTimer = itemGlanceCooldown;
                SetLookTarget(null, LookTargetType.None);
                return;
            }

            // 5) Pickupable items (skip if this instance was glanced at recently)
            var pickup = FindNearestPickupable();
            // Only the nearest pickup is tested against memory. If it was glanced at recently, the
            // search falls through to interactables instead of trying the next-nearest pickup.
            if (pickup != null && !IsRecentlyGlanced(pickup))
            {
                SetLookTarget(pickup, LookTargetType.Item);
                return;
            }

            // 6) Interactables (buttons, etc.) (skip if this instance was glanced at recently)
            var interactable = FindNearestInteractable();
            if (interactable != null && !IsRecentlyGlanced(interactable))
            {
                SetLookTarget(interactable, LookTargetType.Interactable);
                return;
            }

            // 7) Nothing, face forward
            SetLookTarget(null, LookTargetType.None);
        }

        /// <summary>True if this target instance was glanced at within the glance memory duration.</summary>
        private bool IsRecentlyGlanced(Transform target)
        {
            if (!_recentGlanceExpiry.TryGetValue(target, out float expiry)) return false;
            return Time.time < expiry;
        }

        /// <summary>Remove expired entries from the glance memory.</summary>
        private void PruneExpiredGlanceMemory()
        {
            // Keys are gathered first and removed afterwards because a Dictionary cannot be
            // changed while it is enumerated. A key that compares equal to null is a destroyed
            // Transform and is dropped too.
            if (_recentGlanceExpiry.Count == 0) return;
            List<Transform> toRemove = null;
            foreach (var kv in _recentGlanceExpiry)
            {
                if (kv.Key == null || Time.time >= kv.Value)
                {
                    if (toRemove == null) toRemove = new List<Transform>();
                    toRemove.Add(kv.Key);
                }
            }
            if (toRemove != null)
            {
                foreach (var t in toRemove)
                    _recentGlanceExpiry.Remove(t);
            }
        }

        private void SetLookTarget(Transform target, LookTargetType type)
        {
            // Only a change of target restarts the glance timer; choosing the same item again
            // leaves the running timer as it is.
            bool changed = target != _currentLookTarget;
            _currentLookTarget = target;
            _currentLookTargetType = type;

            if (changed)
            {
                LogTargetChangeIfNeeded();

                if (type == LookTargetType.Item || type == LookTargetType.Interactable)
                {
                    _glanceTimer = itemGlanceDuration;
                }
                else
                {
                    _glanceTimer = 0f;
                }
            }
        }

        private void LogTargetChangeIfNeeded()
        {
            // Only records the latest target; nothing is written out here.
            if (_currentLookTarget == _lastLoggedTarget) return;
            _lastLoggedTarget = _currentLookTarget;
        }

        /// <summary>
        /// Example: "Dori (Clone)" is cut at the bracket and trimmed to "Dori". A name with no
        /// bracket is returned whole, and a null root gives an empty string.
        /// </summary>
        private string GetBaseModelName(GameObject modelRoot)
        {
            if (modelRoot == null) return string.Empty;

            string name = modelRoot.name;
            int idx = name.IndexOf('(');
            if (idx >= 0)
            {
                name = name.Substring(0, idx).TrimEnd();
            }
            return name;
        }

        /// <summary>
        /// Whole-name match ignoring case, not a substring test; empty names and empty entries
        /// never match.
        /// </summary>
        private bool IsModelInExclusionList(string baseName, List<string> exclusionList)
        {
            if (string.IsNullOrEmpty(baseName)) return false;

            foreach (var entry in exclusionList)
            {
                if (string.IsNullOrEmpty(entry)) continue;

                if (string.Equals(baseName, entry, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private Transform FindNearestEnemy()
        {
            // The sphere is centred on the head bone, uses the lookable layers and includes
            // trigger colliders.
            var colliders = Physics.OverlapSphere(
                _headBone.position,
                enemySearchRadius,
                lookableLayerMask,
                QueryTriggerInteraction.Collide
            );

            Transform best = null;
            float bestDistSq = float.MaxValue;

            foreach (var col in colliders)
            {
                // Any collider under an enemy reaches its EnemyAICollisionDetect through
                // GetComponentInParent. Distance is then measured to the enemy's main script
                // transform, so several colliders of one enemy resolve to the same candidate.
                var detect = col.GetComponentInParent<EnemyAICollisionDetect>();
                if (detect == null || detect.mainScript == null)
                {
                    continue;
                }

                if (detect.mainScript.isEnemyDead)
                {
                    continue;
                }

                // The cone is measured from the player body's forward, not from the head.
                if (!IsWithinFacingCone(detect.mainScript.transform.position))
                {
                    continue;
                }

                float dist = Vector3.Distance(_headBone.position, detect.mainScript.transform.position);
                if (dist < bestDistSq)
                {
                    bestDistSq = dist;
                    best = detect.mainScript.transform;
                }
            }

            return best;
        }

        private Transform FindNearestPickupable()
        {
            var colliders = Physics.OverlapSphere(
                _headBone.position,
                pickupSearchRadius,
                lookableLayerMask,
                QueryTriggerInteraction.Collide
            );

            Transform best = null;
            float bestDistSq = float.MaxValue;

            foreach (var col in colliders)
            {
                var grabbable = col.GetComponentInParent<GrabbableObject>();
                if (grabbable == null)
                {
                    continue;
                }

                // Items in a hand or in an inventory are not glanced at.
                if (grabbable.isHeld || grabbable.isPocketed)
                {
                    continue;
                }

                if (!IsWithinFacingCone(grabbable.transform.position))
                {
                    continue;
                }

                float dist = Vector3.Distance(_headBone.position, grabbable.transform.position);
                if (dist < bestDistSq)
                {
                    bestDistSq = dist;
                    best = grabbable.transform;
                }
            }

            return best;
        }

        /// <summary>
        /// Uses the pickup radius rather than a radius of its own.
        /// </summary>
        private Transform FindNearestInteractable()
        {
            var colliders = Physics.OverlapSphere(
                _headBone.position,
                pickupSearchRadius,
                lookableLayerMask,
                QueryTriggerInteraction.Collide
            );

            Transform best = null;
            float bestDistSq = float.MaxValue;

            foreach (var col in colliders)
            {
                var interact = col.GetComponentInParent<InteractTrigger>();
                if (interact == null)
                {
                    continue;
                }

                if (!IsWithinFacingCone(interact.transform.position))
                {
                    continue;
                }

                float dist = Vector3.Distance(_headBone.position, interact.transform.position);
                if (dist < bestDistSq)
                {
                    bestDistSq = dist;
                    best = interact.transform;
                }
            }

            return best;
        }

        private Transform FindNearestTalkingPlayer()
        {
            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return null;

            Transform best = null;
            float bestDistSq = float.MaxValue;

            // Walks every player slot instead of running a physics query, skipping self,
            // uncontrolled slots and dead players.
            foreach (var other in round.allPlayerScripts)
            {
                if (other == null || other == _player) continue;
                if (!other.isPlayerControlled || other.isPlayerDead) continue;

                float amp = GetPlayerVoiceAmplitude(other);
                const float talkThreshold = 0.03f;

                // Amplitude at or above 0.03 stamps the current time, and the player then stays a
                // candidate until talkerHoldDuration has passed. Example: last stamped at t=10
                // with the default 3 seconds, the player is still eligible at t=12.5 and dropped
                // at t=13.1. Stamps are only refreshed when this search runs, which
                // PickBestLookTarget skips while an enemy is found.
                bool isSpeakingNow = amp >= talkThreshold;
                if (isSpeakingNow)
                {
                    _lastHeardTalkingTime[other] = Time.time;
                }

                if (!_lastHeardTalkingTime.TryGetValue(other, out float lastHeard) || Time.time - lastHeard > talkerHoldDuration)
                {
                    continue;
                }

                // This is a linear distance from Vector3.Distance and is compared directly with
                // the radius.
                float distSq = Vector3.Distance(_headBone.position, other.transform.position);
                if (distSq > talkerSearchRadius) continue;

                if (!IsWithinFacingCone(other.transform.position))
                {
                    continue;
                }

                if (distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    // Aims at the player's gameplay camera when present, which gives a point at
                    // head height, and otherwise at the player root.
                    best = other.gameplayCamera != null ? other.gameplayCamera.transform : other.transform;
                }
            }

            return best;
        }

        /// <summary>
        /// Reads the non-public voicePlayerState through reflection and returns its amplitude when
        /// positive. Otherwise, and only for the local player, it asks the voice chat module for
        /// that player by local name. Any exception yields 0, as does every other fallback.
        /// </summary>
        private float GetPlayerVoiceAmplitude(PlayerControllerB other)
        {
            try
            {
                if (_voiceField == null)
                {
                    _voiceField = typeof(PlayerControllerB)
                        .GetField("voicePlayerState", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }

                Dissonance.VoicePlayerState state = null;
                if (_voiceField != null)
                {
                    state = _voiceField.GetValue(other) as Dissonance.VoicePlayerState;
                }

                if (state != null)
                {
                    float amp = state.Amplitude;
                    if (amp > 0f)
                        return amp;
                }

                var round = StartOfRound.Instance;
                if (round != null && round.voiceChatModule != null)
                {
                    bool isLocalPlayer = other == GameNetworkManager.Instance?.localPlayerController;
                    if (isLocalPlayer)
                    {
                        var name = round.voiceChatModule.LocalPlayerName;
                        if (!string.IsNullOrEmpty(name))
                        {
                            var localVp = round.voiceChatModule.FindPlayer(name);
                            if (localVp != null)
                            {
                                return localVp.Amplitude;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return 0f;
        }

        private void ApplyHeadRotation()
        {
            Quaternion targetLocalRotation;
            if (_currentLookTarget == null)
            {
                targetLocalRotation = _headBoneRestLocalRotation;
            }
            else
            {
                // Targets within 0.01 units (squared length below 0.0001) give no stable
                // direction, so the head stays at rest.
                Vector3 dirWorld = _currentLookTarget.position - _headBone.position;
                if (dirWorld.sqrMagnitude < 0.0001f)
                {
                    targetLocalRotation = _headBoneRestLocalRotation;
                }
                else
                {
                    dirWorld.Normalize();
                    // localRotation is relative to the parent, so the direction is expressed in
                    // the parent's space to match it.
                    Vector3 dirLocal = _headBone.parent.InverseTransformDirection(dirWorld);

                    float headPitchBias = _isChildModelForThisModel ? childModelHeadPitchOffset : 0f;

                    targetLocalRotation = ClampDirectionYawPitch(
                        _headBoneRestLocalRotation,
                        dirLocal,
                        maxHeadYawAngle,
                        maxHeadPitchUpAngle,
                        maxHeadPitchDownAngle,
                        headPitchBias);
                }
            }

            if (!_hasSmoothedHead)
            {
                _smoothedHeadLocalRotation = targetLocalRotation;
                _hasSmoothedHead = true;
            }
            else
            {
                // Using t = deltaTime * turnSpeed gives exponential easing: at 60 fps with speed
                // 6, the head covers about a tenth of the remaining angle each frame. Slerp clamps
                // t to 1, so very long frames snap.
                _smoothedHeadLocalRotation = Quaternion.Slerp(
                    _smoothedHeadLocalRotation,
                    targetLocalRotation,
                    Time.deltaTime * turnSpeed);
            }

            _headBone.localRotation = _smoothedHeadLocalRotation;
        }

        /// <summary>
        /// Measures the direction against the rest pose's own forward, right and up axes, so the
        /// angles are relative to the rig's rest pose. Yaw and pitch each come from atan2 against
        /// the forward component. Example: a direction with equal parts right and forward gives yaw
        /// 45, which is clamped to 40 with the default limit.
        /// </summary>
        private static Quaternion ClampDirectionYawPitch(
            Quaternion restLocalRotation,
            Vector3 directionLocal,
            float maxYaw,
            float maxPitchUp,
            float maxPitchDown,
            float pitchBiasDegrees = 0f)
        {
            Vector3 forward = restLocalRotation * Vector3.forward;
            Vector3 right = restLocalRotation * Vector3.right;
            Vector3 up = restLocalRotation * Vector3.up;

            float forwardDot = Vector3.Dot(directionLocal, forward);
            float rightDot = Vector3.Dot(directionLocal, right);
            float upDot = Vector3.Dot(directionLocal, up);

            float yaw = Mathf.Atan2(rightDot, forwardDot) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(upDot, forwardDot) * Mathf.Rad2Deg;

            // With a bias of 15 and a raw pitch of 10, pitch becomes 25 (then clamped to the up
            // limit) and the head tilts further up.
            pitch += pitchBiasDegrees;

            yaw = Mathf.Clamp(yaw, -maxYaw, maxYaw);
            // Each side of zero has its own limit: with the defaults, pitch is kept between -25
            // (down) and 18 (up).
            pitch = pitch >= 0f
                ? Mathf.Clamp(pitch, 0f, maxPitchUp)
                : Mathf.Clamp(pitch, -maxPitchDown, 0f);

            // Unity's positive X rotation tips forward downward, so pitch is negated to make
            // positive values look up. The offset is applied after the rest rotation, in its
            // frame.
            Quaternion local = restLocalRotation * Quaternion.Euler(-pitch, yaw, 0f);
            return local;
        }

        private void ApplyEyeRotation()
        {
            // Both eyes must be bound. When eye tracking is disabled for the model neither is, so
            // this returns at once.
            if (_leftEyeBone == null || _rightEyeBone == null) return;

            Quaternion leftTarget;
            Quaternion rightTarget;

            if (_currentLookTarget == null)
            {
                leftTarget = _leftEyeRestLocalRotation;
                rightTarget = _rightEyeRestLocalRotation;
            }
            else
            {
                leftTarget = ComputeEyeTargetRotation(_leftEyeBone, _leftEyeRestLocalRotation);
                rightTarget = ComputeEyeTargetRotation(_rightEyeBone, _rightEyeRestLocalRotation);
            }

            if (!_hasSmoothedEyes)
            {
                _smoothedLeftEyeLocalRotation = leftTarget;
                _smoothedRightEyeLocalRotation = rightTarget;
                _hasSmoothedEyes = true;
            }
            else
            {
                _smoothedLeftEyeLocalRotation = Quaternion.Slerp(
                    _smoothedLeftEyeLocalRotation,
                    leftTarget,
                    Time.deltaTime * eyeTurnSpeed);
                _smoothedRightEyeLocalRotation = Quaternion.Slerp(
                    _smoothedRightEyeLocalRotation,
                    rightTarget,
                    Time.deltaTime * eyeTurnSpeed);
            }

            _leftEyeBone.localRotation = _smoothedLeftEyeLocalRotation;
            _rightEyeBone.localRotation = _smoothedRightEyeLocalRotation;
        }

        /// <summary>
        /// Called only when _currentLookTarget is set. Each eye aims from its own position, so the
        /// two eyes converge on near targets.
        /// </summary>
        private Quaternion ComputeEyeTargetRotation(Transform eyeBone, Quaternion eyeRestLocalRotation)
        {
            // Direction in world space from eye bone to current look target.
            Vector3 dirWorld = _currentLookTarget.position - eyeBone.position;
            if (dirWorld.sqrMagnitude < 0.0001f)
                return eyeRestLocalRotation;
            dirWorld.Normalize();

            // Direction relative to the eye's parent (no roll).
            Vector3 dirLocal = eyeBone.parent.InverseTransformDirection(dirWorld);

            // Clamp direction relative to eye's rest forward, not world forward.
            Vector3 forward = (eyeRestLocalRotation * Vector3.forward).normalized;
            // Limits the turn to maxEyeAngle (25 by default) from the rest forward.
            Vector3 clampedLocalDir = ClampDirectionToCone(forward, dirLocal, maxEyeAngle);

            // Rotation that turns the rest forward direction toward the clamped direction.
            Quaternion deltaRot = Quaternion.FromToRotation(forward, clampedLocalDir);
            // Left-multiplying applies the turn in the parent's space on top of the rest rotation,
            // which keeps the rest pose's roll.
            Quaternion newLocal = deltaRot * eyeRestLocalRotation;
            return newLocal;
        }

        /// <summary>
        /// Uses the full 3D angle between the player body's forward and the target, so height
        /// counts as well; with the default 60 this is a 120-degree cone. A target at the player's
        /// own position counts as inside.
        /// </summary>
        private bool IsWithinFacingCone(Vector3 targetPosition)
        {
            if (_player == null) return true;

            Vector3 dir = targetPosition - _player.transform.position;
            if (dir.sqrMagnitude < 0.0001f)
                return true;

            float angle = Vector3.Angle(_player.transform.forward, dir);
            return angle <= maxFacingAngle;
        }

        // === Static helper ===

        private static Vector3 ClampDirectionToCone(Vector3 forward, Vector3 direction, float maxAngleDegrees)
        {
            // Directions already inside the cone pass through unchanged. Otherwise forward is
            // rotated toward the direction by exactly the limit: a direction 40 degrees off with a
            // 25 limit gives one 25 degrees off in the same plane. The zero magnitude delta keeps
            // forward's unit length.
            float angle = Vector3.Angle(forward, direction);
            if (angle <= maxAngleDegrees)
                return direction;

            return Vector3.RotateTowards(forward, direction, maxAngleDegrees * Mathf.Deg2Rad, 0f);
        }
    }
}
