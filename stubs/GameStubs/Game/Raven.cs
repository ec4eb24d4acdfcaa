// Stand-in for the game's raven guide and tutorial (Raven, Tutorial): only the members the plug-in
// uses. Update runs the game's plain cycle: take the best text, appear near the player, speak when
// talked to, and fly away when it may hide and the player is away or the text is done. The
// animator's state is tagged visible, flying or away.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameStubs;
using UnityEngine;

public sealed class Raven : MonoBehaviour
{
    public sealed class RavenText
    {
        public string m_key = string.Empty;
        public string m_topic = string.Empty;
        public string m_text = string.Empty;
        public string m_label = string.Empty;
        public bool m_static;
        public bool m_isTutorial;
        public bool m_munin;
        public int m_priority;
        public bool m_alwaysSpawn;
    }

    private static Raven m_instance;
    internal static readonly List<RavenText> m_tempTexts = new List<RavenText>();

    public bool m_isMunin;
    public string m_name = "$npc_hugin";
    public float m_despawnDistance = 20f;
    public float m_dialogVisibleTime = 10f;
    public float m_longDialogVisibleTime = 60f;
    private RavenText m_currentText;
    private bool m_hasTalked;
    private Animator m_animator;
    private float m_awayAt;

    private void Awake()
    {
        m_instance = this;
        m_animator = GetComponentInChildren<Animator>();
        m_animator.SetState("away");
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsInstantiated() => m_instance != null;

    /// <summary>The talk action of the program: the player interacts with a raven that is there.</summary>
    public static bool TalkToNearest()
    {
        if (m_instance == null || !m_instance.IsState("visible")) return false;
        m_instance.Talk();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (IsState("flying"))
        {
            if (Time.unscaledTime >= m_awayAt) m_animator.SetState("away");
            return;
        }

        if (IsState("away"))
        {
            m_currentText = GetBestText();
            m_hasTalked = false;
            if (m_currentText != null && player != null)
            {
                transform.position = player.transform.position + new Vector3(2f, 0f, 2f);
                m_animator.SetState("visible");
                GameOutput.Print("Raven", Localization.instance.Localize(m_name) + " lands near you" +
                    (m_currentText.m_topic.Length > 0 ? ": " + Localization.instance.Localize(m_currentText.m_topic) : ".") );
            }

            return;
        }

        bool playerAway = player == null || Vector3.Distance(player.transform.position, transform.position) > m_despawnDistance;
        bool textDone = m_hasTalked && !Chat.instance.IsDialogVisible(gameObject);
        if ((playerAway || textDone) && CanHide()) FlyAway();
    }

    private bool IsState(string tag) => m_animator.GetCurrentAnimatorStateInfo(0).IsTag(tag);

    /// <summary>The highest priority text not yet read, or none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private RavenText GetBestText()
    {
        RavenText best = null;
        foreach (RavenText text in m_tempTexts)
        {
            // Only priority counts here, and the first of equal priorities wins. m_munin,
            // m_static, m_alwaysSpawn and distance play no part, whereas the game's raven also
            // matches a text to Hugin or Munin.
            if (best == null || text.m_priority > best.m_priority) best = text;
        }

        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Talk()
    {
        if (m_currentText == null) return;
        m_hasTalked = true;
        m_tempTexts.Remove(m_currentText);
        Say(m_currentText.m_topic, m_currentText.m_text, false, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Say(string topic, string text, bool showName, bool longTimeout, bool large)
    {
        // showName and large are ignored: the raven's name is always passed to the chat. The
        // game's raven passes an empty name when showName is false and uses large for the text
        // size.
        Chat.instance.SetNpcText(gameObject, m_name, longTimeout ? m_longDialogVisibleTime : m_dialogVisibleTime, topic, text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanHide() => !Chat.instance.IsDialogVisible(gameObject);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FlyAway(bool forceTeleport = false)
    {
        // forceTeleport is ignored, so every call takes the same one-second flying state. In the
        // game, forceTeleport makes the raven vanish on the spot instead of flying off.
        Chat.instance.ClearNpcText(gameObject);
        m_animator.SetState("flying");
        m_awayAt = Time.unscaledTime + 1f;
        GameOutput.Print("Raven", Localization.instance.Localize(m_name) + " flies away.");
    }
}

public sealed class Tutorial : MonoBehaviour
{
    public static Tutorial instance;
    public GameObject m_ravenPrefab;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
