/*
 * Drives a single consent conversation through a borrowed Raven. Queuing a welcome spawns a Raven
 * if none exists. The first Raven that asks for text is claimed and given Munin's name and flag,
 * and talking to it opens the consent prompt. The submitted choice goes to the network, and the
 * returned status swaps the dialogue for a short farewell that LateUpdate clears when its timer
 * ends. Flight is blocked while the prompt or farewell is visible, then followed through the
 * animator until the Raven is away, and its saved identity is put back. Every static entry point
 * works on the one live instance through _instance, and ClearWelcome returns all of this state to
 * idle.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DiscoverySync.UI;

/// <summary>
/// Presents the first-world discovery choice as a Raven interaction. The vanilla Raven chooses
/// the flying prefab, directional chimes, position, and movement; this component supplies only
/// the persistent Munin dialogue state and the consent-prompt handoff.
/// </summary>
internal sealed class MuninConsentRaven : MonoBehaviour
{
    /// <summary>
    /// Upper bound in unscaled seconds for the farewell. The Raven's own m_dialogVisibleTime is
    /// used instead when it is shorter: 1.8 gives 1.8, and 4 gives 2.5.
    /// </summary>
    private const float FarewellSeconds = 2.5f;

    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at that instance; every
    /// static entry point returns early or logs a warning when it is null.
    /// </summary>
    private static MuninConsentRaven? _instance;

    /// <summary>
    /// Non-null means a visit is pending. HandleWelcomeTalk matches it by reference, so text from
    /// an older visit never matches a fresh object built by BeginWelcome.
    /// </summary>
    private Raven.RavenText? _welcomeText;
    /// <summary>
    /// The Raven claimed by PrepareRaven. While the claim lasts, only this Raven receives the
    /// welcome and any other Raven is given null text.
    /// </summary>
    private Raven? _raven;
    /// <summary>
    /// Kept apart from _raven because an unrelated fly-away clears only this field and leaves the
    /// claim in place; the next PrepareRaven sets it again.
    /// </summary>
    private Raven? _traceRaven;
    private string? _worldId;
    /// <summary>
    /// Position of the Raven when departure began; ShouldSuppressRavenText measures the player's
    /// distance from this point.
    /// </summary>
    private Vector3 _departurePosition;
    private string? _lastTraceName;
    private Raven.RavenText? _lastTraceText;
    /// <summary>
    /// Saved once per claim so that RestoreRavenIdentity can undo the Munin name and flag;
    /// _ravenIdentityCaptured stops a second restore.
    /// </summary>
    private bool _originalMuninState;
    private string? _originalRavenName;
    private bool _ravenIdentityCaptured;
    /// <summary>
    /// _promptOpen lasts from the welcome talk until a status arrives; _awaitingChoice covers only
    /// the round trip after SubmitChoice and blocks repeat submissions.
    /// </summary>
    private bool _promptOpen;
    private bool _awaitingChoice;
    private bool _farewellShowing;
    private bool _changingMind;
    private bool _departureInProgress;
    /// <summary>
    /// Set when the departure completes and cleared once the player is beyond the Raven's despawn
    /// distance from _departurePosition, so the same Raven offers no new text to a player who is
    /// still standing there.
    /// </summary>
    private bool _suppressRavenTextUntilPlayerLeaves;
    private bool _ravenSuppressionLogged;
    /// <summary>
    /// The _lastTrace fields hold the last logged snapshot, so only changes are logged; false here
    /// forces the next snapshot to be written.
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
    /// Unscaled time at which LateUpdate clears the farewell text; zero means no timer is running.
    /// </summary>
    private float _farewellClearAt;
    private bool _missingPrefabWarningShown;

    /// <summary>
    /// Starts a first-time visit; BeginWelcome ignores a repeat for the same world while that visit
    /// is pending.
    /// </summary>
    public static void QueueWelcome(string worldId)
    {
        if (_instance == null)
        {
            Plugin.Log.LogWarning("Could not queue Munin's discovery welcome: its controller is unavailable.");
            return;
        }

        _instance.BeginWelcome(worldId, changingMind: false);
    }

    public static void QueueChangeMind(string worldId)
    {
        if (_instance == null)
        {
            Plugin.Log.LogWarning("Could not call Munin to change the discovery choice: his controller is unavailable.");
            return;
        }

        // Restarting now would close the open prompt through ClearWelcome, so the call is dropped.
        if (_instance._promptOpen || _instance._awaitingChoice)
            return;

        // A pending first-time welcome for the same world is kept rather than replaced by a
        // change-of-mind visit.
        if (_instance._welcomeText is not null && !_instance._changingMind && _instance._worldId == worldId)
            return;

        _instance.BeginWelcome(worldId, changingMind: true);
    }

    /// <summary>
    /// Logs a snapshot whenever a traced value changes. It also finishes the consent departure once
    /// the traced Raven reaches the away state after it was visible or flying.
    /// </summary>
    public static void TraceRavenUpdate(Raven raven, Raven.RavenText? currentText, bool hasTalked, Animator? animator)
    {
        if (_instance == null || _instance._traceRaven != raven)
            return;

        bool isMunin = raven.m_isMunin;
        bool isSpawned = IsInAnimatorState(animator, "visible");
        bool isFlying = IsInAnimatorState(animator, "flying");
        bool isAway = IsInAnimatorState(animator, "away");
        bool dialogVisible = Chat.instance != null && Chat.instance.IsDialogVisible(raven.gameObject);
        string name = raven.m_name;
        // Read from the previous snapshot before the block below overwrites it, so the away check
        // sees a move from in-world to away and not a Raven that was already away.
        bool wasInWorld = _instance._lastTraceSpawned || _instance._lastTraceFlying;

        if (!_instance._hasTraceState
            || _instance._lastTraceIsMunin != isMunin
            || _instance._lastTraceSpawned != isSpawned
            || _instance._lastTraceFlying != isFlying
            || _instance._lastTraceAway != isAway
            || _instance._lastTraceHasTalked != hasTalked
            || _instance._lastTraceDialogVisible != dialogVisible
            || !ReferenceEquals(_instance._lastTraceText, currentText)
            || _instance._lastTraceName != name)
        {
            string key = currentText is null ? "<none>" : currentText.m_key;
            bool currentTextIsMunin = currentText is not null && currentText.m_munin;
            Plugin.DebugLog(
                $"Munin Raven trace: name='{name}', munin={isMunin}, spawned={isSpawned}, flying={isFlying}, away={isAway}, animatorReady={animator != null && animator.isInitialized}, hasTalked={hasTalked}, dialogVisible={dialogVisible}, textKey='{key}', textMunin={currentTextIsMunin}, promptOpen={_instance._promptOpen}, farewellShowing={_instance._farewellShowing}.");

            _instance._hasTraceState = true;
            _instance._lastTraceIsMunin = isMunin;
            _instance._lastTraceSpawned = isSpawned;
            _instance._lastTraceFlying = isFlying;
            _instance._lastTraceAway = isAway;
            _instance._lastTraceHasTalked = hasTalked;
            _instance._lastTraceDialogVisible = dialogVisible;
            _instance._lastTraceText = currentText;
            _instance._lastTraceName = name;
        }

        // For example, a previous snapshot with spawned true, a current one with away true, and a
        // departure in progress together complete the departure.
        if (isAway && wasInWorld)
        {
            if (_instance._departureInProgress)
            {
                _instance.CompleteConsentDeparture(raven);
            }
            else
            {
                // Normal Valheim traffic may also fly away. Forget only the diagnostic target so a
                // later Munin visit starts a fresh identity trace.
                _instance._traceRaven = null;
                _instance._hasTraceState = false;
            }
        }
    }

    /// <summary>
    /// Logs only when the value differs from the last one logged for the traced Raven; PrepareRaven
    /// resets _hasCanHideTrace so that each new claim logs its first result.
    /// </summary>
    public static void TraceCanHide(Raven raven, bool allowed)
    {
        if (_instance == null || _instance._traceRaven != raven
            || (_instance._hasCanHideTrace && _instance._lastCanHideAllowed == allowed))
        {
            return;
        }

        Plugin.DebugLog(
            $"Munin Raven CanHide result changed: allowed={allowed}, promptOpen={_instance._promptOpen}, farewellVisible={_instance.IsFarewellVisible(raven)}, farewellShowing={_instance._farewellShowing}.");
        _instance._hasCanHideTrace = true;
        _instance._lastCanHideAllowed = allowed;
    }

    /// <summary>
    /// Returning true means this class decides the text, with result set to the welcome or to null;
    /// false leaves the choice to the game. Suppression is checked first so that a departing Munin
    /// never gets the welcome again.
    /// </summary>
    public static bool TryGetWelcomeText(Raven raven, ref Raven.RavenText? result)
    {
        if (_instance == null)
            return false;

        if (_instance.ShouldSuppressRavenText(raven))
        {
            result = null;
            return true;
        }

        if (_instance._welcomeText is null)
            return false;

        // While another Raven holds the claim, this Raven gets no text, so two Ravens cannot both
        // present the welcome.
        if (_instance._raven != null && _instance._raven != raven)
        {
            result = null;
            return true;
        }

        _instance.PrepareRaven(raven);
        result = _instance._welcomeText;
        return true;
    }

    public static bool HandleWelcomeTalk(Raven raven, Raven.RavenText currentText)
    {
        // A talk counts only when its text is the exact welcome object; any other talk returns
        // false and is left alone.
        if (_instance == null || _instance._welcomeText is null || !ReferenceEquals(_instance._welcomeText, currentText))
            return false;

        if (_instance._promptOpen)
        {
            // A repeat talk while the prompt is open is swallowed without opening the prompt
            // again.
            Plugin.DebugLog("Munin consent interaction received while the consent prompt is already open.");
            return true;
        }

        _instance.PrepareRaven(raven);
        _instance._promptOpen = true;
        Plugin.DebugLog("Munin consent interaction opened the discovery consent prompt.");
        // GreetingKey picks the welcome or the change-of-mind greeting from _changingMind.
        _instance.Say(raven, ModLocalization.Get(_instance.GreetingKey));
        DiscoveryConsentPrompt.Show();
        return true;
    }

    /// <summary>
    /// True only for the claimed Raven, and only while the prompt is open or the farewell is on
    /// screen.
    /// </summary>
    public static bool ShouldKeepRavenAvailable(Raven raven)
    {
        return _instance != null
            && _instance._raven == raven
            && (_instance._promptOpen || _instance.IsFarewellVisible(raven));
    }

    /// <summary>
    /// Checks run in this order: an unclaimed Raven leaves, the claimed one is held while the
    /// prompt or farewell is visible, a pending welcome lets it leave but keeps the claim, a
    /// finished farewell starts the tracked departure, and any other flight releases the claim and
    /// restores the identity.
    /// </summary>
    public static bool AllowFlyAway(Raven raven)
    {
        if (_instance == null || _instance._raven != raven)
            return true;

        if (_instance._promptOpen || _instance.IsFarewellVisible(raven))
        {
            Plugin.DebugLog(
                $"Blocked Raven FlyAway: promptOpen={_instance._promptOpen}, farewellVisible={_instance.IsFarewellVisible(raven)}, welcomePending={_instance._welcomeText is not null}.");
            return false;
        }

        if (_instance._welcomeText is not null)
        {
            // The claim and identity stay in place, so the same Raven can still present the
            // welcome when it returns.
            Plugin.DebugLog("Allowed Raven FlyAway while consent welcome text is pending.");
            return true;
        }

        if (_instance._departureInProgress)
            return true;

        // This is reached only after LateUpdate has cleared the farewell text, because a visible
        // farewell already returned false above.
        if (_instance._farewellShowing)
        {
            _instance._departureInProgress = true;
            _instance._departurePosition = raven.transform.position;
            _instance._ravenSuppressionLogged = false;
            Plugin.DebugLog(
                $"Starting Munin departure while preserving his identity through flight at {_instance._departurePosition}.");
            return true;
        }

        Plugin.DebugLog(
            $"Allowed Raven FlyAway outside the consent farewell: dialogVisible={Chat.instance != null && Chat.instance.IsDialogVisible(raven.gameObject)}, name='{raven.m_name}', munin={raven.m_isMunin}.");
        _instance.RestoreRavenIdentity();
        _instance._raven = null;
        _instance._farewellShowing = false;
        return true;
    }

    /// <summary>
    /// Ignored unless the prompt is open and no earlier choice is in flight.
    /// </summary>
    public static void SubmitChoice(bool manualOnly)
    {
        if (_instance == null || !_instance._promptOpen || _instance._awaitingChoice)
            return;

        _instance._awaitingChoice = true;
        Plugin.DebugLog($"Munin consent choice submitted: manualOnly={manualOnly}.");
        if (!Plugin.Network.SetManualDiscoveriesOnly(manualOnly))
        {
            // A failed send clears the flag so the player can try again from the prompt, which
            // stays open.
            _instance._awaitingChoice = false;
            Plugin.Log.LogWarning("Could not send the discovery consent choice because the network is unavailable.");
        }
    }

    /// <summary>
    /// Closes the prompt and shows the farewell that matches both the result and whether this visit
    /// was a change of mind.
    /// </summary>
    public static void ReceiveConsentStatus(bool accepted)
    {
        if (_instance == null)
        {
            Plugin.Log.LogWarning("Received a Munin consent result, but the Raven controller is unavailable.");
            return;
        }

        Plugin.DebugLog(
            $"Munin consent result received: accepted={accepted}, awaitingChoice={_instance._awaitingChoice}, ravenAvailable={_instance._raven != null}.");

        // Only process a result that we are actually waiting on.
        if (!_instance._awaitingChoice)
        {
            // An unexpected status throws away any pending welcome and claim.
            _instance.ClearWelcome();
            return;
        }

        _instance._awaitingChoice = false;
        _instance._promptOpen = false;
        DiscoveryConsentPrompt.Close();

        if (_instance._raven == null)
        {
            Plugin.Log.LogWarning("Could not show Munin's farewell because the raven is no longer available.");
            _instance.ClearWelcome();
            return;
        }

        Raven raven = _instance._raven;
        if (Chat.instance != null)
        {
            // Replace any welcome message still visible from the previous interaction before we let
            // Munin present the result dialogue of his own.
            Chat.instance.ClearNpcText(raven.gameObject);
        }

        // Dropping the welcome here stops TryGetWelcomeText and HandleWelcomeTalk from treating
        // the Raven as still offering consent.
        _instance._welcomeText = null;
        _instance._farewellShowing = true;
        Plugin.DebugLog(
            $"Showing Munin consent farewell: accepted={accepted}, name='{raven.m_name}', munin={raven.m_isMunin}.");

        // For example, a change of mind that is accepted gives munin_changemind_accept, and a
        // declined first visit gives munin_decline. The flag is reset right after because the
        // visit is ending.
        string farewellKey = _instance._changingMind
            ? accepted ? "munin_changemind_accept" : "munin_changemind_decline"
            : accepted ? "munin_accept" : "munin_decline";
        _instance._changingMind = false;

        var farewellText = new Raven.RavenText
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

        // The current text field and Talk are reached by reflection; if either lookup returns
        // null, the farewell cannot be shown and the whole visit is cleared.
        FieldInfo? currentTextField = AccessTools.Field(typeof(Raven), "m_currentText");
        MethodInfo? talkMethod = AccessTools.Method(typeof(Raven), "Talk");
        if (currentTextField is null || talkMethod is null)
        {
            Plugin.Log.LogWarning("Could not display Munin's farewell because Raven's dialogue members were not found.");
            _instance.ClearWelcome();
            return;
        }

        // Set before Talk is invoked so that the farewell is the Raven's current text.
        currentTextField.SetValue(raven, farewellText);
        float originalLongVisibility = raven.m_longDialogVisibleTime;
        float farewellVisibility = Mathf.Min(raven.m_dialogVisibleTime, FarewellSeconds);
        try
        {
            // Keep Munin's farewell bounded to the brief farewell window, and apply the same
            // bound to the long-text rule for the duration of this talk.
            raven.m_longDialogVisibleTime = farewellVisibility;
            talkMethod.Invoke(raven, null);
        }
        finally
        {
            // The finally block restores the long visibility even if Talk throws, so the shortened
            // time never carries into later Raven dialogue.
            raven.m_longDialogVisibleTime = originalLongVisibility;
        }
        // For example, an m_dialogVisibleTime of 5 sets the clear time 2.5 s from now, in unscaled
        // time, so Time.timeScale does not change it.
        _instance._farewellClearAt = Time.unscaledTime + farewellVisibility;
        Plugin.DebugLog(
            $"Munin farewell displayed: dialogVisible={Chat.instance != null && Chat.instance.IsDialogVisible(raven.gameObject)}, duration={farewellVisibility:0.##}s.");
        // LateUpdate clears the farewell once its timer elapses so the normal Raven departure resumes.
    }

    public static void ReceiveConsentFailure()
    {
        if (_instance == null || !_instance._awaitingChoice)
            return;

        // _promptOpen stays set, so SubmitChoice accepts another attempt.
        _instance._awaitingChoice = false;
        Plugin.Log.LogWarning("The server could not save the discovery consent choice. The prompt remains open so you can retry.");
    }

    public static void Reset()
    {
        // Returns everything to idle, including giving a borrowed Raven back its name and flag.
        if (_instance != null)
            _instance.ClearWelcome();
    }

    private void Awake()
    {
        _instance = this;
    }

    private void OnDestroy()
    {
        // Clears state before releasing _instance so that a claimed Raven regains its identity;
        // the check keeps a newer instance registered.
        ClearWelcome();
        if (_instance == this)
            _instance = null;
    }

    /// <summary>
    /// Runs every frame. It keeps trying to obtain a Raven while a welcome is pending, and it ends
    /// the farewell once its time has passed.
    /// </summary>
    private void LateUpdate()
    {
        if (_welcomeText is not null)
            EnsureRavenExists();

        if (_farewellShowing && _raven != null && _farewellClearAt > 0f && Time.unscaledTime >= _farewellClearAt)
        {
            // Zeroed before the chat check, so the timer fires only once even when chat is
            // missing.
            _farewellClearAt = 0f;
            if (Chat.instance == null)
            {
                Plugin.Log.LogWarning("Could not finish Munin's farewell because the chat system is unavailable.");
                return;
            }

            Plugin.DebugLog(
                $"Munin consent farewell timer elapsed: dialogVisible={Chat.instance.IsDialogVisible(_raven.gameObject)}, hasTalked={GetHasTalked(_raven)}. Clearing dialogue for Valheim's normal Raven departure.");
            // With the text gone, IsFarewellVisible turns false and AllowFlyAway lets the
            // departure start.
            Chat.instance.ClearNpcText(_raven.gameObject);
        }
    }

    private string GreetingKey => _changingMind ? "munin_changemind_welcome" : "munin_welcome";

    private void BeginWelcome(string worldId, bool changingMind)
    {
        // A repeat for the same world and mode keeps the pending welcome; anything else first
        // clears the old visit, including any claim and any open prompt.
        if (_welcomeText is not null && _worldId == worldId && _changingMind == changingMind)
            return;

        ClearWelcome();
        _worldId = worldId;
        _changingMind = changingMind;
        Plugin.DebugLog(changingMind
            ? "Queued Munin change-of-mind visit for world UID " + worldId + "."
            : "Queued Munin discovery welcome for world UID " + worldId + ".");
        // The key carries the mode and the world id: a world id of abc gives
        // DiscoverySync_Consent_abc.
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

    private void EnsureRavenExists()
    {
        // Spawns only when no Raven is instantiated, so an existing one is reused; this is retried
        // from LateUpdate until it succeeds or the welcome is cleared.
        if (_welcomeText is null || Raven.IsInstantiated())
            return;

        Tutorial? tutorial = Tutorial.instance;
        if (tutorial == null || tutorial.m_ravenPrefab == null)
        {
            // The warning is shown once per instance, and this flag survives ClearWelcome.
            if (!_missingPrefabWarningShown)
            {
                Plugin.Log.LogWarning("Munin's discovery welcome is waiting for Valheim's raven prefab.");
                _missingPrefabWarningShown = true;
            }
            return;
        }

        Object.Instantiate(tutorial.m_ravenPrefab, Vector3.zero, Quaternion.identity);
    }

    /// <summary>
    /// The original identity is captured only on the first claim, so repeated calls never store the
    /// Munin name as the original.
    /// </summary>
    private void PrepareRaven(Raven raven)
    {
        if (_raven == null)
        {
            _raven = raven;
            _hasTraceState = false;
            _hasCanHideTrace = false;
            _originalMuninState = raven.m_isMunin;
            _originalRavenName = raven.m_name;
            _ravenIdentityCaptured = true;
            Plugin.DebugLog(
                $"Assigned Raven for Munin consent: originalName='{_originalRavenName}', originalMunin={_originalMuninState}, position={raven.transform.position}.");
        }

        // Traced again on every call: a pending welcome may have flown off and come back.
        _traceRaven = raven;
        raven.m_isMunin = true;
        raven.m_name = "$npc_munin";
    }

    /// <summary>
    /// Applies only to the claimed Raven, either during a departure or while waiting for the player
    /// to leave the area.
    /// </summary>
    private bool ShouldSuppressRavenText(Raven raven)
    {
        if (_raven != raven || (!_departureInProgress && !_suppressRavenTextUntilPlayerLeaves))
            return false;

        // For example, with a despawn distance of 15, a player 20 units from the departure spot
        // releases the claim and normal text resumes, while a player at 10 units keeps it
        // suppressed.
        if (_suppressRavenTextUntilPlayerLeaves && Player.m_localPlayer != null
            && Vector3.Distance(Player.m_localPlayer.transform.position, _departurePosition) > raven.m_despawnDistance)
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

        if (!_ravenSuppressionLogged)
        {
            Plugin.DebugLog(
                $"Suppressing Raven text while Munin departs; departureInProgress={_departureInProgress}, waitingForPlayerToLeave={_suppressRavenTextUntilPlayerLeaves}.");
            _ravenSuppressionLogged = true;
        }
        return true;
    }

    /// <summary>
    /// Restores the identity while _raven is still set, then keeps the claim so that
    /// ShouldSuppressRavenText still recognises this Raven until the player leaves.
    /// </summary>
    private void CompleteConsentDeparture(Raven raven)
    {
        Plugin.DebugLog(
            $"Munin completed his departure: name='{raven.m_name}', munin={raven.m_isMunin}, position={raven.transform.position}. Keeping Raven text suppressed until the player leaves the departure area.");
        RestoreRavenIdentity();
        _departureInProgress = false;
        _suppressRavenTextUntilPlayerLeaves = true;
        _farewellShowing = false;
        _traceRaven = null;
        _hasTraceState = false;
    }

    /// <summary>
    /// Reads the flag by reflection only for the diagnostic log; a missing field reads as false.
    /// </summary>
    private static bool GetHasTalked(Raven raven)
    {
        FieldInfo? hasTalkedField = AccessTools.Field(typeof(Raven), "m_hasTalked");
        if (hasTalkedField is null)
        {
            Plugin.Log.LogWarning("Could not trace Raven.m_hasTalked because the game field was not found.");
            return false;
        }

        return (bool)hasTalkedField.GetValue(raven)!;
    }

    /// <summary>
    /// Checks the current state tag on layer 0 and, during a transition, the next one, so a Raven
    /// entering a state already counts; a missing or uninitialised animator gives false.
    /// </summary>
    private static bool IsInAnimatorState(Animator? animator, string tag)
    {
        if (animator == null || !animator.isInitialized)
            return false;

        AnimatorStateInfo currentState = animator.GetCurrentAnimatorStateInfo(0);
        if (currentState.IsTag(tag))
            return true;

        AnimatorStateInfo nextState = animator.GetNextAnimatorStateInfo(0);
        return nextState.IsTag(tag);
    }

    /// <summary>
    /// True only in the farewell phase while chat still shows the Raven's dialogue; it turns false
    /// once LateUpdate clears the text.
    /// </summary>
    private bool IsFarewellVisible(Raven raven)
    {
        return _farewellShowing && Chat.instance != null && Chat.instance.IsDialogVisible(raven.gameObject);
    }

    /// <summary>
    /// Invoked by reflection; if Say is missing, only a warning is logged, and HandleWelcomeTalk
    /// still opens the prompt.
    /// </summary>
    private void Say(Raven raven, string message)
    {
        MethodInfo? say = AccessTools.Method(typeof(Raven), "Say");
        if (say is null)
        {
            Plugin.Log.LogWarning("Could not display Munin's greeting because Raven.Say was not found.");
            return;
        }

        say.Invoke(raven, new object[] { string.Empty, message, false, true, true });
    }

    /// <summary>
    /// Restores the flag and name at most once per capture, using an empty name when the saved one
    /// was null.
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
    /// Restores the identity before _raven is dropped, because RestoreRavenIdentity needs the
    /// claim.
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
