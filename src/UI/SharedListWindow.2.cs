/*
 * Shows a modal window over the game that lists the recipes, build pieces and items held in a
 * SharedListModel, as collapsible groups split across three tabs with a search filter. One live
 * component is kept in a static field, and the static Show, Close and tooltip methods all act
 * through it. Update handles the hotkey and Escape. LateUpdate keeps the window built under the
 * current GUI root, keeps the cursor free and input blocked, and moves the tooltip with the mouse.
 * Every tab, search or collapse change calls RenderGroups, which destroys all row objects and
 * builds them again from the model. Show saves the cursor state, and Close or OnDestroy puts it
 * back and releases the input block.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace DiscoverySync.UI
{
    /// <summary>
    /// Awake stores the most recently woken component in _instance. The static entry points quietly
    /// do nothing while there is none.
    /// </summary>
    internal sealed class SharedListWindow : MonoBehaviour
    {
        private const float WindowWidth = 700f;
        private const float WindowHeight = 690f;
        /// <summary>
        /// Index in Tabs of the items tab, the only tab whose rows get a second column for notes.
        /// </summary>
        private const int ItemsTab = 2;
        private const float RowLeft = 24f;
        /// <summary>
        /// The full width taken by a row. On the items tab the name column shrinks to 600 - 190 -
        /// 12 = 398 so the note column fits beside it.
        /// </summary>
        private const float RowWidth = 600f;
        private const float NoteColumnWidth = 190f;
        private const float ColumnGap = 12f;
        private const float MinRowHeight = 28f;
        private const float RowSpacing = 1f;
        private const int RowFontSize = 16;
        private const int NoteFontSize = 14;
        private const int TooltipFontSize = 15;
        private const float TooltipPadding = 8f;
        /// <summary>
        /// Localization keys for the tab buttons. Their order must match GetCurrentGroups: 0 is
        /// recipes, 1 is pieces, and any other index is items.
        /// </summary>
        private static readonly string[] Tabs = new[]
        {
            "tab_recipes",
            "tab_build_pieces",
            "tab_items"
        };
        private static readonly Color NoteTextColor = new Color(0.95f, 0.92f, 0.84f, 0.8f);
        private static readonly Color UnknownTextColor = new Color(0.56f, 0.56f, 0.56f, 0.6f);
        private static readonly Vector2 TooltipOffset = new Vector2(18f, -22f);
        private static readonly Color TooltipBackgroundColor = new Color(0.12f, 0.1f, 0.08f, 0.95f);
        public static bool IsOpen
        {
            get { return _instance != null && _instance._visible; }
        }
        /// <summary>
        /// Holds keys from GetGroupKey. The tab index is part of each key, so a title that appears
        /// on two tabs collapses separately on each. Show empties this set.
        /// </summary>
        private readonly HashSet<string> _collapsedGroups = new HashSet<string>(StringComparer.Ordinal);
        private readonly Button[] _tabButtons = new Button[Tabs.Length];
        private static SharedListWindow _instance;
        private SharedListModel _model;
        private bool _visible;
        /// <summary>
        /// Records whether GUIManager.BlockInput(true) is in effect, so block and unblock calls
        /// stay paired even though LateUpdate asks for blocking every frame.
        /// </summary>
        private bool _inputBlocked;
        /// <summary>
        /// Cursor state saved when the window opens. The flag makes RestoreCursor apply it only
        /// once for each time it is saved.
        /// </summary>
        private bool _cursorStateCaptured;
        private bool _previousCursorVisible;
        private CursorLockMode _previousCursorLockState;
        private int _tab;
        private string _search = string.Empty;
        /// <summary>
        /// The GUI root the current window was built under. EnsureWindow rebuilds the window when
        /// GUIManager.CustomGUIFront returns a different object.
        /// </summary>
        private Transform _guiParent;
        private GameObject _windowRoot;
        private Text _summaryText;
        private InputField _searchInput;
        private ScrollRect _scrollRect;
        private RectTransform _listContent;
        private RectTransform _tooltip;
        private Text _tooltipText;
        /// <summary>
        /// The row whose tooltip is showing. HideTooltip(owner) only hides the tooltip when the
        /// caller matches this row, so an exit from an earlier row cannot hide the tooltip of the
        /// row now hovered.
        /// </summary>
        private SharedListRowTooltip _tooltipOwner;

        /// <summary>
        /// Opens the window with a new model and resets tab, search and collapsed groups. The
        /// cursor is saved only when the window goes from hidden to visible; otherwise a second
        /// Show would save the unlocked cursor that EnableCursor set.
        /// </summary>
        public static void Show(SharedListModel model)
        {
            if (_instance == null) return;
            if (!_instance._visible)
            {
                _instance._previousCursorVisible = Cursor.visible;
                _instance._previousCursorLockState = Cursor.lockState;
                _instance._cursorStateCaptured = true;
            }
            _instance._model = model;
            _instance._visible = true;
            _instance._tab = 0;
            _instance._search = string.Empty;
            _instance._collapsedGroups.Clear();
            _instance.EnableCursor();
            // The window must exist before RefreshWindow, which does nothing while _summaryText is
            // null.
            _instance.EnsureWindow();
            // A reused window's field still holds the last search; it is emptied like _search.
            if (_instance._searchInput != null) _instance._searchInput.SetTextWithoutNotify(string.Empty);
            _instance.RefreshWindow();
            // Makes the window active and turns on input blocking.
            _instance.SetWindowActive(true);
        }

        /// <summary>
        /// Hides the window but keeps its objects for the next Show. Dropping the model makes later
        /// refresh and render calls return early.
        /// </summary>
        public static void Close()
        {
            if (_instance == null) return;
            _instance._visible = false;
            _instance._model = null;
            _instance.SetWindowActive(false);
            _instance.SetInputBlocked(false);
            _instance.RestoreCursor();
        }

        private void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Releases the input block and the cursor before the UI is destroyed. It clears _instance
        /// only when it still points here, so a newer instance stays registered.
        /// </summary>
        private void OnDestroy()
        {
            SetInputBlocked(false);
            RestoreCursor();
            DestroyWindow();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// With no local player the window is closed and all keys are ignored.
        /// </summary>
        private void Update()
        {
            if (Player.m_localPlayer == null)
            {
                if (_visible) Close();
                return;
            }

            KeyCode hotkey = ModConfig.EffectiveSharedListHotkey;
            // When the window is hidden, the hotkey only sends a request; nothing here opens the
            // window.
            if (hotkey != KeyCode.None && Input.GetKeyDown(hotkey))
            {
                if (_visible)
                {
                    Close();
                }
                else
                {
                    // The hotkey does nothing while ZNet has no instance or the session reports
                    // the local player is not ready.
                    if (ZNet.instance == null || !Plugin.Session.IsLocalPlayerReady) return;
                    if (!Plugin.Network.RequestSharedList())
                    {
                        global::DiscoverySync.Network.ShareKnownItemsFeedback.Show(ModLocalization.Get("network_unavailable"));
                    }
                }
                // Returning here means a hotkey press never also counts as Escape in the same
                // frame.
                return;
            }

            if (!_visible) return;
            if (Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        /// <summary>
        /// While visible, each frame frees the cursor and activates the window again, in case other
        /// code changed them. A rebuilt window starts empty, so it is refreshed straight away.
        /// </summary>
        private void LateUpdate()
        {
            if (!_visible) return;
            if (EnsureWindow()) RefreshWindow();
            EnableCursor();
            SetWindowActive(true);
            UpdateTooltipPosition();
        }

        /// <summary>
        /// Returns true only when it has just built a new window. It returns false when there is no
        /// GUI root yet or the window already sits under the current root.
        /// </summary>
        private bool EnsureWindow()
        {
            GameObject guiRoot = GUIManager.CustomGUIFront;
            if (guiRoot == null) return false;
            Transform parent = guiRoot.transform;
            if (_windowRoot != null && _guiParent == parent) return false;

            DestroyWindow();
            _guiParent = parent;
            CreateWindow(parent);
            return true;
        }

        /// <summary>
        /// A backdrop covering the full screen takes raycasts, so clicks outside the 700x690 panel
        /// don't reach the UI behind it. Controls below are placed from the panel's top edge using
        /// a top-left pivot.
        /// </summary>
        private void CreateWindow(Transform parent)
        {
            GUIManager gui = GUIManager.Instance;
            _windowRoot = new GameObject("DiscoverySyncSharedListWindow",
                typeof(RectTransform), typeof(Image));
            _windowRoot.transform.SetParent(parent, false);
            RectTransform root = (RectTransform)_windowRoot.transform;
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;

            Image backdrop = _windowRoot.GetComponent<Image>();
            backdrop.color = new Color(0f, 0f, 0f, 0.62f);
            backdrop.raycastTarget = true;

            Vector2 center = new Vector2(0.5f, 0.5f);
            GameObject panel = gui.CreateWoodpanel(_windowRoot.transform, center, center,
                Vector2.zero, WindowWidth, WindowHeight, true);
            Vector2 top = new Vector2(0.5f, 1f);
            gui.CreateText(ModLocalization.Get("list_title"), panel.transform, top, top,
                new Vector2(0f, -32f), gui.AveriaSerifBold, 28, gui.ValheimOrange, true,
                Color.black, 652f, 42f, false).GetComponent<Text>().alignment = TextAnchor.MiddleCenter;

            _summaryText = gui.CreateText(string.Empty, panel.transform, top, top,
                new Vector2(0f, -78f), gui.AveriaSerif, 17, gui.ValheimBeige, true,
                Color.black, 644f, 56f, false).GetComponent<Text>();
            _summaryText.alignment = TextAnchor.MiddleCenter;
            _summaryText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _summaryText.verticalOverflow = VerticalWrapMode.Overflow;
            gui.CreateText(ModLocalization.Get("list_detail"), panel.transform, top, top,
                new Vector2(0f, -132f), gui.AveriaSerif, TooltipFontSize, gui.ValheimBeige, true,
                Color.black, 644f, 26f, false).GetComponent<Text>().alignment = TextAnchor.MiddleCenter;

            Vector2 topLeft = new Vector2(0f, 1f);
            // Tab buttons sit at x = 22, 240 and 458, each 210 wide with an 8 gap. tabIndex is a
            // copy made on each pass, because a lambda that captured the shared for-loop variable
            // would see its final value.
            for (int index = 0; index < Tabs.Length; index++)
            {
                int tabIndex = index;
                // The button starts with the raw key as its text. UpdateTabButtonLabels replaces
                // it with the localized label.
                GameObject button = gui.CreateButton(Tabs[index], panel.transform,
                    topLeft, topLeft, new Vector2(22f + index * 218f, -159f), 210f, 38f);
                SetTopLeftPivot(button);
                _tabButtons[index] = button.GetComponent<Button>();
                _tabButtons[index].onClick.AddListener(delegate { SelectTab(tabIndex); });
            }

            GameObject searchLabel = gui.CreateText(ModLocalization.Get("search_label"), panel.transform,
                topLeft, topLeft, new Vector2(RowLeft, -207f), gui.AveriaSerifBold,
                RowFontSize, gui.ValheimBeige, true, Color.black, 78f, 34f, false);
            SetTopLeftPivot(searchLabel);
            searchLabel.GetComponent<Text>().alignment = TextAnchor.MiddleLeft;
            GameObject input = gui.CreateInputField(panel.transform, topLeft, topLeft,
                new Vector2(98f, -207f), InputField.ContentType.Standard,
                ModLocalization.Get("search_placeholder"), RowFontSize, 250f, 34f);
            SetTopLeftPivot(input);
            _searchInput = input.GetComponent<InputField>();
            // The text is set before the listener is added, so this assignment does not trigger a
            // render.
            _searchInput.text = _search;
            _searchInput.onValueChanged.AddListener(OnSearchChanged);

            GameObject expand = gui.CreateButton(ModLocalization.Get("expand_all"), panel.transform,
                topLeft, topLeft, new Vector2(372f, -207f), 132f, 34f);
            SetTopLeftPivot(expand);
            expand.GetComponent<Button>().onClick.AddListener(ExpandAll);

            GameObject collapse = gui.CreateButton(ModLocalization.Get("collapse_all"), panel.transform,
                topLeft, topLeft, new Vector2(516f, -207f), 158f, 34f);
            SetTopLeftPivot(collapse);
            collapse.GetComponent<Button>().onClick.AddListener(CollapseAll);

            CreateListScrollView(panel.transform, topLeft);

            Vector2 bottom = new Vector2(0.5f, 0f);
            gui.CreateButton(ModLocalization.Get("close_esc"), panel.transform, bottom, bottom,
                new Vector2(0f, 41f), 656f, 38f).GetComponent<Button>().onClick.AddListener(Close);
            CreateTooltip(gui);
            // A window rebuilt while the list is hidden stays inactive.
            _windowRoot.SetActive(_visible);
        }

        /// <summary>
        /// The tooltip is a child of the window root, not the list content. That keeps the viewport
        /// mask from clipping it and ClearListContent from destroying it.
        /// </summary>
        private void CreateTooltip(GUIManager gui)
        {
            GameObject tooltip = new GameObject("DiscoverySyncTooltip",
                typeof(RectTransform), typeof(Image));
            tooltip.transform.SetParent(_windowRoot.transform, false);
            _tooltip = (RectTransform)tooltip.transform;
            // The center anchor and top-left pivot make anchoredPosition place the tooltip's
            // top-left corner in the root's center-based local space. That is the same space
            // UpdateTooltipPosition gets from ScreenPointToLocalPointInRectangle.
            _tooltip.anchorMin = new Vector2(0.5f, 0.5f);
            _tooltip.anchorMax = new Vector2(0.5f, 0.5f);
            _tooltip.pivot = new Vector2(0f, 1f);

            Image background = tooltip.GetComponent<Image>();
            background.color = TooltipBackgroundColor;
            // Neither the background nor the text takes raycasts, so the tooltip never takes
            // pointer hits from the rows under it.
            background.raycastTarget = false;

            GameObject textObject = gui.CreateText(string.Empty, tooltip.transform,
                Vector2.zero, Vector2.one, Vector2.zero, gui.AveriaSerif, TooltipFontSize,
                gui.ValheimBeige, true, Color.black, 0f, 0f, false);
            _tooltipText = textObject.GetComponent<Text>();
            RectTransform textRect = _tooltipText.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(TooltipPadding, TooltipPadding);
            textRect.offsetMax = new Vector2(-TooltipPadding, -TooltipPadding);
            _tooltipText.alignment = TextAnchor.MiddleCenter;
            // Text does not wrap, so preferredWidth is the width of one unbroken line. ShowTooltip
            // sizes the box from it.
            _tooltipText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _tooltipText.verticalOverflow = VerticalWrapMode.Overflow;
            _tooltipText.raycastTarget = false;
            tooltip.SetActive(false);
        }

        /// <summary>
        /// Sizes the box to the text plus padding on each side. For example, preferred 120.3 x 18
        /// becomes 137 x 34. SetAsLastSibling draws the box above the rest of the window.
        /// </summary>
        internal static void ShowTooltip(SharedListRowTooltip owner, string text)
        {
            SharedListWindow instance = _instance;
            if (instance == null || instance._tooltip == null || instance._tooltipText == null) return;

            instance._tooltipOwner = owner;
            instance._tooltipText.text = text;
            instance._tooltip.sizeDelta = new Vector2(
                Mathf.Ceil(instance._tooltipText.preferredWidth) + TooltipPadding * 2f,
                Mathf.Ceil(instance._tooltipText.preferredHeight) + TooltipPadding * 2f);
            instance._tooltip.gameObject.SetActive(true);
            instance._tooltip.SetAsLastSibling();
            instance.UpdateTooltipPosition();
        }

        internal static void HideTooltip(SharedListRowTooltip owner)
        {
            SharedListWindow instance = _instance;
            if (instance != null && instance._tooltipOwner == owner) instance.HideTooltip();
        }

        private void HideTooltip()
        {
            _tooltipOwner = null;
            if (_tooltip != null) _tooltip.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs from ShowTooltip and from each LateUpdate, so the tooltip follows the mouse. An
        /// overlay canvas needs a null camera for the conversion.
        /// </summary>
        private void UpdateTooltipPosition()
        {
            if (_tooltip == null || _windowRoot == null || !_tooltip.gameObject.activeSelf) return;

            RectTransform area = (RectTransform)_windowRoot.transform;
            Canvas canvas = area.GetComponentInParent<Canvas>();
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            Vector2 localPoint;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area,
                Input.mousePosition, camera, out localPoint))
            {
                return;
            }

            // The box normally sits 18 right and 22 below the cursor. If its right edge would pass
            // the root's edge, it moves to the left: with xMax 960, cursor x 900 and width 137,
            // 918 + 137 > 960, so x = 900 - 18 - 137 = 745. The bottom edge flips the same way, to
            // 22 above the cursor.
            Vector2 position = localPoint + TooltipOffset;
            Vector2 size = _tooltip.sizeDelta;
            Rect rect = area.rect;
            if (position.x + size.x > rect.xMax) position.x = localPoint.x - TooltipOffset.x - size.x;
            if (position.y - size.y < rect.yMin) position.y = localPoint.y - TooltipOffset.y + size.y;
            _tooltip.anchoredPosition = position;
        }

        /// <summary>
        /// A 656x362 list area. The viewport is inset 8 at the top, bottom and left and 26 at the
        /// right to leave room for the scrollbar.
        /// </summary>
        private void CreateListScrollView(Transform panel, Vector2 topLeft)
        {
            GameObject container = new GameObject("DiscoverySyncSharedListScrollView",
                typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            container.transform.SetParent(panel, false);
            RectTransform containerRect = (RectTransform)container.transform;
            containerRect.anchorMin = topLeft;
            containerRect.anchorMax = topLeft;
            containerRect.pivot = topLeft;
            containerRect.anchoredPosition = new Vector2(22f, -248f);
            containerRect.sizeDelta = new Vector2(656f, 362f);

            Image background = container.GetComponent<Image>();
            background.color = new Color(0.12f, 0.1f, 0.08f, 0.45f);
            background.raycastTarget = true;

            GameObject viewport = new GameObject("Viewport",
                typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewport.transform.SetParent(container.transform, false);
            RectTransform viewportRect = (RectTransform)viewport.transform;
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = new Vector2(8f, 8f);
            viewportRect.offsetMax = new Vector2(-26f, -8f);
            Image viewportImage = viewport.GetComponent<Image>();
            // The viewport image is almost invisible but takes raycasts, so scrolling and dragging
            // also work over gaps between rows. RectMask2D clips rows to the viewport.
            viewportImage.color = new Color(1f, 1f, 1f, 0.01f);
            viewportImage.raycastTarget = true;

            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewportRect, false);
            _listContent = (RectTransform)content.transform;
            // Content spans the viewport's width from its top edge. Its height starts at zero and
            // RenderGroups sets it, which fixes the scroll range.
            _listContent.anchorMin = new Vector2(0f, 1f);
            _listContent.anchorMax = new Vector2(1f, 1f);
            _listContent.pivot = new Vector2(0.5f, 1f);
            _listContent.sizeDelta = Vector2.zero;

            _scrollRect = container.GetComponent<ScrollRect>();
            _scrollRect.viewport = viewportRect;
            _scrollRect.content = _listContent;
            _scrollRect.horizontal = false;
            _scrollRect.vertical = true;
            _scrollRect.movementType = ScrollRect.MovementType.Clamped;
            _scrollRect.scrollSensitivity = 3000f;
            _scrollRect.inertia = false;
            _scrollRect.decelerationRate = 0.135f;
            // This must run after _scrollRect is set, because the scrollbar is attached to it.
            CreateVerticalScrollbar(containerRect);
        }

        private void CreateVerticalScrollbar(RectTransform scrollRect)
        {
            GameObject scrollbarObject = new GameObject("VerticalScrollbar",
                typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            scrollbarObject.transform.SetParent(scrollRect, false);
            RectTransform scrollbarRect = (RectTransform)scrollbarObject.transform;
            // Sits on the container's right edge, 14 wide, 3 in from the edge and 6 short of the
            // top and bottom. BottomToTop matches verticalNormalizedPosition, where 1 is the top
            // of the list.
            scrollbarRect.anchorMin = new Vector2(1f, 0f);
            scrollbarRect.anchorMax = Vector2.one;
            scrollbarRect.pivot = new Vector2(1f, 0.5f);
            scrollbarRect.anchoredPosition = new Vector2(-3f, 0f);
            scrollbarRect.sizeDelta = new Vector2(14f, -12f);

            Image background = scrollbarObject.GetComponent<Image>();
            background.color = new Color(0.12f, 0.1f, 0.08f, 0.85f);

            GameObject handleObject = new GameObject("Handle",
                typeof(RectTransform), typeof(Image));
            handleObject.transform.SetParent(scrollbarRect, false);
            RectTransform handleRect = (RectTransform)handleObject.transform;
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = new Vector2(2f, 2f);
            handleRect.offsetMax = new Vector2(-2f, -2f);
            Image handleImage = handleObject.GetComponent<Image>();
            handleImage.sprite = GUIManager.Instance.GetSprite("UISprite");
            handleImage.type = Image.Type.Sliced;
            handleImage.raycastTarget = true;

            Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImage;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.colors = GUIManager.Instance.ValheimScrollbarHandleColorBlock;
            scrollbar.size = 0.2f;
            scrollbar.interactable = true;

            _scrollRect.verticalScrollbar = scrollbar;
            _scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            _scrollRect.verticalScrollbarSpacing = -3f;
        }

        /// <summary>
        /// Does nothing until both a model and a window exist. The summary takes the four model
        /// counts as its format arguments.
        /// </summary>
        private void RefreshWindow()
        {
            if (_model == null || _summaryText == null) return;
            _summaryText.text = ModLocalization.Format(
                "list_summary",
                _model.RecipeCount,
                _model.PieceCount,
                _model.ItemCount,
                _model.SharedIdCount);
            UpdateTabButtonLabels();
            RenderGroups();
        }

        /// <summary>
        /// Choosing the active tab again does nothing, so the scroll position is kept. A real
        /// change scrolls back to the top.
        /// </summary>
        private void SelectTab(int tab)
        {
            if (_tab == tab) return;
            _tab = tab;
            if (_scrollRect != null) _scrollRect.verticalNormalizedPosition = 1f;
            UpdateTabButtonLabels();
            RenderGroups();
        }

        private void UpdateTabButtonLabels()
        {
            for (int index = 0; index < _tabButtons.Length; index++)
            {
                Text text = _tabButtons[index] != null
                    ? _tabButtons[index].GetComponentInChildren<Text>()
                    : null;
                if (text == null) continue;
                string label = ModLocalization.Get(Tabs[index]);
                // The active tab is shown in brackets, for example "[label]".
                text.text = index == _tab ? "[" + label + "]" : label;
            }
        }

        private void OnSearchChanged(string value)
        {
            // Each keystroke stores the text, scrolls to the top and re-renders. Null becomes
            // empty.
            _search = value ?? string.Empty;
            if (_scrollRect != null) _scrollRect.verticalNormalizedPosition = 1f;
            RenderGroups();
        }

        /// <summary>
        /// Works on every group of the current tab, including groups the search hides. Other tabs
        /// keep their state.
        /// </summary>
        private void ExpandAll()
        {
            List<SharedListGroup> groups = GetCurrentGroups();
            foreach (SharedListGroup group in groups)
            {
                _collapsedGroups.Remove(GetGroupKey(group));
            }
            RenderGroups();
        }

        private void CollapseAll()
        {
            List<SharedListGroup> groups = GetCurrentGroups();
            foreach (SharedListGroup group in groups)
            {
                _collapsedGroups.Add(GetGroupKey(group));
            }
            RenderGroups();
        }

        /// <summary>
        /// Rebuilds the list from scratch. The tooltip is hidden first because the row that owns it
        /// is about to be destroyed.
        /// </summary>
        private void RenderGroups()
        {
            if (_model == null || _listContent == null) return;
            HideTooltip();
            // Destroy takes effect at the end of the frame, so old children remain alongside the
            // new ones until then.
            ClearListContent();
            string unknownTooltip = ModLocalization.Get("unknown_to_you");
            List<SharedListGroup> groups = GetCurrentGroups();
            string filter = (_search ?? string.Empty).Trim().ToLowerInvariant();
            float y = 8f;
            int visibleGroups = 0;
            GUIManager gui = GUIManager.Instance;
            Vector2 topLeft = new Vector2(0f, 1f);
            foreach (SharedListGroup group in groups)
            {
                // An entry passes when its SearchText contains the trimmed, lowercased filter, or
                // when the group's lowercased display title does. A title match therefore keeps
                // the whole group.
                List<SharedListEntry> entries = filter.Length == 0
                    ? group.Entries
                    : group.Entries.FindAll(delegate(SharedListEntry entry)
                    {
                        return entry.SearchText.Contains(filter)
                            || GetGroupTitle(group.Title).ToLowerInvariant().Contains(filter);
                    });
                // A group with no passing entries is skipped, header included. A collapsed group
                // with matches still counts as visible.
                if (entries.Count == 0) continue;

                visibleGroups++;
                string groupKey = GetGroupKey(group);
                bool collapsed = _collapsedGroups.Contains(groupKey);
                // Header text such as "[-] Title (12)" shows the filtered count. Each header takes
                // 34 plus a 4 gap, so y grows by 38.
                GameObject header = gui.CreateButton(
                    (collapsed ? "[+] " : "[-] ") + GetGroupTitle(group.Title) + " (" + entries.Count + ")",
                    _listContent, topLeft, topLeft, new Vector2(8f, -y), 624f, 34f);
                SetTopLeftPivot(header);
                header.GetComponent<Button>().onClick.AddListener(delegate
                {
                    ToggleGroup(groupKey);
                });
                y += 38f;

                if (collapsed) continue;
                bool hasMarks = _tab == ItemsTab;
                float nameWidth = hasMarks ? RowWidth - NoteColumnWidth - ColumnGap : RowWidth;
                foreach (SharedListEntry entry in entries)
                {
                    string suffix = entry.Detail.Length == 0 ? entry.Name : entry.Name + "  -  " + entry.Detail;
                    Color nameColor = entry.Known
                        ? gui.ValheimBeige
                        : UnknownTextColor;
                    Text nameText = CreateRowText(
                        gui, suffix, RowLeft, y, nameWidth, RowFontSize, nameColor, entry.Known);
                    // Row height is the wrapped height of the name, at least 28.
                    float rowHeight = Mathf.Max(MinRowHeight,
                        PreferredHeight(nameText, nameWidth));

                    // A note only appears on the items tab and only when it is not empty. The row
                    // takes the taller of the two columns, and both are set to that height so they
                    // line up.
                    if (hasMarks && entry.Note.Length > 0)
                    {
                        Color noteColor = entry.Known
                            ? NoteTextColor
                            : UnknownTextColor;
                        Text noteText = CreateRowText(gui, entry.Note,
                            RowLeft + nameWidth + ColumnGap, y, NoteColumnWidth,
                            NoteFontSize, noteColor, entry.Known);
                        noteText.fontStyle = FontStyle.Italic;
                        rowHeight = Mathf.Max(rowHeight,
                            PreferredHeight(noteText, NoteColumnWidth));
                        SetRowHeight(noteText, rowHeight);
                    }
                    SetRowHeight(nameText, rowHeight);

                    // Entries the player does not know are grey and get an overlay that shows a
                    // tooltip on hover.
                    if (!entry.Known)
                    {
                        AddRowTooltip(y, rowHeight, unknownTooltip);
                    }
                    y += rowHeight + RowSpacing;
                }
                // Example: one group with two one-line rows gives 8 + 38 + 29 + 29 + 5 = 109 as
                // the content height.
                y += 5f;
            }

            if (visibleGroups == 0)
            {
                GameObject empty = gui.CreateText(ModLocalization.Get(
                    filter.Length == 0 ? "list_empty" : "list_no_matches"),
                    _listContent, topLeft, topLeft, new Vector2(16f, -16f),
                    gui.AveriaSerif, 18, gui.ValheimBeige, true,
                    Color.black, RowWidth, 32f, false);
                SetTopLeftPivot(empty);
                empty.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
                // Reserves enough height for the message when no group is shown.
                y = 56f;
            }

            // The content height sets the scroll range. The forced rebuild and canvas update apply
            // the new sizes within the same frame.
            _listContent.sizeDelta = new Vector2(0f, y);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_listContent);
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Creates a wrapping text anchored top-left at (x, -y) with a starting height of 28.
        /// Callers then set its final height with SetRowHeight. Only known entries get an outline.
        /// </summary>
        private Text CreateRowText(GUIManager gui, string value, float x, float y, float width,
            int fontSize, Color color, bool outline)
        {
            GameObject gameObject = gui.CreateText(value, _listContent, new Vector2(0f, 1f),
                new Vector2(0f, 1f), new Vector2(x, -y), gui.AveriaSerif, fontSize, color,
                outline, Color.black, width, MinRowHeight, false);
            SetTopLeftPivot(gameObject);
            Text text = gameObject.GetComponent<Text>();
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        /// <summary>
        /// The overlay is added after the row's texts, so it is drawn above them and gets the
        /// pointer hits. A clear image with raycastTarget on is invisible but still hit-tested. It
        /// spans the full row, note column included.
        /// </summary>
        private void AddRowTooltip(float y, float height, string text)
        {
            GameObject gameObject = new GameObject("RowTooltip",
                typeof(RectTransform), typeof(Image), typeof(SharedListRowTooltip));
            gameObject.transform.SetParent(_listContent, false);
            RectTransform rect = (RectTransform)gameObject.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(RowLeft, -y);
            rect.sizeDelta = new Vector2(RowWidth, height);

            Image image = gameObject.GetComponent<Image>();
            image.color = Color.clear;
            image.raycastTarget = true;
            SharedListRowTooltip tooltip = gameObject.GetComponent<SharedListRowTooltip>();
            tooltip.Text = text;
        }

        /// <summary>
        /// Measures wrapped height at a fixed width with no height limit. The result is divided by
        /// pixelsPerUnit to turn it into UI units and rounded up.
        /// </summary>
        private static float PreferredHeight(Text text, float width)
        {
            TextGenerationSettings settings = text.GetGenerationSettings(new Vector2(width, 0f));
            return Mathf.Ceil(text.cachedTextGeneratorForLayout.GetPreferredHeight(
                text.text, settings) / text.pixelsPerUnit);
        }

        private static void SetRowHeight(Text text, float height)
        {
            RectTransform rect = text.rectTransform;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
        }

        private void ToggleGroup(string key)
        {
            // Add returns false when the key is already present, so one call either collapses the
            // group or removes the key to expand it.
            if (!_collapsedGroups.Add(key)) _collapsedGroups.Remove(key);
            RenderGroups();
        }

        /// <summary>
        /// Returns the model's own lists. With no model it returns an empty list, so the loops in
        /// callers do nothing.
        /// </summary>
        private List<SharedListGroup> GetCurrentGroups()
        {
            if (_model == null) return new List<SharedListGroup>();
            if (_tab == 0) return _model.Recipes;
            if (_tab == 1) return _model.Pieces;
            return _model.Items;
        }

        /// <summary>
        /// Only titles that start with "category_" are looked up as localization keys. Any other
        /// title is shown as it is.
        /// </summary>
        private static string GetGroupTitle(string title)
        {
            if (!title.StartsWith("category_", StringComparison.Ordinal)) return title;
            return ModLocalization.Get(title);
        }

        /// <summary>
        /// Gives keys such as "2:Title", so group state is tracked separately for each tab.
        /// </summary>
        private string GetGroupKey(SharedListGroup group)
        {
            return _tab + ":" + group.Title;
        }

        private void ClearListContent()
        {
            if (_listContent == null) return;
            // Goes backwards over the children.
            for (int index = _listContent.childCount - 1; index >= 0; index--)
            {
                Destroy(_listContent.GetChild(index).gameObject);
            }
        }

        private static void SetTopLeftPivot(GameObject gameObject)
        {
            gameObject.GetComponent<RectTransform>().pivot = new Vector2(0f, 1f);
        }

        private void SetWindowActive(bool active)
        {
            if (_windowRoot != null && _windowRoot.activeSelf != active)
            {
                _windowRoot.SetActive(active);
            }
            // Input is blocked only while a window exists. With no GUI root, a visible list does
            // not block game input.
            SetInputBlocked(active && _windowRoot != null);
        }

        private void SetInputBlocked(bool blocked)
        {
            // Calls BlockInput only when the state changes, because LateUpdate calls this every
            // frame.
            if (_inputBlocked == blocked) return;
            GUIManager.BlockInput(blocked);
            _inputBlocked = blocked;
        }

        private void EnableCursor()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void RestoreCursor()
        {
            if (!_cursorStateCaptured) return;
            Cursor.lockState = _previousCursorLockState;
            Cursor.visible = _previousCursorVisible;
            _cursorStateCaptured = false;
        }

        /// <summary>
        /// Destroying the root also removes every child. Setting all references to null makes
        /// EnsureWindow build again and stops stale components from being used.
        /// </summary>
        private void DestroyWindow()
        {
            if (_windowRoot != null) Destroy(_windowRoot);
            _windowRoot = null;
            _guiParent = null;
            _summaryText = null;
            _searchInput = null;
            _scrollRect = null;
            _listContent = null;
            _tooltip = null;
            _tooltipText = null;
            _tooltipOwner = null;
        }
    }
}
