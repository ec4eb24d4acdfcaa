/*
 * Runs a single controller that borrows the game's Raven to ask the local player for
 * discovery-sharing consent, then hands the bird back unchanged. BeginWelcome builds a queued
 * RavenText and spawns the raven prefab if none exists. TryGetWelcomeText then serves that text,
 * and PrepareRaven reserves the bird and renames it to Munin. HandleWelcomeTalk opens the prompt,
 * SubmitChoice sends the answer, and ReceiveConsentStatus shows a farewell through the raven's own
 * Talk. After the farewell timer in LateUpdate, AllowFlyAway starts the departure, and
 * TraceRavenUpdate sees the away state and restores the identity. Raven text then stays suppressed
 * until the player walks away. All static entry points share state through the one instance in
 * _instance.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DiscoverySync.UI
{
    internal sealed class MuninConsentRaven : MonoBehaviour
    {
        /// <summary>
        /// This is an upper bound on how long the farewell shows, not the exact time: the duration
        /// is Mathf.Min(raven.m_dialogVisibleTime, 2.5), so a 5-second dialog time gives 2.5 and a
        /// 2-second one gives 2.
        /// </summary>
        private const float FarewellSeconds = 2.5f;
        /// <summary>
        /// Awake sets this and OnDestroy clears it. Every static entry point returns early or logs
        /// a warning while it is null.
        /// </summary>
        private static MuninConsentRaven _instance;

        /// <summary>
        /// A non-null value means a visit is queued. HandleWelcomeTalk matches it by reference
        /// rather than by key to recognise our own dialogue.
        /// </summary>
        private Raven.RavenText _welcomeText;
        /// <summary>
        /// This is the Raven reserved for the current visit, set by the first PrepareRaven call. It
        /// is kept after the flight ends so ShouldSuppressRavenText can still match it.
        /// </summary>
        private Raven _raven;
        /// <summary>
        /// This is the Raven whose state the trace methods watch. It is cleared on its own,
        /// separately from _raven, once the bird reaches the away state.
        /// </summary>
        private Raven _traceRaven;
        private string _worldId;
        /// <summary>
        /// This is the raven's position when its departure began. Suppression ends once the local
        /// player is farther than m_despawnDistance from it.
        /// </summary>
        private Vector3 _departurePosition;
        private string _lastTraceName;
        private Raven.RavenText _lastTraceText;
        /// <summary>
        /// The original Munin flag and name are captured once per reservation.
        /// _ravenIdentityCaptured makes RestoreRavenIdentity act only once.
        /// </summary>
        private bool _originalMuninState;
        private string _originalRavenName;
        private bool _ravenIdentityCaptured;
        /// <summary>
        /// _promptOpen is set when the player talks to Munin. _awaitingChoice covers the time from
        /// sending a choice to the server's reply and blocks duplicate sends.
        /// </summary>
        private bool _promptOpen;
        private bool _awaitingChoice;
        /// <summary>
        /// _farewellShowing lasts from the consent result until the departure completes.
        /// _departureInProgress lasts from the allowed fly-away until the away state is seen.
        /// </summary>
        private bool _farewellShowing;
        private bool _changingMind;
        private bool _departureInProgress;
        private bool _suppressRavenTextUntilPlayerLeaves;
        private bool _ravenSuppressionLogged;
        /// <summary>
        /// These fields cache the last traced values, so TraceRavenUpdate and TraceCanHide log only
        /// when something changes instead of every frame.
        /// </summary>
        private bool _hasTraceState;
        private bool _hasCanHideTrace;
        private bool _lastCanHideAllowed;
        private bool _lastTraceIsMunin;
        private bool _lastTraceSpawned;
        private bool _lastTraceFlying;
        private bool _lastTraceAway;
        private bool _lastTraceHasTalked;
        private bool _lastTraceDialogVisible;
        /// <summary>
        /// This is an unscaled-time deadline for clearing the farewell text. A value of 0 means no
        /// timer is pending.
        /// </summary>
        private float _farewellClearAt;
        /// <summary>
        /// This flag is never reset by ClearWelcome, so the missing-prefab warning appears at most
        /// once per controller.
        /// </summary>
        private bool _missingPrefabWarningShown;

        /// <summary>
        /// Unlike QueueChangeMind, this respects the enabled setting and does nothing when the mod
        /// is disabled.
        /// </summary>
        public static void QueueWelcome(string worldId)
        {
            if (!ModConfig.Enabled.Value)
                return;

            if (_instance == null)
            {
                Plugin.Log.LogWarning("Could not queue Munin's discovery welcome: its controller is unavailable.");
                return;
            }

            _instance.BeginWelcome(worldId, false);
        }

        /// <summary>
        /// A change-of-mind request is ignored while a prompt is open or a send is pending. It is
        /// also ignored when a first-time welcome for the same world is already queued, because
        /// that welcome will ask the question anyway.
        /// </summary>
        public static void QueueChangeMind(string worldId)
        {
            if (_instance == null)
            {
                Plugin.Log.LogWarning("Could not call Munin to change the discovery choice: his controller is unavailable.");
                return;
            }

            if (_instance._promptOpen || _instance._awaitingChoice)
                return;

            if (_instance._welcomeText != null && !_instance._changingMind && _instance._worldId == worldId)
                return;

            _instance.BeginWelcome(worldId, true);
        }

        /// <summary>
        /// Called with the raven's current text and animator, this reads visibility from animator
        /// state tags and dialog visibility from Chat. A departure counts as finished when the
        /// raven is now away after the previous call saw it visible or flying.
        /// </summary>
        public static void TraceRavenUpdate(Raven raven, Raven.RavenText currentText, bool hasTalked, Animator animator)
        {
            if (_instance == null || _instance._traceRaven != raven)
                return;

            bool isMunin = raven.m_isMunin;
            bool spawned = IsInAnimatorState(animator, "visible");
            bool flying = IsInAnimatorState(animator, "flying");
            bool away = IsInAnimatorState(animator, "away");
            bool dialogVisible = Chat.instance != null && Chat.instance.IsDialogVisible(raven.gameObject);
            string ravenName = raven.m_name;
            // This must be read before the cache below is overwritten, because it describes the
            // previous call's state.
            bool wasVisible = _instance._lastTraceSpawned || _instance._lastTraceFlying;

            if (!_instance._hasTraceState ||
                _instance._lastTraceIsMunin != isMunin ||
                _instance._lastTraceSpawned != spawned ||
                _instance._lastTraceFlying != flying ||
                _instance._lastTraceAway != away ||
                _instance._lastTraceHasTalked != hasTalked ||
                _instance._lastTraceDialogVisible != dialogVisible ||
                !ReferenceEquals(_instance._lastTraceText, currentText) ||
                _instance._lastTraceName != ravenName)
            {
                string textKey = currentText == null ? "<none>" : currentText.m_key;
                bool textIsMunin = currentText != null && currentText.m_munin;

                Plugin.DebugLog(
                    "Munin Raven trace: name='" + ravenName + "', munin=" + isMunin +
                    ", spawned=" + spawned + ", flying=" + flying + ", away=" + away +
                    ", animatorReady=" + (animator != null && animator.isInitialized) +
                    ", hasTalked=" + hasTalked + ", dialogVisible=" + dialogVisible +
                    ", textKey='" + textKey + "', textMunin=" + textIsMunin +
                    ", promptOpen=" + _instance._promptOpen +
                    ", farewellShowing=" + _instance._farewellShowing + ".");

                _instance._hasTraceState = true;
                _instance._lastTraceIsMunin = isMunin;
                _instance._lastTraceSpawned = spawned;
                _instance._lastTraceFlying = flying;
                _instance._lastTraceAway = away;
                _instance._lastTraceHasTalked = hasTalked;
                _instance._lastTraceDialogVisible = dialogVisible;
                _instance._lastTraceText = currentText;
                _instance._lastTraceName = ravenName;
            }

            // If our farewell departure is running, it is completed. Otherwise the raven left on
            // its own terms, so tracing simply stops and _raven is kept.
            if (away && wasVisible)
            {
                if (_instance._departureInProgress)
                {
                    _instance.CompleteConsentDeparture(raven);
                }
                else
                {
                    _instance._traceRaven = null;
                    _instance._hasTraceState = false;
                }
            }
        }

        /// <summary>
        /// Logs only when the allowed value differs from the last one seen for the traced raven.
        /// The first result after PrepareRaven is always logged because _hasCanHideTrace was reset
        /// there.
        /// </summary>
        public static void TraceCanHide(Raven raven, bool allowed)
        {
            if (_instance == null || _instance._traceRaven != raven ||
                (_instance._hasCanHideTrace && _instance._lastCanHideAllowed == allowed))
            {
                return;
            }

            Plugin.DebugLog(
                "Munin Raven CanHide result changed: allowed=" + allowed +
                ", promptOpen=" + _instance._promptOpen +
                ", farewellVisible=" + _instance.IsFarewellVisible(raven) +
                ", farewellShowing=" + _instance._farewellShowing + ".");
            _instance._hasCanHideTrace = true;
            _instance._lastCanHideAllowed = allowed;
        }

        /// <summary>
        /// Returning true means this method decided the text, possibly none. Returning false leaves
        /// the raven's normal selection alone. The suppression check comes first, so a departing
        /// Munin never picks up the welcome or ordinary hints.
        /// </summary>
        public static bool TryGetWelcomeText(Raven raven, ref Raven.RavenText result)
        {
            if (_instance == null)
                return false;

            if (_instance.ShouldSuppressRavenText(raven))
            {
                result = null;
                return true;
            }

            if (_instance._welcomeText == null)
                return false;

            if (_instance._raven != null && _instance._raven != raven)
            {
                // Another Raven checked text while the controller still owns our
                // queued dialogue. That other Raven gets no text.
                result = null;
                return true;
            }

            // Renaming happens on every request, not only the first, so the reserved raven stays
            // Munin while the welcome is pending.
            _instance.PrepareRaven(raven);
            result = _instance._welcomeText;
            return true;
        }

        /// <summary>
        /// Returns false for any text that is not the exact queued welcome object. A repeated
        /// interaction while the prompt is open is swallowed without showing the greeting again.
        /// </summary>
        public static bool HandleWelcomeTalk(Raven raven, Raven.RavenText currentText)
        {
            if (_instance == null || _instance._welcomeText == null ||
                !ReferenceEquals(_instance._welcomeText, currentText))
            {
                return false;
            }

            if (_instance._promptOpen)
            {
                Plugin.DebugLog("Munin consent interaction received while the consent prompt is already open.");
                return true;
            }

            _instance.PrepareRaven(raven);
            _instance._promptOpen = true;
            Plugin.DebugLog("Munin consent interaction opened the discovery consent prompt.");

            // The greeting is shown before the prompt opens. If Say cannot be found, only the
            // greeting is lost and the prompt still opens.
            _instance.Say(raven, ModLocalization.Get(_instance.GreetingKey));
            DiscoveryConsentPrompt.Show();
            return true;
        }

        /// <summary>
        /// This is true only for the reserved raven while the prompt is open or the farewell is
        /// actually on screen. Once the text is cleared it returns false.
        /// </summary>
        public static bool ShouldKeepRavenAvailable(Raven raven)
        {
            return _instance != null && _instance._raven == raven &&
                   (_instance._promptOpen || _instance.IsFarewellVisible(raven));
        }

        /// <summary>
        /// Returning false holds the raven in place. The checks run in order: an open prompt or
        /// visible farewell blocks the flight. A pending welcome, a running departure, or a
        /// just-finished farewell allows it. Anything else counts as an abandoned visit.
        /// </summary>
        public static bool AllowFlyAway(Raven raven)
        {
            if (_instance == null || _instance._raven != raven)
                return true;

            if (_instance._promptOpen || _instance.IsFarewellVisible(raven))
            {
                Plugin.DebugLog(
                    "Blocked Raven FlyAway: promptOpen=" + _instance._promptOpen +
                    ", farewellVisible=" + _instance.IsFarewellVisible(raven) +
                    ", welcomePending=" + (_instance._welcomeText != null) + ".");
                return false;
            }

            // An unanswered welcome may fly off, but it stays queued, so LateUpdate can spawn or
            // reuse a raven to offer it again.
            if (_instance._welcomeText != null)
            {
                Plugin.DebugLog("Allowed Raven FlyAway while consent welcome text is pending.");
                return true;
            }

            if (_instance._departureInProgress)
            {
                // Keep Munin's identity through the flight, then rename only
                // once the Raven has visibly entered the away state.
                return true;
            }

            // The first fly-away after the farewell text clears starts the departure. The position
            // recorded here is what ShouldSuppressRavenText later measures the player's distance
            // from.
            if (_instance._farewellShowing)
            {
                _instance._departureInProgress = true;
                _instance._departurePosition = raven.transform.position;
                _instance._ravenSuppressionLogged = false;
                Plugin.DebugLog("Starting Munin departure while preserving his identity through flight at " + _instance._departurePosition + ".");
                return true;
            }

            Plugin.DebugLog(
                "Allowed Raven FlyAway outside the consent farewell: dialogVisible=" +
                (Chat.instance != null && Chat.instance.IsDialogVisible(raven.gameObject)) +
                ", name='" + raven.m_name + "', munin=" + raven.m_isMunin + ".");

            // The player cancelled the dialogue without making a choice.
            _instance.RestoreRavenIdentity();
            // Dropping the reservation makes ShouldKeepRavenAvailable and AllowFlyAway treat this
            // bird as an ordinary raven again.
            _instance._raven = null;
            _instance._farewellShowing = false;
            return true;
        }

        /// <summary>
        /// Only one send is allowed while the prompt is open. If the network call returns false,
        /// the flag is reset so the player can submit again. The server's answer arrives through
        /// ReceiveConsentStatus or ReceiveConsentFailure.
        /// </summary>
        public static void SubmitChoice(bool declined)
        {
            if (_instance == null || !_instance._promptOpen || _instance._awaitingChoice)
                return;

            _instance._awaitingChoice = true;
            Plugin.DebugLog("Munin consent choice submitted: declined=" + declined + ".");
            if (!Plugin.Network.SetConsentDeclined(declined))
            {
                _instance._awaitingChoice = false;
                Plugin.Log.LogWarning("Could not send the discovery consent choice because the network is unavailable.");
            }
        }

        public static void ReceiveConsentStatus(bool accepted)
        {
            if (_instance == null)
            {
                Plugin.Log.LogWarning("Received a Munin consent result, but the Raven controller is unavailable.");
                return;
            }

            Plugin.DebugLog(
                "Munin consent result received: accepted=" + accepted +
                ", awaitingChoice=" + _instance._awaitingChoice +
                ", ravenAvailable=" + (_instance._raven != null) + ".");

            // Any queued welcome is discarded, because a status the player did not ask for already
            // settles the question.
            if (!_instance._awaitingChoice)
            {
                // Initial map metadata can arrive without a user action.
                _instance.ClearWelcome();
                return;
            }

            _instance._awaitingChoice = false;
            _instance._promptOpen = false;
            DiscoveryConsentPrompt.Close();

            // The prompt is already closed at this point. Without a reserved raven there is
            // nowhere to show the farewell, so the visit is dropped and any identity change is
            // undone.
            if (_instance._raven == null)
            {
                Plugin.Log.LogWarning("Could not show Munin's farewell because the raven is no longer available.");
                _instance.ClearWelcome();
                return;
            }

            Raven raven = _instance._raven;
            if (Chat.instance != null)
                Chat.instance.ClearNpcText(raven.gameObject);

            // Clearing the welcome stops TryGetWelcomeText from serving it again and stops
            // LateUpdate from spawning ravens for it.
            _instance._welcomeText = null;
            _instance._farewellShowing = true;
            Plugin.DebugLog("Showing Munin consent farewell: accepted=" + accepted + ", name='" + raven.m_name + "', munin=" + raven.m_isMunin + ".");

            // For example, a change-of-mind visit with accepted=false uses
            // munin_changemind_decline, while a first visit with accepted=true uses munin_accept.
            string farewellKey;
            if (_instance._changingMind)
            {
                farewellKey = accepted ? "munin_changemind_accept" : "munin_changemind_decline";
            }
            else
            {
                farewellKey = accepted ? "munin_accept" : "munin_decline";
            }

            // This is reset so a later visit defaults to the first-time wording unless it is
            // queued as a change of mind.
            _instance._changingMind = false;

            Raven.RavenText farewell = new Raven.RavenText
            {
                m_key = string.Empty,
                m_topic = string.Empty,
                m_text = ModLocalization.Get(farewellKey),
                m_label = string.Empty,
                m_static = false,
                m_isTutorial = true,
                m_munin = true,
                m_priority = int.MaxValue,
                m_alwaysSpawn = false
            };

            // These members are looked up by reflection on each result. If either is missing, the
            // whole visit is abandoned through ClearWelcome, which also restores the raven's name.
            FieldInfo currentTextField = AccessTools.Field(typeof(Raven), "m_currentText");
            MethodInfo talk = AccessTools.Method(typeof(Raven), "Talk");
            if (currentTextField == null || talk == null)
            {
                Plugin.Log.LogWarning("Could not display Munin's farewell because Raven's dialogue members were not found.");
                _instance.ClearWelcome();
                return;
            }

            // The farewell is stored as the raven's current text before Talk is invoked.
            currentTextField.SetValue(raven, farewell);

            // Use Raven.Talk itself, temporarily capping the long dialog
            // duration to keep the departure snappy.
            float originalLongDuration = raven.m_longDialogVisibleTime;
            float intendedFarewellDuration = Mathf.Min(raven.m_dialogVisibleTime, FarewellSeconds);
            // The finally block restores the raven's long dialog time even if Talk throws.
            try
            {
                raven.m_longDialogVisibleTime = intendedFarewellDuration;
                talk.Invoke(raven, null);
            }
            finally
            {
                raven.m_longDialogVisibleTime = originalLongDuration;
            }

            // Unscaled time keeps the deadline independent of Time.timeScale. LateUpdate compares
            // against this value to clear the text.
            _instance._farewellClearAt = Time.unscaledTime + intendedFarewellDuration;
            Plugin.DebugLog(
                "Munin farewell displayed: dialogVisible=" +
                (Chat.instance != null && Chat.instance.IsDialogVisible(raven.gameObject)) +
                ", duration=" + intendedFarewellDuration.ToString("0.##") + "s.");
        }

        /// <summary>
        /// Only the pending flag is cleared. The prompt stays open, so SubmitChoice accepts a
        /// retry.
        /// </summary>
        public static void ReceiveConsentFailure()
        {
            if (_instance == null || !_instance._awaitingChoice)
                return;

            _instance._awaitingChoice = false;
            Plugin.Log.LogWarning("The server could not save the discovery consent choice. The prompt remains open so you can retry.");
        }

        /// <summary>
        /// Drops any queued or running visit and restores the raven's identity.
        /// </summary>
        public static void Reset()
        {
            if (_instance != null)
                _instance.ClearWelcome();
        }

        /// <summary>
        /// Registers this controller. The most recent Awake wins.
        /// </summary>
        private void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Cleanup always runs, but _instance is nulled only if it still points here, so a newer
        /// controller stays registered.
        /// </summary>
        private void OnDestroy()
        {
            ClearWelcome();
            if (_instance == this)
                _instance = null;
        }

        private void LateUpdate()
        {
            // Keep a tiny controller alive and instantiate Valheim's raven prefab
            // once the welcome is actually waiting for a raven instance.
            if (_welcomeText != null)
                EnsureRavenExists();

            // When the farewell deadline passes, the deadline is zeroed first so this runs once.
            // Clearing the NPC text makes IsFarewellVisible false, and the next AllowFlyAway call
            // then starts the departure.
            if (_farewellShowing && _raven != null && _farewellClearAt > 0f &&
                Time.unscaledTime >= _farewellClearAt)
            {
                _farewellClearAt = 0f;
                // The deadline is already zeroed, so a missing chat system is not retried later.
                if (Chat.instance == null)
                {
                    Plugin.Log.LogWarning("Could not finish Munin's farewell because the chat system is unavailable.");
                    return;
                }

                Plugin.DebugLog(
                    "Munin consent farewell timer elapsed: dialogVisible=" +
                    Chat.instance.IsDialogVisible(_raven.gameObject) +
                    ", hasTalked=" + GetHasTalked(_raven) + ". Clearing dialogue for Valheim's normal Raven departure.");
                Chat.instance.ClearNpcText(_raven.gameObject);
            }
        }

        /// <summary>
        /// This picks the greeting wording from _changingMind, so that flag must be set before the
        /// welcome text is built.
        /// </summary>
        private string GreetingKey => _changingMind ? "munin_changemind_welcome" : "munin_welcome";

        /// <summary>
        /// A request for the same world and the same kind of visit that is already queued is
        /// ignored. Any other request first wipes all state, including a departure or suppression
        /// in progress. The text key joins a prefix with the world id, for example
        /// "DiscoverySync_Consent_" followed by that id.
        /// </summary>
        private void BeginWelcome(string worldId, bool changingMind)
        {
            if (_welcomeText != null && _worldId == worldId && _changingMind == changingMind)
                return;

            ClearWelcome();
            _worldId = worldId;
            _changingMind = changingMind;
            Plugin.DebugLog((changingMind ? "Queued Munin change-of-mind visit for world UID " : "Queued Munin discovery welcome for world UID ") + worldId + ".");
            _welcomeText = new Raven.RavenText
            {
                m_key = (changingMind ? "DiscoverySync_ChangeMind_" : "DiscoverySync_Consent_") + worldId,
                m_topic = string.Empty,
                m_text = ModLocalization.Get(GreetingKey),
                m_label = string.Empty,
                m_static = false,
                m_isTutorial = false,
                m_munin = true,
                m_priority = int.MaxValue,
                m_alwaysSpawn = false
            };

            EnsureRavenExists();
        }

        /// <summary>
        /// This acts only when a welcome is queued and no Raven exists yet. Because LateUpdate
        /// calls it every frame, it keeps retrying until the tutorial prefab becomes available,
        /// then spawns one at the world origin.
        /// </summary>
        private void EnsureRavenExists()
        {
            if (_welcomeText == null || Raven.IsInstantiated())
                return;

            Tutorial tutorial = Tutorial.instance;
            if (tutorial == null || tutorial.m_ravenPrefab == null)
            {
                if (!_missingPrefabWarningShown)
                {
                    Plugin.Log.LogWarning("Munin's discovery welcome is waiting for Valheim's raven prefab.");
                    _missingPrefabWarningShown = true;
                }
                return;
            }

            UnityEngine.Object.Instantiate(
                tutorial.m_ravenPrefab,
                Vector3.zero,
                Quaternion.identity);
        }

        /// <summary>
        /// Reserves the raven for this visit if none is reserved, resetting the trace caches, and
        /// always traces it again (a pending welcome may have flown off and come back) and applies
        /// the Munin flag and name.
        /// </summary>
        private void PrepareRaven(Raven raven)
        {
            // Capture identity state only for the first Raven reserved for
            // this welcome.
            if (_raven == null)
            {
                _raven = raven;
                _hasTraceState = false;
                _hasCanHideTrace = false;
                _originalMuninState = raven.m_isMunin;
                _originalRavenName = raven.m_name;
                _ravenIdentityCaptured = true;
                Plugin.DebugLog(
                    "Assigned Raven for Munin consent: originalName='" + _originalRavenName +
                    "', originalMunin=" + _originalMuninState +
                    ", position=" + raven.transform.position + ".");
            }

            _traceRaven = raven;
            raven.m_isMunin = true;
            raven.m_name = "$npc_munin";
        }

        /// <summary>
        /// This returns true only for the reserved raven, either while it flies off or after it has
        /// gone away. Once the player is farther than m_despawnDistance from the departure point
        /// (for example 25 units against a distance of 20), the raven is fully released and normal
        /// text resumes.
        /// </summary>
        private bool ShouldSuppressRavenText(Raven raven)
        {
            if (_raven != raven || (!_departureInProgress && !_suppressRavenTextUntilPlayerLeaves))
                return false;

            // Keep vanilla Raven text away from us until the local player clearly
            // leaves the area they were standing in when Munin read his farewell.
            if (_suppressRavenTextUntilPlayerLeaves && Player.m_localPlayer != null &&
                Vector3.Distance(Player.m_localPlayer.transform.position, _departurePosition) > raven.m_despawnDistance)
            {
                Plugin.DebugLog("Player left Munin's departure area; restoring the Raven's normal text selection.");
                _suppressRavenTextUntilPlayerLeaves = false;
                _ravenSuppressionLogged = false;
                _raven = null;
                _traceRaven = null;
                _hasTraceState = false;
                _hasCanHideTrace = false;
                return false;
            }

            // Logged once per suppression phase. The flag is reset when a new departure starts or
            // suppression ends.
            if (!_ravenSuppressionLogged)
            {
                Plugin.DebugLog("Suppressing Raven text while Munin departs; departureInProgress=" +
                    _departureInProgress + ", waitingForPlayerToLeave=" +
                    _suppressRavenTextUntilPlayerLeaves + ".");
                _ravenSuppressionLogged = true;
            }

            return true;
        }

        /// <summary>
        /// The identity is restored while _raven is still set, which RestoreRavenIdentity requires.
        /// _raven itself is kept so the suppression check that follows can still match the bird.
        /// </summary>
        private void CompleteConsentDeparture(Raven raven)
        {
            Plugin.DebugLog(
                "Munin completed his departure: name='" + raven.m_name +
                "', munin=" + raven.m_isMunin + ", position=" + raven.transform.position +
                ". Keeping Raven text suppressed until the player leaves the departure area.");

            RestoreRavenIdentity();
            _departureInProgress = false;
            _suppressRavenTextUntilPlayerLeaves = true;
            _farewellShowing = false;
            _traceRaven = null;
            _hasTraceState = false;
        }

        /// <summary>
        /// This is used only for logging. A missing field yields false with a warning rather than
        /// an exception.
        /// </summary>
        private static bool GetHasTalked(Raven raven)
        {
            FieldInfo hasTalkedField = AccessTools.Field(typeof(Raven), "m_hasTalked");
            if (hasTalkedField == null)
            {
                Plugin.Log.LogWarning("Could not trace Raven.m_hasTalked because the game field was not found.");
                return false;
            }

            return (bool)hasTalkedField.GetValue(raven);
        }

        /// <summary>
        /// Both the current and next states on layer 0 are checked, so a transition that is still
        /// blending into the tagged state already counts. An absent or uninitialized animator
        /// yields false.
        /// </summary>
        private static bool IsInAnimatorState(Animator animator, string tag)
        {
            if (animator == null || !animator.isInitialized)
                return false;

            return animator.GetCurrentAnimatorStateInfo(0).IsTag(tag) ||
                   animator.GetNextAnimatorStateInfo(0).IsTag(tag);
        }

        /// <summary>
        /// This is true only while a farewell is active and its dialog is still on screen.
        /// </summary>
        private bool IsFarewellVisible(Raven raven)
        {
            return _farewellShowing && Chat.instance != null && Chat.instance.IsDialogVisible(raven.gameObject);
        }

        /// <summary>
        /// Shows text through the raven's own Say method, found by reflection. Its arguments are
        /// passed in order, with an empty first string followed by the message.
        /// </summary>
        private void Say(Raven raven, string message)
        {
            MethodInfo say = AccessTools.Method(typeof(Raven), "Say");
            if (say == null)
            {
                Plugin.Log.LogWarning("Could not display Munin's greeting because Raven.Say was not found.");
                return;
            }

            say.Invoke(raven, new object[] { string.Empty, message, false, true, true });
        }

        /// <summary>
        /// This requires both a capture and a reserved raven. A null original name is restored as
        /// an empty string.
        /// </summary>
        private void RestoreRavenIdentity()
        {
            if (!_ravenIdentityCaptured || _raven == null)
                return;

            _raven.m_isMunin = _originalMuninState;
            _raven.m_name = _originalRavenName ?? string.Empty;
            _ravenIdentityCaptured = false;
        }

        /// <summary>
        /// The prompt is closed first and the identity restored before _raven is dropped, because
        /// RestoreRavenIdentity needs _raven. _departurePosition, the prefab warning flag and the
        /// cached trace booleans are left as they are. Setting _hasTraceState to false makes the
        /// next trace log anyway.
        /// </summary>
        private void ClearWelcome()
        {
            DiscoveryConsentPrompt.Close();
            RestoreRavenIdentity();
            _welcomeText = null;
            _raven = null;
            _traceRaven = null;
            _worldId = null;
            _promptOpen = false;
            _awaitingChoice = false;
            _farewellShowing = false;
            _changingMind = false;
            _departureInProgress = false;
            _suppressRavenTextUntilPlayerLeaves = false;
            _ravenSuppressionLogged = false;
            _hasTraceState = false;
            _hasCanHideTrace = false;
            _lastTraceName = null;
            _lastTraceText = null;
            _farewellClearAt = 0f;
        }
    }
}
