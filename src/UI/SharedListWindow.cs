/*
 * Shows the server-shared recipes, build pieces and items in a modal panel, with tabs, a text
 * filter, collapsible headings and an optional multi-column layout. The hotkey in Update asks the
 * network layer for the list, and Show later receives the data, builds a SharedListModel and opens
 * the panel. LateUpdate rebuilds the whole Unity UI when the GUI parent or the language changes,
 * reapplies the game's UI scale and keeps the panel on screen. RenderGroups destroys and recreates
 * every row from the model, the current tab, the filter and the collapsed-key set, so any state
 * change ends in a re-render. One static instance backs the static entry points, and it owns
 * cursor and input-block state until Close or OnDestroy gives it back.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DiscoverySync.Network;

namespace DiscoverySync.UI
{
    // The "Shared List" overview: every recipe, build piece and item the
    // server shares. Entries the local player hasn't personally discovered
    // are rendered grey.
    internal sealed class SharedListWindow : MonoBehaviour
    {
        /// <summary>
        /// Default width and the lowest width the panel may have. MeasureTabs can raise the minimum
        /// above it for wide localised tab labels, but never lowers it.
        /// </summary>
        private const float WindowWidth = 700f;
        /// <summary>
        /// Distance from the panel's top edge to the top of the tab row. The search box, square
        /// buttons, tab border and list all hang off this value.
        /// </summary>
        private const float TabsTop = 153f;
        private const float ControlHeight = 30f;
        private const float ControlButtonSize = 30f;
        private const float ControlGap = 7f;
        private const float MinFilterWidth = 120f;
        private const float TabWidth = 100f;
        private const float TabHeight = 32f;
        private const float TabGap = 7f;
        private const int TabFontMaxSize = 16;
        private const int TabFontMinSize = 8;
        private const float TabLabelInset = 5f;
        private const string TabSprite = "button_tab";
        private const string TabHoverSprite = "button_tab_hover";
        private const string TabSelectedSprite = "button_tab_selected";
        private const string TabBorderSprite = "panel_separator";
        private const float TabBorderHeight = 2f;
        private static readonly Color TabTextColor = new(0.846f, 0.846f, 0.846f, 1f);
        private static readonly Color ContentColor = new(0.060f, 0.050f, 0.040f, 0.800f);
        private const float ContentToCloseGap = 12f;
        private const float BottomMargin = 22f;
        private const float ResizeGripSize = 18f;
        private const float ResizeGripInset = 4f;
        private const float ResizeGripLineWidth = 2f;
        private static readonly Color ResizeGripColor = new(0.850f, 0.800f, 0.700f, 0.750f);
        /// <summary>
        /// Starting height, and also the smallest height that SetWindowSize and KeepWindowOnScreen
        /// allow.
        /// </summary>
        private const float WindowHeight = 722f;
        private const float ButtonHeight = 46f;

        /// <summary>
        /// Indices into Tabs. Tab 1 (build pieces) has no constant and is reached through the
        /// default branches of GetCurrentGroups.
        /// </summary>
        private const int RecipesTab = 0;
        private const int ItemsTab = 2;
        /// <summary>
        /// Width kept free on the right of the viewport for the vertical scrollbar. ListWidth
        /// subtracts it as well, so rows never run under the bar.
        /// </summary>
        private const float ScrollbarSlot = 17f;

        private const float HeaderInset = 16f;
        private const float SubIndent = 40f;
        private const float HeadingSpacing = 4f;
        private const float LevelHeaderHeight = 31f;
        private const float ToggleZoneWidth = 46f;
        /// <summary>
        /// Centre x of the vertical trunk drawn beside level headings. Its right edge, at 40, is
        /// where the horizontal branches start, and they run to the level heading's left edge at
        /// HeaderInset + SubIndent = 56.
        /// </summary>
        private const float TreeLineX = 39f;
        private const float TreeLineWidth = 2f;
        private const float ListPadding = 8f;
        /// <summary>
        /// Localisation keys for the tab labels. Their order fixes the indices stored in _tab, the
        /// switch in GetCurrentGroups and the prefix of every collapsed-group key.
        /// </summary>
        private static readonly string[] Tabs = ["tab_recipes", "tab_build_pieces", "tab_items"];

        /// <summary>
        /// Keys of collapsed headings: "&lt;tab&gt;:&lt;title&gt;" for a group and
        /// "&lt;tab&gt;:&lt;title&gt;/&lt;level&gt;" for a level sub-heading. A missing key means
        /// expanded, so unseen groups start open. Show clears the set.
        /// </summary>
        private readonly HashSet<string> _collapsedGroups = new(StringComparer.Ordinal);
        private readonly Button[] _tabButtons = new Button[Tabs.Length];
        private readonly Text[] _tabLabels = new Text[Tabs.Length];
        private string _search = string.Empty;
        /// <summary>
        /// Shared width of every tab. MeasureTabs sets it and never lets it fall below TabWidth.
        /// </summary>
        private float _tabWidth = TabWidth;
        private static readonly Color TreeLineColor = new(0.64f, 0.41f, 0.04f, 1f);
        private static readonly Color RowHoverColor = new(1f, 1f, 1f, 0.01f);
        private const float RowPadLeft = 32f;
        private const float RowPadRight = 16f;
        /// <summary>
        /// Shares of a row's content width given to the code and character columns on the items
        /// tab; the name column takes what remains after two ColumnGaps.
        /// </summary>
        private const float CodeShare = 0.32f;
        private const float CharacterShare = 0.24f;
        private const float ColumnGap = 12f;
        private const float MinRowHeight = 28f;
        private const float RowSpacing = 1f;
        /// <summary>
        /// Columns are only used once the window is more than 1.5 times its minimum width, so small
        /// widenings keep a single column.
        /// </summary>
        private const float MultiColumnThreshold = 1.5f;
        private const float FilterTextInset = 26f;
        private const float ClearButtonSize = 22f;
        private const float ClearButtonRight = 3f;
        private const int ClearButtonFontSize = 20;
        private const float ClearButtonRestAlpha = 0.5f;
        private const int RowFontSize = 16;
        private const int NoteFontSize = 14;
        private static readonly Color ClearButtonColor = new(0.95f, 0.92f, 0.84f, 1f);
        private static readonly Color NoteTextColor = new(0.95f, 0.92f, 0.84f, 0.8f);
        private static readonly Color UnknownTextColor = new(0.56f, 0.56f, 0.56f, 0.6f);
        private const int TooltipFontSize = 15;
        private const float TooltipPadding = 8f;
        private static readonly Vector2 TooltipOffset = new(18f, -22f);
        private static readonly Color TooltipBackgroundColor = new(0.12f, 0.1f, 0.08f, 0.95f);

        /// <summary>
        /// Set in Awake and cleared in OnDestroy. The static Show, Close, IsOpen and tooltip calls
        /// all go through it and do nothing while it is null.
        /// </summary>
        private static SharedListWindow _instance;

        private SharedListModel _model;
        private SharedListData _data;
        /// <summary>
        /// ModLocalization.LanguageVersion at the last build; EnsureWindow rebuilds the UI when it
        /// differs, so every baked-in label is re-read.
        /// </summary>
        private int _builtLanguage;
        private GameObject _clearFilterButton;
        private bool _visible;
        private bool _inputBlocked;
        /// <summary>
        /// True only between the first Show and the next RestoreCursor, so the cursor state saved
        /// before opening is applied back exactly once.
        /// </summary>
        private bool _cursorStateCaptured;
        private bool _previousCursorVisible;
        private CursorLockMode _previousCursorLockState;
        private int _tab;

        private Transform _guiParent;
        private GameObject _windowRoot;
        private RectTransform _panelRect;
        private float _windowWidth = WindowWidth;
        private float _minWindowWidth = WindowWidth;
        private float _windowHeight = WindowHeight;
        /// <summary>
        /// Window width at the last RenderGroups. LateUpdate compares it with _windowWidth to
        /// re-lay rows after a size change.
        /// </summary>
        private float _renderedWidth;
        private bool _resizing;
        /// <summary>
        /// Pointer-to-bottom-right-corner offset taken when a drag starts. Adding it to later
        /// pointer positions keeps the corner under the same spot of the grip.
        /// </summary>
        private Vector2 _resizeGrabOffset;
        private Text _summaryText;
        private InputField _searchInput;
        private ScrollRect _scrollRect;
        private RectTransform _listContent;
        private RectTransform _tooltip;
        private Text _tooltipText;
        /// <summary>
        /// Component whose hover opened the current tooltip; only that owner may hide it.
        /// </summary>
        private Component _tooltipOwner;

        /// <summary>
        /// Width of the scrollable list: the panel minus 22 units of margin on each side and minus
        /// the scrollbar slot. For example, 700 − 44 − 17 = 639.
        /// </summary>
        private float ListWidth => _windowWidth - 44f - ScrollbarSlot;
        private float HeaderWidth => ListWidth - RowPadLeft;

        // True while the browser is up.
        public static bool IsOpen => _instance != null && _instance._visible;

        // Opens with freshly built data.
        public static void Show(SharedListData data)
        {
            // Nothing here contacts the server; callers pass data already received. Without a live
            // component, or with the mod disabled, the data is dropped.
            if (_instance == null || !ModConfig.Enabled.Value)
            {
                return;
            }

            // The cursor state is saved only when the window was hidden. Calling Show again while
            // open would otherwise save the window's own unlocked, visible cursor and restore that
            // on Close.
            if (!_instance._visible)
            {
                _instance._previousCursorVisible = Cursor.visible;
                _instance._previousCursorLockState = Cursor.lockState;
                _instance._cursorStateCaptured = true;
            }

            _instance._data = data;
            // Every Show builds a fresh model, so counts and groups always match the data passed
            // in.
            _instance._model = SharedListModel.Build(data);
            _instance._visible = true;
            // Each opening starts on the recipes tab, with an empty filter and every group
            // expanded.
            _instance._tab = RecipesTab;
            _instance._search = string.Empty;
            _instance._collapsedGroups.Clear();
            _instance.EnableCursor();
            // The window may be built or rebuilt here, so _searchInput is read only afterwards.
            _instance.EnsureWindow();
            if (_instance._searchInput != null)
            {
                // Sets the text without firing onValueChanged, so OnSearchChanged does not render
                // a second time ahead of RefreshWindow.
                _instance._searchInput.SetTextWithoutNotify(string.Empty);
            }
            _instance.UpdateClearFilterButton();
            // Fills the summary, the tab labels and the rows before the root is activated, so the
            // first visible frame is already populated.
            _instance.RefreshWindow();
            _instance.SetWindowActive(true);
        }

        public static void Close()
        {
            if (_instance == null)
            {
                return;
            }

            // Clearing the model and data stops LateUpdate from rebuilding the list. The window is
            // hidden before input blocking and the cursor are released.
            _instance._visible = false;
            _instance._model = null;
            _instance._data = null;
            _instance.SetWindowActive(false);
            _instance.SetInputBlocked(false);
            _instance.RestoreCursor();
        }

        /// <summary>
        /// The last component to wake becomes the instance that the static methods talk to.
        /// </summary>
        private void Awake() => _instance = this;

        private void OnDestroy()
        {
            // Releases the input block and the cursor before destroying the UI. Only a component
            // that is still the registered instance clears _instance.
            SetInputBlocked(false);
            RestoreCursor();
            DestroyWindow();
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void Update()
        {
            // With no local player (for example, after leaving a world) an open window is closed,
            // and the hotkey is ignored.
            if (Player.m_localPlayer == null)
            {
                if (_visible)
                {
                    Close();
                }

                return;
            }

            if (!ModConfig.Enabled.Value)
            {
                return;
            }

            // The hotkey toggles: it closes an open window, and when the window is hidden it only
            // sends a request. Without ZNet or a ready session, the key press does nothing.
            var hotkey = ModConfig.EffectiveSharedListHotkey;
            if (hotkey != KeyCode.None && Input.GetKeyDown(hotkey))
            {
                if (_visible)
                {
                    Close();
                }
                else if (ZNet.instance != null && Plugin.Session.IsLocalPlayerReady &&
                         !Plugin.Network.RequestSharedList())
                {
                    // Reached only when RequestSharedList reports failure. A successful request
                    // opens nothing here; _visible becomes true only inside Show.
                    ShareKnownItemsFeedback.Show(ModLocalization.Get("network_unavailable"));
                }

                // Returning here means a frame that handled the hotkey never also checks Escape.
                return;
            }

            if (!_visible)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }
        }

        // LateUpdate so the window follows interface-scale changes.
        private void LateUpdate()
        {
            if (!_visible)
            {
                return;
            }

            // EnsureWindow returns true only after building a new UI. The model is then rebuilt
            // from the kept data so category titles follow a language change, and everything is
            // rendered again.
            if (EnsureWindow())
            {
                if (_data != null)
                {
                    _model = SharedListModel.Build(_data);
                }
                RefreshWindow();
            }
            // Scale is applied before the on-screen check, because that check measures the scaled
            // world corners.
            ApplyWindowScale();
            KeepWindowOnScreen();
            // A width change from KeepWindowOnScreen or a finished drag re-lays the rows here.
            // During a drag this waits, and OnResizeEnd renders instead.
            if (!_resizing && !Mathf.Approximately(_renderedWidth, _windowWidth))
            {
                RenderGroups();
            }
            // The cursor and the window state are applied again every visible frame, overriding
            // any change made elsewhere since the last frame.
            EnableCursor();
            SetWindowActive(true);
            UpdateTooltipPosition();
        }

        private void ApplyWindowScale()
        {
            // The same scale goes on the panel and the tooltip; UpdateTooltipPosition multiplies
            // the tooltip size by it.
            var scale = VanillaUiScale.For(_guiParent);
            VanillaUiScale.Apply(_panelRect, scale);
            VanillaUiScale.Apply(_tooltip, scale);
        }

        /// <summary>
        /// Returns false when there is no GUI parent yet or when the existing UI still matches the
        /// parent and language. Otherwise it destroys the old UI, builds a new one and returns
        /// true.
        /// </summary>
        private bool EnsureWindow()
        {
            var parent = GUIManager.CustomGUIFront;
            if (parent == null)
            {
                return false;
            }

            var gui = parent.transform;
            // Any one of the three checks failing forces a full rebuild rather than an in-place
            // update.
            if (_windowRoot != null && _guiParent == gui && _builtLanguage == ModLocalization.LanguageVersion)
            {
                return false;
            }

            DestroyWindow();
            _guiParent = gui;
            _builtLanguage = ModLocalization.LanguageVersion;
            CreateWindow(gui);
            return true;
        }

        private void CreateWindow(Transform parent)
        {
            var manager = GUIManager.Instance;

            // Full-screen input blocker under the panel that dims the game
            // and swallows clicks.
            _windowRoot = new GameObject("DiscoverySyncSharedListWindow", typeof(RectTransform), typeof(Image));
            _windowRoot.transform.SetParent(parent, false);
            var rootRect = (RectTransform)_windowRoot.transform;
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;
            var blocker = _windowRoot.GetComponent<Image>();
            // Dark full-screen backdrop; as a raycast target it takes clicks that miss the panel.
            blocker.color = new Color(0f, 0f, 0f, 0.62f);
            blocker.raycastTarget = true;

            // The panel is centred on the backdrop at the current width and height, so a rebuild
            // keeps a size the user chose by resizing.
            var panel = manager.CreateWoodpanel(_windowRoot.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, _windowWidth, _windowHeight, true);
            _panelRect = (RectTransform)panel.transform;

            manager.CreateText(ModLocalization.Get("list_title"), panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -32f), manager.AveriaSerifBold, 28, manager.ValheimOrange, true, Color.black, 652f, 42f, false)
                .GetComponent<Text>().alignment = TextAnchor.MiddleCenter;

            // Wraps across the full width and overflows vertically, so a long localised summary is
            // never cut off.
            _summaryText = manager.CreateText(string.Empty, panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -78f), manager.AveriaSerif, 17, manager.ValheimBeige, true, Color.black, 644f, 56f, false)
                .GetComponent<Text>();
            _summaryText.alignment = TextAnchor.MiddleCenter;
            _summaryText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _summaryText.verticalOverflow = VerticalWrapMode.Overflow;

            manager.CreateText(ModLocalization.Get("list_detail"), panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -132f), manager.AveriaSerif, TooltipFontSize, manager.ValheimBeige, true, Color.black, 644f, FilterTextInset, false)
                .GetComponent<Text>().alignment = TextAnchor.MiddleCenter;

            var anchorTopLeft = new Vector2(0f, 1f);
            const float tabsTop = -TabsTop;
            // Tab widths are measured first because they may raise _windowWidth. The panel,
            // created with the earlier width, is resized to match before anything is laid out
            // against it.
            MeasureTabs(manager);
            _panelRect.sizeDelta = new Vector2(_windowWidth, _windowHeight);
            for (var tab = 0; tab < Tabs.Length; tab++)
            {
                // Tabs sit left to right from x = 22. With 100-wide tabs and 7-unit gaps, they
                // start at 22, 129 and 236.
                CreateTab(panel.transform, anchorTopLeft, tab, new Vector2(22f + tab * (_tabWidth + TabGap), tabsTop));
            }

            var controlTop = tabsTop - 1f;
            var squareTopRight = new Vector2(1f, 1f);
            const float collapseRight = 22f;
            const float expandRight = collapseRight + ControlButtonSize + ControlGap;
            const float searchRight = expandRight + ControlButtonSize + ControlGap;
            // The search box starts 14 units after the last tab. With 100-wide tabs: 22 + 300 + 14
            // + 14 = 350.
            var searchLeft = 22f + Tabs.Length * _tabWidth + (Tabs.Length - 1) * TabGap + 14f;

            var searchObject = manager.CreateInputField(panel.transform, anchorTopLeft, anchorTopLeft, Vector2.zero,
                InputField.ContentType.Standard, ModLocalization.Get("search_placeholder"), 16, TabWidth,
                ControlHeight);
            var searchRect = (RectTransform)searchObject.transform;
            searchRect.anchorMin = new Vector2(0f, 1f);
            searchRect.anchorMax = new Vector2(1f, 1f);
            searchRect.pivot = new Vector2(0.5f, 1f);
            // Stretched across the top with a negative width of left plus right margins, and
            // centred by half their difference. With searchLeft 350 and searchRight 96, a 700
            // panel gets a 254-wide box, and the box follows the panel when it is resized.
            searchRect.sizeDelta = new Vector2(-(searchLeft + searchRight), ControlHeight);
            searchRect.anchoredPosition = new Vector2((searchLeft - searchRight) / 2f, controlTop);
            _searchInput = searchObject.GetComponent<InputField>();
            _searchInput.textComponent.alignment = TextAnchor.MiddleCenter;
            if (_searchInput.placeholder is Text placeholder)
            {
                placeholder.alignment = TextAnchor.MiddleCenter;
            }
            // A rebuild while open keeps the filter the user had typed, since _search survives
            // DestroyWindow.
            _searchInput.text = _search;
            _searchInput.onValueChanged.AddListener(OnSearchChanged);
            // Space the centred filter text away from the clear button, and
            // keep it centred.
            InsetHorizontally(_searchInput.textComponent.rectTransform, FilterTextInset);
            if (_searchInput.placeholder != null)
            {
                InsetHorizontally(_searchInput.placeholder.rectTransform, FilterTextInset);
            }
            // The clear button becomes a child of the search box, so it moves with the box's right
            // edge.
            CreateClearFilterButton(manager, searchObject.transform);
            searchObject.AddComponent<SharedListFilterTooltip>().Input = _searchInput;

            // Both buttons are anchored to the top-right corner: collapse 22 units in, expand one
            // button width plus one gap further left.
            CreateSquareButton(panel.transform, "[+]", "expand_all", squareTopRight, new Vector2(-expandRight, controlTop), ExpandAll);
            CreateSquareButton(panel.transform, "[-]", "collapse_all", squareTopRight, new Vector2(-collapseRight, controlTop), CollapseAll);

            // The list begins at the bottom of the tab row.
            CreateListScrollView(panel.transform, anchorTopLeft, tabsTop - TabHeight);

            CreateTabBorder(panel.transform, tabsTop - TabHeight);

            var bottomCenter = new Vector2(0.5f, 0f);
            // The close button stretches across the bottom, 22 units in from each side and from y
            // = 22 to 68, which is one ButtonHeight.
            var button = manager.CreateButton(ModLocalization.Get("close_esc"), panel.transform, bottomCenter, bottomCenter, new Vector2(0f, 45f), _windowWidth - 44f, ButtonHeight);
            var buttonRect = (RectTransform)button.transform;
            buttonRect.anchorMin = new Vector2(0f, 0f);
            buttonRect.anchorMax = new Vector2(1f, 0f);
            buttonRect.pivot = new Vector2(0.5f, 0f);
            buttonRect.offsetMin = new Vector2(22f, BottomMargin);
            buttonRect.offsetMax = new Vector2(-22f, BottomMargin + ButtonHeight);
            button.GetComponent<Button>().onClick.AddListener(Close);

            CreateResizeGrip(panel.transform);
            CreateTooltip(manager);

            // A UI rebuilt while hidden stays inactive until Show or LateUpdate turns it on.
            UpdateTabButtonLabels();
            ApplyWindowScale();
            _windowRoot.SetActive(_visible);
        }

        // A plain panel floating above the blocker, hidden until a row or a
        // button asks for it.
        private void CreateTooltip(GUIManager gui)
        {
            var root = new GameObject("DiscoverySyncTooltip", typeof(RectTransform), typeof(Image));
            root.transform.SetParent(_windowRoot.transform, false);
            _tooltip = (RectTransform)root.transform;
            _tooltip.anchorMin = new Vector2(0.5f, 0.5f);
            _tooltip.anchorMax = new Vector2(0.5f, 0.5f);
            // Its own corner at the cursor, growing down and to the right.
            _tooltip.pivot = new Vector2(0f, 1f);
            var image = root.GetComponent<Image>();
            image.color = TooltipBackgroundColor;
            // Neither the backdrop nor the text takes raycasts, so the tooltip appearing under the
            // pointer cannot make the hovered row or button lose its hover.
            image.raycastTarget = false;

            var text = gui.CreateText(string.Empty, root.transform, Vector2.zero, Vector2.one, Vector2.zero,
                gui.AveriaSerif, TooltipFontSize, gui.ValheimBeige, true, Color.black, 0f, 0f, false);
            _tooltipText = text.GetComponent<Text>();
            var textRect = _tooltipText.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(TooltipPadding, TooltipPadding);
            textRect.offsetMax = new Vector2(-TooltipPadding, -TooltipPadding);
            _tooltipText.alignment = TextAnchor.MiddleCenter;
            _tooltipText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _tooltipText.verticalOverflow = VerticalWrapMode.Overflow;
            _tooltipText.raycastTarget = false;
            // Rich text is off, so tooltip strings are shown literally.
            _tooltipText.supportRichText = false;

            root.SetActive(false);
        }

        // Called by the row/filter hover handlers. Sized to the text.
        internal static void ShowTooltip(Component owner, string text)
        {
            // Silently ignored until the window and its tooltip exist.
            var window = _instance;
            if (window == null || window._tooltip == null || window._tooltipText == null)
            {
                return;
            }

            window._tooltipOwner = owner;
            window._tooltipText.text = text;
            // The size is the measured text plus padding on both sides. For example, text 120 × 18
            // gives a 136 × 34 panel.
            window._tooltip.sizeDelta = new Vector2(
                Mathf.Ceil(window._tooltipText.preferredWidth) + 2 * TooltipPadding,
                Mathf.Ceil(window._tooltipText.preferredHeight) + 2 * TooltipPadding);
            window._tooltip.gameObject.SetActive(true);
            // Last sibling of the blocker, so it draws above the panel too.
            window._tooltip.SetAsLastSibling();
            window.UpdateTooltipPosition();
        }

        // Only the owner that is still showing the text may clear it, so a
        // pointer drifting from one row onto the next doesn't blank out the
        // newer one's tooltip when the older row's exit event lands late.
        internal static void HideTooltip(Component owner)
        {
            var window = _instance;
            if (window != null && window._tooltipOwner == owner)
            {
                window.HideTooltip();
            }
        }

        private void HideTooltip()
        {
            _tooltipOwner = null;
            if (_tooltip != null)
            {
                _tooltip.gameObject.SetActive(false);
            }
        }

        private void UpdateTooltipPosition()
        {
            if (_tooltip == null || _windowRoot == null || !_tooltip.gameObject.activeSelf)
            {
                return;
            }

            var rootRect = (RectTransform)_windowRoot.transform;
            var canvas = rootRect.GetComponentInParent<Canvas>();
            // An overlay canvas converts with a null camera; other render modes use the canvas
            // camera.
            Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            // The pointer is converted into the backdrop's local space, the same space the
            // tooltip's anchoredPosition uses, because the tooltip's anchors sit at the backdrop's
            // centre.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, Input.mousePosition, eventCamera, out var pointer))
            {
                return;
            }

            // The tooltip normally sits 18 right of and 22 below the pointer. It flips to the left
            // or above only when it would cross the backdrop's right or bottom edge. For example,
            // pointer x 100 and width 200 with xMax 250 gives 100 − 18 − 200 = −118.
            var position = pointer + TooltipOffset;
            var size = _tooltip.sizeDelta * _tooltip.localScale.x;
            var bounds = rootRect.rect;
            if (position.x + size.x > bounds.xMax)
            {
                position.x = pointer.x - TooltipOffset.x - size.x;
            }
            if (position.y - size.y < bounds.yMin)
            {
                position.y = pointer.y - TooltipOffset.y + size.y;
            }
            _tooltip.anchoredPosition = position;
        }

        private void CreateListScrollView(Transform panel, Vector2 topLeft, float topY)
        {
            var root = new GameObject("DiscoverySyncSharedListScrollView",
                typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            root.transform.SetParent(panel, false);
            var rootRect = (RectTransform)root.transform;
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            // Bottom edge 22 + 46 + 12 = 80 units above the panel bottom, which leaves room for
            // the close button and its gap; the top edge is the bottom of the tab row.
            rootRect.offsetMin = new Vector2(22f, BottomMargin + ButtonHeight + ContentToCloseGap);
            rootRect.offsetMax = new Vector2(-22f, topY);
            var rootImage = root.GetComponent<Image>();
            rootImage.color = ContentColor;
            rootImage.raycastTarget = true;

            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewport.transform.SetParent(root.transform, false);
            var viewportRect = (RectTransform)viewport.transform;
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = Vector2.zero;
            // The viewport stops ScrollbarSlot short of the right edge, and the bar sits in that
            // strip.
            viewportRect.offsetMax = new Vector2(-ScrollbarSlot, 0f);
            var viewportImage = viewport.GetComponent<Image>();
            viewportImage.color = Color.clear;
            viewportImage.raycastTarget = true;

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewport.transform, false);
            _listContent = (RectTransform)content.transform;
            _listContent.anchorMin = new Vector2(0f, 1f);
            _listContent.anchorMax = new Vector2(1f, 1f);
            _listContent.pivot = new Vector2(0.5f, 1f);
            // Content is anchored to the top and stretched horizontally. RenderGroups sets its
            // height, which gives the scroll range.
            _listContent.sizeDelta = Vector2.zero;

            _scrollRect = root.GetComponent<ScrollRect>();
            _scrollRect.viewport = viewportRect;
            _scrollRect.content = _listContent;
            _scrollRect.horizontal = false;
            _scrollRect.vertical = true;
            // Clamped movement without inertia means the list stops exactly at its ends and stops
            // as soon as input ends.
            _scrollRect.movementType = ScrollRect.MovementType.Clamped;
            _scrollRect.scrollSensitivity = 3000f;
            _scrollRect.inertia = false;
            _scrollRect.decelerationRate = 0.135f;
            CreateVerticalScrollbar(rootRect);
        }

        private void CreateVerticalScrollbar(RectTransform scrollRect)
        {
            var bar = new GameObject("VerticalScrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            bar.transform.SetParent(scrollRect, false);
            var barRect = (RectTransform)bar.transform;
            // The bar is anchored to the right edge, 14 wide, 3 units in, and 12 shorter than the
            // view, so 6 units at each end.
            barRect.anchorMin = new Vector2(1f, 0f);
            barRect.anchorMax = Vector2.one;
            barRect.pivot = new Vector2(1f, 0.5f);
            barRect.anchoredPosition = new Vector2(-3f, 0f);
            barRect.sizeDelta = new Vector2(14f, -12f);
            bar.GetComponent<Image>().color = new Color(0.120f, 0.100f, 0.080f, 0.850f);

            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(barRect, false);
            var handleRect = (RectTransform)handle.transform;
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = new Vector2(2f, 2f);
            handleRect.offsetMax = new Vector2(-2f, -2f);
            var handleImage = handle.GetComponent<Image>();
            handleImage.sprite = GUIManager.Instance.GetSprite("UISprite");
            handleImage.type = Image.Type.Sliced;
            handleImage.raycastTarget = true;

            var scrollbar = bar.GetComponent<Scrollbar>();
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImage;
            // BottomToTop matches verticalNormalizedPosition, where 1 is the top; that is the
            // value tab and filter changes reset to.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.colors = GUIManager.Instance.ValheimScrollbarHandleColorBlock;
            scrollbar.size = 0.2f;
            scrollbar.interactable = true;
            _scrollRect.verticalScrollbar = scrollbar;
            _scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            _scrollRect.verticalScrollbarSpacing = -3f;
        }

        private void RefreshWindow()
        {
            // Does nothing before Show has supplied a model or before the UI exists; LateUpdate
            // calls it again after a rebuild.
            if (_model == null || _summaryText == null)
            {
                return;
            }

            _summaryText.text = ModLocalization.Format("list_summary",
                _model.RecipeCount, _model.PieceCount, _model.ItemCount, _model.CharacterCount, _model.SharedIdCount);
            UpdateTabButtonLabels();
            RenderGroups();
        }

        private void SelectTab(int tab)
        {
            // Clicking the active tab keeps the scroll position and rows. The active tab is also
            // non-interactable.
            if (_tab == tab)
            {
                return;
            }

            _tab = tab;
            if (_scrollRect != null)
            {
                _scrollRect.verticalNormalizedPosition = 1f;
            }
            UpdateTabButtonLabels();
            RenderGroups();
        }

        private void UpdateTabButtonLabels()
        {
            for (var tab = 0; tab < Tabs.Length; tab++)
            {
                if (_tabButtons[tab] == null)
                {
                    continue;
                }

                _tabLabels[tab].text = ModLocalization.Get(Tabs[tab]);
                // The selected tab is disabled, which shows its disabled (selected) sprite or
                // colour and ignores clicks on it.
                _tabButtons[tab].interactable = tab != _tab;
            }
        }

        private void CreateTab(Transform parent, Vector2 topLeft, int index, Vector2 position)
        {
            var manager = GUIManager.Instance;
            var tab = new GameObject("DiscoverySyncTab" + index, typeof(RectTransform), typeof(Image), typeof(Button));
            tab.transform.SetParent(parent, false);
            var rect = (RectTransform)tab.transform;
            rect.anchorMin = topLeft;
            rect.anchorMax = topLeft;
            rect.pivot = topLeft;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(_tabWidth, TabHeight);

            // Valheim's own UI sprites and state colours, with a plain
            // highlight fallback when the game's sprites aren't there.
            var sprite = manager.GetSprite(TabSprite);
            var hoverSprite = manager.GetSprite(TabHoverSprite);
            var selectedSprite = manager.GetSprite(TabSelectedSprite);
            var image = tab.GetComponent<Image>();
            image.type = Image.Type.Sliced;
            // White so the sprite is drawn untinted.
            image.color = Color.white;
            var button = tab.GetComponent<Button>();
            button.targetGraphic = image;
            // The sprite swap is used only when all three game sprites load; otherwise flat grey
            // tints stand in.
            if (sprite != null && hoverSprite != null && selectedSprite != null)
            {
                image.sprite = sprite;
                button.transition = Selectable.Transition.SpriteSwap;
                var state = button.spriteState;
                state.highlightedSprite = hoverSprite;
                state.selectedSprite = hoverSprite;
                state.pressedSprite = selectedSprite;
                // Disabled maps to the selected sprite because UpdateTabButtonLabels disables
                // whichever tab is current.
                state.disabledSprite = selectedSprite;
                button.spriteState = state;
            }
            else
            {
                image.sprite = manager.GetSprite("UISprite");
                button.transition = Selectable.Transition.ColorTint;
                var colors = button.colors;
                colors.normalColor = new Color(0.15f, 0.15f, 0.15f, 1f);
                colors.highlightedColor = new Color(0.3f, 0.3f, 0.3f, 1f);
                colors.selectedColor = new Color(0.3f, 0.3f, 0.3f, 1f);
                colors.pressedColor = new Color(0.4f, 0.4f, 0.4f, 1f);
                colors.disabledColor = new Color(0.4f, 0.4f, 0.4f, 1f);
                button.colors = colors;
            }
            var tabIndex = index;
            button.onClick.AddListener(() => SelectTab(tabIndex));

            var label = new GameObject("Text", typeof(RectTransform), typeof(Text));
            label.transform.SetParent(tab.transform, false);
            var labelRect = (RectTransform)label.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(TabLabelInset, 0f);
            labelRect.offsetMax = new Vector2(-TabLabelInset, 0f);
            var text = label.GetComponent<Text>();
            text.font = manager.AveriaSerifBold;
            text.color = TabTextColor;
            text.alignment = TextAnchor.MiddleCenter;
            // Long localised labels shrink to fit the tab.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = TabFontMinSize;
            text.resizeTextMaxSize = TabFontMaxSize;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            // With best fit on, the label shrinks from 16 to 8 to fit the tab, and any text that
            // still does not fit is cut off rather than drawn outside.
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.raycastTarget = false;

            var outline = label.AddComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1f, -1f);

            _tabLabels[index] = text;
            _tabButtons[index] = button;
        }

        // All the tabs share one width, grown from the widest localised label.
        // The rest of the window shifts with it, so these widths feed both
        // that geometry and the minimum window width that keeps everything
        // inside the panel.
        private void MeasureTabs(GUIManager gui)
        {
            // The side inset is half of what the first label leaves free in a default 100-wide
            // tab, and at least 5. Example: first label 60 wide and widest label 80 give an inset
            // of 20 and a tab width of ceil(80 + 40) = 120.
            var firstLabelWidth = LabelWidth(gui, ModLocalization.Get(Tabs[0]));
            var maxTextWidth = firstLabelWidth;
            for (var tab = 1; tab < Tabs.Length; tab++)
            {
                maxTextWidth = Mathf.Max(maxTextWidth, LabelWidth(gui, ModLocalization.Get(Tabs[tab])));
            }

            var labelInset = Mathf.Max(TabLabelInset, (TabWidth - firstLabelWidth) / 2f);
            _tabWidth = Mathf.Max(TabWidth, Mathf.Ceil(maxTextWidth + 2 * labelInset));

            var searchLeft = 22f + Tabs.Length * _tabWidth + (Tabs.Length - 1) * TabGap + 14f;
            const float controlsRight = 22f + 2 * (ControlButtonSize + ControlGap);
            // A window at its minimum width, within half a unit, tracks a new minimum in both
            // directions. A user-widened window keeps its width unless the new minimum is larger.
            var atMinimumWidth = _windowWidth <= _minWindowWidth + 0.5f;
            // The minimum fits the tabs, a 120-unit filter and the two square buttons. With
            // 160-wide tabs: 22 + 480 + 14 + 14 = 530, plus 120 and 96, gives 746.
            _minWindowWidth = Mathf.Max(WindowWidth, Mathf.Ceil(searchLeft + MinFilterWidth + controlsRight));
            _windowWidth = atMinimumWidth ? _minWindowWidth : Mathf.Max(_windowWidth, _minWindowWidth);
        }

        private static float LabelWidth(GUIManager gui, string text)
        {
            // Measured at the largest tab font with no wrapping, at scale 1, so the result is the
            // label's natural width before best-fit shrinking.
            var settings = new TextGenerationSettings
            {
                font = gui.AveriaSerifBold,
                fontSize = TabFontMaxSize,
                fontStyle = FontStyle.Normal,
                color = Color.white,
                scaleFactor = 1f,
                lineSpacing = 1f,
                richText = false,
                resizeTextForBestFit = false,
                horizontalOverflow = HorizontalWrapMode.Overflow,
                verticalOverflow = VerticalWrapMode.Overflow,
                textAnchor = TextAnchor.MiddleCenter,
                generationExtents = Vector2.zero,
                pivot = new Vector2(0.5f, 0.5f),
                updateBounds = false
            };
            return new TextGenerator().GetPreferredWidth(text, settings);
        }

        // A small square button with a hover tooltip.
        private void CreateSquareButton(Transform panel, string symbol, string tooltipKey, Vector2 anchor,
            Vector2 position, UnityAction onClick)
        {
            var button = GUIManager.Instance.CreateButton(symbol, panel, anchor, anchor, position, ControlButtonSize, ControlButtonSize);
            var rect = (RectTransform)button.transform;
            // The pivot is moved to the anchor corner, so the position is the offset of the
            // button's own corner from the panel corner.
            rect.pivot = anchor;
            rect.anchoredPosition = position;
            button.GetComponent<Button>().onClick.AddListener(onClick);

            // Reuses the row tooltip component for plain hover text on this button.
            var tooltip = button.AddComponent<SharedListRowTooltip>();
            tooltip.Text = ModLocalization.Get(tooltipKey);
        }

        // Valheim uses a plain 2 px panel_separator line to separate sections
        // of a window; this anchors it directly under the tab row.
        private void CreateTabBorder(Transform panel, float tabsBottomY)
        {
            // Without the game's separator sprite no border is drawn.
            var sprite = GUIManager.Instance.GetSprite(TabBorderSprite);
            if (sprite == null)
            {
                return;
            }

            var border = new GameObject("TabBorder", typeof(RectTransform), typeof(Image));
            border.transform.SetParent(panel, false);
            var rect = (RectTransform)border.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(-44f, TabBorderHeight);
            // The top pivot is placed 2 units above the tab row's bottom, so the line covers the
            // tabs' lowest 2 units.
            rect.anchoredPosition = new Vector2(0f, tabsBottomY + TabBorderHeight);
            var image = border.GetComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Simple;
            image.color = Color.white;
            image.raycastTarget = false;
        }

        private void CreateResizeGrip(Transform panel)
        {
            var grip = new GameObject("ResizeGrip", typeof(RectTransform), typeof(Image), typeof(WindowResizeHandle));
            grip.transform.SetParent(panel, false);
            var rect = (RectTransform)grip.transform;
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 0f);
            rect.anchoredPosition = new Vector2(-ResizeGripInset, ResizeGripInset);
            rect.sizeDelta = new Vector2(ResizeGripSize, ResizeGripSize);
            var image = grip.GetComponent<Image>();
            // Almost transparent but still a raycast target, so the whole 18-unit square catches
            // drags for the resize handle.
            image.color = new Color(1f, 1f, 1f, 0.004f);
            image.raycastTarget = true;

            for (var tick = 1; tick <= 3; tick++)
            {
                // Three diagonals of length 6, 12 and 18. Each is √2 times its length so that,
                // rotated 45° and centred at (−length/2, length/2), it spans the bottom-right
                // corner square of that size.
                var length = ResizeGripSize * tick / 3f;
                var line = new GameObject("Line" + tick, typeof(RectTransform), typeof(Image));
                line.transform.SetParent(grip.transform, false);
                var lineRect = (RectTransform)line.transform;
                lineRect.anchorMin = new Vector2(1f, 0f);
                lineRect.anchorMax = new Vector2(1f, 0f);
                lineRect.pivot = new Vector2(0.5f, 0.5f);
                lineRect.sizeDelta = new Vector2(length * 1.4142f, ResizeGripLineWidth);
                lineRect.anchoredPosition = new Vector2(-length / 2f, length / 2f);
                lineRect.localRotation = Quaternion.Euler(0f, 0f, 45f);
                var lineImage = line.GetComponent<Image>();
                lineImage.color = ResizeGripColor;
                lineImage.raycastTarget = false;
            }

            var handle = grip.GetComponent<WindowResizeHandle>();
            handle.Began = OnResizeBegin;
            handle.Dragged = OnResizeDrag;
            handle.Ended = OnResizeEnd;
        }

        /// <summary>
        /// Unity's world corners run bottom-left, top-left, top-right, bottom-right, so index 3 is
        /// the corner being dragged.
        /// </summary>
        private void OnResizeBegin(Vector2 pointer)
        {
            if (_panelRect == null)
            {
                return;
            }

            var corners = new Vector3[4];
            _panelRect.GetWorldCorners(corners);
            _resizeGrabOffset = (Vector2)corners[3] - pointer;
            _resizing = true;
        }

        private void OnResizeDrag(Vector2 pointer)
        {
            if (_panelRect == null || !_resizing)
            {
                return;
            }

            var corners = new Vector3[4];
            _panelRect.GetWorldCorners(corners);
            var topLeft = (Vector2)corners[1];
            // The new size is the distance from the fixed top-left corner to the dragged corner,
            // divided by scale into panel units. Example: scale 1, top-left x 200 and target x
            // 1000 give a width of 800.
            var target = pointer + _resizeGrabOffset;
            var scale = _panelRect.lossyScale.x;
            if (scale < 0.01f)
            {
                return;
            }

            SetWindowSize((target.x - topLeft.x) / scale, (topLeft.y - target.y) / scale);
        }

        private void OnResizeEnd()
        {
            // Rows are rendered once at the final width instead of on every drag step.
            _resizing = false;
            RenderGroups();
        }

        private void SetWindowSize(float width, float height)
        {
            if (_panelRect == null)
            {
                return;
            }

            var scale = _panelRect.lossyScale.x;
            if (scale < 0.01f)
            {
                return;
            }

            var corners = new Vector3[4];
            _panelRect.GetWorldCorners(corners);
            // The maximum is what fits between the current top-left corner and the screen's right
            // and bottom edges, but never below the minimums. World corners are treated as screen
            // pixels here.
            var maxWidth = Mathf.Max(_minWindowWidth, (Screen.width - corners[1].x) / scale);
            var maxHeight = Mathf.Max(WindowHeight, corners[1].y / scale);
            _windowWidth = Mathf.Clamp(width, _minWindowWidth, maxWidth);
            _windowHeight = Mathf.Clamp(height, WindowHeight, maxHeight);
            _panelRect.sizeDelta = new Vector2(_windowWidth, _windowHeight);

            // Keep the top-left corner where it was before the size change.
            var updatedCorners = new Vector3[4];
            _panelRect.GetWorldCorners(updatedCorners);
            var parentScale = Mathf.Max(0.01f, _panelRect.parent.lossyScale.x);
            // The panel is anchored at its centre, so a new size grows both sides. Moving it by
            // how far the top-left corner moved, in parent units, keeps that corner fixed.
            var delta = ((Vector2)corners[1] - (Vector2)updatedCorners[1]) / parentScale;
            _panelRect.anchoredPosition += delta;
        }

        private void KeepWindowOnScreen()
        {
            if (_panelRect == null || _resizing)
            {
                return;
            }

            var scale = _panelRect.lossyScale.x;
            if (scale < 0.01f)
            {
                return;
            }

            // A screen smaller than the window, after scaling, shrinks the window, but never below
            // the minimum sizes, so on very small screens part of it can stay off screen.
            var maxWidth = Mathf.Max(_minWindowWidth, Screen.width / scale);
            var maxHeight = Mathf.Max(WindowHeight, Screen.height / scale);
            if (_windowWidth > maxWidth || _windowHeight > maxHeight)
            {
                _windowWidth = Mathf.Min(_windowWidth, maxWidth);
                _windowHeight = Mathf.Min(_windowHeight, maxHeight);
                _panelRect.sizeDelta = new Vector2(_windowWidth, _windowHeight);
            }

            var corners = new Vector3[4];
            _panelRect.GetWorldCorners(corners);
            var deltaX = 0f;
            var deltaY = 0f;
            // The right and bottom edges are pulled in first. The left and top checks run
            // afterwards and win when the panel is larger than the screen, so its top-left corner
            // stays visible.
            if (corners[3].x > Screen.width)
            {
                deltaX = Screen.width - corners[3].x;
            }
            if (corners[1].x + deltaX < 0f)
            {
                deltaX = -corners[1].x;
            }
            if (corners[3].y < 0f)
            {
                deltaY = -corners[3].y;
            }
            if (corners[1].y + deltaY > Screen.height)
            {
                deltaY = Screen.height - corners[1].y;
            }

            if (deltaX != 0f || deltaY != 0f)
            {
                var parentScale = Mathf.Max(0.01f, _panelRect.parent.lossyScale.x);
                _panelRect.anchoredPosition += new Vector2(deltaX, deltaY) / parentScale;
            }
        }

        private void OnSearchChanged(string value)
        {
            // A null value becomes empty. Each change scrolls to the top and re-renders, because
            // earlier positions may no longer exist.
            _search = value ?? string.Empty;
            UpdateClearFilterButton();
            if (_scrollRect != null)
            {
                _scrollRect.verticalNormalizedPosition = 1f;
            }
            RenderGroups();
        }

        // Narrows a stretched rect by the same inset on both sides.
        private static void InsetHorizontally(RectTransform rect, float inset)
        {
            rect.offsetMin = new Vector2(inset, rect.offsetMin.y);
            rect.offsetMax = new Vector2(-inset, rect.offsetMax.y);
        }

        // Inside the search box's right edge; only shown while there is a
        // filter to clear.
        private void CreateClearFilterButton(GUIManager gui, Transform searchBox)
        {
            var root = new GameObject("ClearFilter", typeof(RectTransform), typeof(Image), typeof(Button));
            root.transform.SetParent(searchBox, false);
            var rect = (RectTransform)root.transform;
            rect.anchorMin = new Vector2(1f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.anchoredPosition = new Vector2(-ClearButtonRight, 0f);
            rect.sizeDelta = new Vector2(ClearButtonSize, ClearButtonSize);
            root.GetComponent<Image>().color = Color.clear;

            var glyph = new GameObject("Text", typeof(RectTransform), typeof(Text));
            glyph.transform.SetParent(root.transform, false);
            var glyphRect = (RectTransform)glyph.transform;
            glyphRect.anchorMin = Vector2.zero;
            glyphRect.anchorMax = Vector2.one;
            glyphRect.offsetMin = Vector2.zero;
            glyphRect.offsetMax = Vector2.zero;
            var text = glyph.GetComponent<Text>();
            // A single glyph drawn by this Text; the Text is also the button's tint target, so
            // hover changes the glyph's alpha from 0.5 to full.
            text.text = "×";
            text.font = gui.AveriaSerifBold;
            text.fontSize = ClearButtonFontSize;
            text.color = ClearButtonColor;
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            var button = root.GetComponent<Button>();
            button.targetGraphic = text;
            var colors = button.colors;
            colors.normalColor = new Color(1f, 1f, 1f, ClearButtonRestAlpha);
            colors.highlightedColor = Color.white;
            colors.pressedColor = Color.white;
            colors.selectedColor = new Color(1f, 1f, 1f, ClearButtonRestAlpha);
            button.colors = colors;

            var navigation = button.navigation;
            // With navigation off, the button is never reached by keyboard or gamepad navigation
            // from the search box.
            navigation.mode = Navigation.Mode.None;
            button.navigation = navigation;

            button.onClick.AddListener(ClearFilter);
            _clearFilterButton = root;
            UpdateClearFilterButton();
        }

        private void ClearFilter()
        {
            if (_searchInput == null)
            {
                return;
            }

            // Setting text fires onValueChanged, so OnSearchChanged re-renders and hides this
            // button. Focus then returns to the search box for typing.
            _searchInput.text = string.Empty;
            _searchInput.ActivateInputField();
        }

        private void UpdateClearFilterButton()
        {
            if (_clearFilterButton != null)
            {
                // Checks the raw string, so a filter of only spaces still shows the button even
                // though RenderGroups trims it to nothing.
                _clearFilterButton.SetActive(_search.Length > 0);
            }
        }

        private void ExpandAll()
        {
            // Removes every key for the current tab, group and level keys alike, since both start
            // with "<tab>:". Other tabs keep their state.
            var tabPrefix = _tab + ":";
            _collapsedGroups.RemoveWhere(key => key.StartsWith(tabPrefix, StringComparison.Ordinal));
            RenderGroups();
        }

        private void CollapseAll()
        {
            // Adds keys only for groups in the current tab, including groups the filter currently
            // hides. Level keys are added per entry, and duplicates are absorbed by the set.
            foreach (var group in GetCurrentGroups())
            {
                var groupKey = GetGroupKey(group);
                _collapsedGroups.Add(groupKey);
                if (HasLevels(group))
                {
                    foreach (var entry in group.Entries)
                    {
                        _collapsedGroups.Add(GetLevelKey(groupKey, entry.Level));
                    }
                }
            }

            RenderGroups();
        }

        /// <summary>
        /// Only recipe groups are split into level sub-headings, and only when some entry has a
        /// level above 1.
        /// </summary>
        private bool HasLevels(SharedListGroup group)
            => _tab == RecipesTab && group.Entries.Exists(entry => entry.Level > 1);

        private static string GetLevelKey(string groupKey, int level)
            => groupKey + "/" + level;

        private void RenderGroups()
        {
            // Recorded before the early return, so LateUpdate does not retry every frame while
            // there is nothing to render.
            _renderedWidth = _windowWidth;
            if (_model == null || _listContent == null)
            {
                return;
            }

            // The tooltip is hidden first because its owner row is about to be destroyed and could
            // not hide it afterwards.
            HideTooltip();
            ClearListContent();
            var unknownTooltip = ModLocalization.Get("unknown_to_you");

            // The filter is trimmed and lowercased once, then matched as a plain substring.
            var filter = (_search ?? string.Empty).Trim().ToLowerInvariant();
            var y = ListPadding;
            var shownTabGroups = 0;
            var manager = GUIManager.Instance;
            foreach (var group in GetCurrentGroups())
            {
                var title = GetGroupTitle(group.Title);
                var hasLevels = HasLevels(group);
                // A group whose localised title matches shows all its entries. Otherwise an entry
                // stays if its SearchText contains the filter or, in level groups, if its level
                // heading text does.
                var entries = filter.Length == 0 || title.ToLowerInvariant().Contains(filter)
                    ? group.Entries
                    : group.Entries.FindAll(entry => entry.SearchText.Contains(filter) ||
                        hasLevels && GetLevelTitle(title, entry.Level).ToLowerInvariant().Contains(filter));
                if (entries.Count == 0)
                {
                    continue;
                }

                shownTabGroups++;
                var groupKey = GetGroupKey(group);
                // Groups with levels get a Parent heading with a separate toggle column; other
                // groups get a Plain heading.
                var heading = hasLevels ? HeadingStyle.Parent : HeadingStyle.Plain;
                // A collapsed heading still takes its height, and nothing is drawn under it.
                if (!CreateHeading(manager, groupKey, title, entries.Count, heading, ref y))
                {
                    continue;
                }

                if (!hasLevels)
                {
                    CreateRows(manager, entries, 0f, unknownTooltip, ref y);
                }
                else
                {
                    // SortedSet gives distinct levels in ascending order, so sub-headings appear
                    // as level 1, 2, 3 whatever the entry order.
                    var levels = new SortedSet<int>();
                    foreach (var entry in entries)
                    {
                        levels.Add(entry.Level);
                    }

                    // y has already moved past the parent heading and its spacing, so subtracting
                    // the spacing puts the trunk's top at the heading's bottom edge.
                    var trunkTop = y - HeadingSpacing;
                    var trunkBottom = trunkTop;
                    foreach (var level in levels)
                    {
                        var levelEntries = entries.FindAll(entry => entry.Level == level);
                        // Each branch is drawn at the vertical middle of the level heading about
                        // to be made, and the trunk's end moves down to the last one.
                        trunkBottom = y + LevelHeaderHeight / 2f;
                        CreateTreeLine(SubIndent, trunkBottom - 1f, HeaderInset, TreeLineWidth);
                        var levelKey = GetLevelKey(groupKey, level);
                        if (CreateHeading(manager, levelKey, GetLevelTitle(title, level), levelEntries.Count,
                            HeadingStyle.Level, ref y))
                        {
                            CreateRows(manager, levelEntries, SubIndent, unknownTooltip, ref y);
                        }
                    }

                    // The trunk is drawn after the loop, once its bottom is known, and is 1 unit
                    // longer so it meets the last branch.
                    CreateTreeLine(TreeLineX - TreeLineWidth / 2f, trunkTop, TreeLineWidth, trunkBottom + 1f - trunkTop);
                }
                // Gap between groups: the heading spacing plus one unit.
                y += HeadingSpacing + 1f;
            }

            // A tab with nothing to show displays one line. Its key depends on whether a filter is
            // active: "list_no_matches" when filtering, otherwise "list_empty".
            if (shownTabGroups == 0)
            {
                var empty = manager.CreateText(ModLocalization.Get(filter.Length == 0 ? "list_empty" : "list_no_matches"), _listContent,
                    new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(HeaderInset, -HeaderInset), manager.AveriaSerif, 18,
                    manager.ValheimBeige, true, Color.black, HeaderWidth, RowPadLeft, false);
                SetTopLeftPivot(empty);
                empty.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
                // Content height for the message: 16 + 32 + 8 = 56, with ListPadding added below.
                y = HeaderInset + RowPadLeft + ListPadding;
            }
            // The content gets its height from the total y, with padding below. The forced rebuild
            // and canvas update let the scroll range take the new height in the same frame.
            _listContent.sizeDelta = new Vector2(0f, y + ListPadding);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_listContent);
            Canvas.ForceUpdateCanvases();
        }

        // Returns false when the group is collapsed, so the caller knows not
        // to render its entries underneath.
        private bool CreateHeading(GUIManager gui, string key, string title, int count, HeadingStyle style, ref float y)
        {
            // The title is passed in already filtered and localised, and count is the number of
            // entries left after filtering, not the group's full size.
            var collapsed = _collapsedGroups.Contains(key);
            var state = collapsed ? "[+]" : "[-]";
            var indent = style == HeadingStyle.Level ? SubIndent : 0f;
            var height = style == HeadingStyle.Level ? LevelHeaderHeight : ButtonHeight;
            // Level headings are shorter (31 instead of 46) and indented by 40. Parent headings
            // leave the state marker out of their main text because the copy added below shows it.
            var root = gui.CreateButton(
                style == HeadingStyle.Parent ? $"{title} ({count})" : $"{state} {title} ({count})",
                _listContent, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(HeaderInset + indent, -y), HeaderWidth - indent, height);
            SetTopLeftPivot(root);

            var button = root.GetComponent<Button>();
            button.onClick.AddListener(() => ToggleGroup(key));
            var text = root.GetComponentInChildren<Text>();
            if (text != null && style == HeadingStyle.Level)
            {
                text.fontStyle = FontStyle.Italic;
            }
            else if (text != null && style == HeadingStyle.Parent)
            {
                // The button's text is drawn a second time, showing the
                // collapse state in a column to the left, without a second
                // interactive control.
                var toggle = UnityEngine.Object.Instantiate(text.gameObject, root.transform, false).GetComponent<Text>();
                // The copy keeps the font, outline and colour of the button text. It does not take
                // raycasts, so clicks anywhere on the heading still reach the one button.
                toggle.text = state;
                toggle.alignment = TextAnchor.MiddleCenter;
                toggle.raycastTarget = false;
                var toggleRect = toggle.rectTransform;
                toggleRect.anchorMin = Vector2.zero;
                toggleRect.anchorMax = new Vector2(0f, 1f);
                toggleRect.pivot = new Vector2(0f, 0.5f);
                toggleRect.anchoredPosition = Vector2.zero;
                toggleRect.sizeDelta = new Vector2(ToggleZoneWidth, 0f);
                // The title is narrowed by the toggle width on both sides, so it stays centred on
                // the heading.
                InsetHorizontally(text.rectTransform, ToggleZoneWidth);
            }

            // y moves past the heading even when collapsed, so the next group follows directly.
            y += height + HeadingSpacing;
            return !collapsed;
        }

        private void CreateTreeLine(float x, float y, float width, float height)
        {
            var line = new GameObject("TreeLine", typeof(RectTransform), typeof(Image));
            line.transform.SetParent(_listContent, false);
            var rect = (RectTransform)line.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            var image = line.GetComponent<Image>();
            image.color = TreeLineColor;
            image.raycastTarget = false;
        }

        private void CreateColumnDivider(Sprite sprite, float x, float top, float height)
        {
            var divider = new GameObject("ColumnDivider", typeof(RectTransform), typeof(Image));
            divider.transform.SetParent(_listContent, false);
            var rect = (RectTransform)divider.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(x, -(top + height / 2f));
            // The horizontal separator sprite, sized height × 2 and turned 90°, becomes a vertical
            // line that long, centred on the column boundary.
            rect.sizeDelta = new Vector2(height, TabBorderHeight);
            rect.localRotation = Quaternion.Euler(0f, 0f, 90f);
            var image = divider.GetComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Simple;
            image.color = Color.white;
            image.raycastTarget = false;
        }

        private void CreateRows(GUIManager gui, List<SharedListEntry> entries, float indent, string unknownTooltip, ref float y)
        {
            // Columns = ceil(width ÷ minimum) once that ratio passes 1.5. Width 1100 against a 700
            // minimum gives 1.57 → 2, and 1400 gives 2.0 → 2 because of the 0.001 nudge.
            var columns = _windowWidth / _minWindowWidth > MultiColumnThreshold
                ? Mathf.CeilToInt(_windowWidth / _minWindowWidth - 0.001f)
                : 1;
            var columnWidth = ListWidth / columns;
            // Entries are split in reading order down each column. Seven entries in two columns
            // give four in the first and three in the second.
            var perColumn = (entries.Count + columns - 1) / columns;
            var bottom = y;
            for (var column = 0; column < columns; column++)
            {
                var rowY = y;
                for (var index = column * perColumn; index < Mathf.Min(entries.Count, (column + 1) * perColumn); index++)
                {
                    rowY += CreateRow(gui, entries[index], columnWidth * column, rowY, columnWidth, indent, unknownTooltip) + RowSpacing;
                }
                // Rows in different columns can differ in height, so the tallest column decides
                // where the block ends.
                bottom = Mathf.Max(bottom, rowY);
            }

            var divider = columns > 1 ? gui.GetSprite(TabBorderSprite) : null;
            if (divider != null)
            {
                for (var column = 1; column < columns; column++)
                {
                    // Dividers run from the block's top to its bottom minus the last row's
                    // spacing, placed at each column boundary.
                    CreateColumnDivider(divider, columnWidth * column, y, bottom - RowSpacing - y);
                }
            }
            y = bottom;
        }

        private float CreateRow(GUIManager gui, SharedListEntry entry, float x, float y, float width, float indent, string unknownTooltip)
        {
            // The hover area carries the "unknown" tooltip only for undiscovered entries; known
            // rows get an empty tooltip text.
            var hover = CreateRowHover(x, y, width, entry.Known ? string.Empty : unknownTooltip);

            var textColor = entry.Known ? gui.ValheimBeige : UnknownTextColor;
            var secondaryColor = entry.Known ? NoteTextColor : UnknownTextColor;
            // With 639 width and no indent, content is 591. On the items tab that gives code
            // floor(189.12) = 189, characters floor(141.84) = 141 and name 591 − 189 − 141 − 24 =
            // 237.
            var contentWidth = width - RowPadLeft - indent - RowPadRight;
            var showCharacters = _tab == ItemsTab;
            var codeWidth = showCharacters ? Mathf.Floor(contentWidth * CodeShare) : 0f;
            var characterWidth = showCharacters ? Mathf.Floor(contentWidth * CharacterShare) : 0f;
            var nameWidth = showCharacters ? contentWidth - codeWidth - characterWidth - 2 * ColumnGap : contentWidth;
            var nameX = x + RowPadLeft + indent;
            var texts = new List<Text>(3);
            var rowHeight = MinRowHeight;
            // Known entries are drawn with an outline and unknown ones without, in addition to the
            // grey colour.
            AddRowText(gui, texts, NameWithMod(gui, entry), nameX, y, nameWidth, RowFontSize, textColor, entry.Known,
                ref rowHeight, FontStyle.Normal);

            if (showCharacters)
            {
                var noteX = nameX + nameWidth + ColumnGap;
                AddRowText(gui, texts, PlainText(entry.Code), noteX, y, codeWidth, NoteFontSize, secondaryColor, entry.Known, ref rowHeight, FontStyle.Italic);
                var charactersText = AddRowText(gui, texts, PlainText(entry.Characters), noteX + codeWidth + ColumnGap, y, characterWidth, NoteFontSize, secondaryColor,
                    entry.Known, ref rowHeight, FontStyle.Italic);
                // A "‡" in the character text adds a second tooltip zone over that column, no
                // wider than the text actually drawn.
                if (charactersText != null && entry.Characters.Contains(SharedListModel.SharedByCommandMark))
                {
                    var tooltip = hover.GetComponent<SharedListRowTooltip>();
                    tooltip.Zone = charactersText.rectTransform;
                    tooltip.ZoneWidth = Mathf.Min(charactersText.preferredWidth, characterWidth);
                    tooltip.ZoneText = ModLocalization.Get("shared_by_command_tooltip");
                }
            }

            // Every text in the row is stretched to the tallest one, so their middle-left
            // alignment lines them up vertically.
            foreach (var text in texts)
            {
                SetRowHeight(text, rowHeight);
            }
            hover.sizeDelta = new Vector2(width, rowHeight);
            return rowHeight;
        }

        private static string NameWithMod(GUIManager gui, SharedListEntry entry)
        {
            // Entries without a mod tag show only the escaped name.
            if (entry.Mod.Length == 0)
            {
                return PlainText(entry.Name);
            }

            var modColor = gui.ValheimOrange;
            if (!entry.Known)
            {
                // Unknown rows fade the mod tag to the same alpha as their grey text.
                modColor.a = UnknownTextColor.a;
            }

            return "<b><color=#" + ColorUtility.ToHtmlStringRGBA(modColor) + ">[" + PlainText(entry.Mod) + "]</color></b> "
                + PlainText(entry.Name);
        }

        /// <summary>
        /// Row texts support rich text, so '&lt;' in shared names is swapped for '‹' to stop it
        /// being read as markup. Only the tags built in NameWithMod reach the renderer as tags.
        /// </summary>
        private static string PlainText(string value)
            => value.Replace('<', '‹');

        private Text AddRowText(GUIManager gui, List<Text> texts, string value, float x, float y, float width,
            int fontSize, Color color, bool outline, ref float height, FontStyle fontStyle = FontStyle.Normal)
        {
            // An empty value creates nothing and returns null, leaving its column blank and the
            // row height unchanged.
            if (value.Length == 0)
            {
                return null;
            }

            var text = CreateRowText(gui, value, x, y, width, fontSize, color, outline);
            text.fontStyle = fontStyle;
            texts.Add(text);
            // The row grows to the wrapped height of its tallest text and is never shorter than
            // MinRowHeight.
            height = Mathf.Max(height, PreferredHeight(text, width));
            return text;
        }

        private Text CreateRowText(GUIManager gui, string value, float x, float y, float width, int fontSize, Color color, bool outline)
        {
            var root = gui.CreateText(value, _listContent, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x, -y), gui.AveriaSerif, fontSize, color, outline, Color.black, width, MinRowHeight, false);
            SetTopLeftPivot(root);
            var text = root.GetComponent<Text>();
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.supportRichText = true;
            text.raycastTarget = false;
            return text;
        }

        private RectTransform CreateRowHover(float x, float y, float width, string tooltip)
        {
            // A clear raycast target sized to the whole cell. It gives the row its hover highlight
            // and tooltip, because the texts on top of it ignore raycasts.
            var hover = new GameObject("RowHover", typeof(RectTransform), typeof(Image), typeof(SharedListRowTooltip));
            hover.transform.SetParent(_listContent, false);
            var rect = (RectTransform)hover.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, MinRowHeight);
            var image = hover.GetComponent<Image>();
            image.color = Color.clear;
            image.raycastTarget = true;
            var tip = hover.GetComponent<SharedListRowTooltip>();
            tip.Text = tooltip;
            tip.Highlight = image;
            tip.HighlightColor = RowHoverColor;
            return rect;
        }

        private static float PreferredHeight(Text text, float width)
        {
            var settings = text.GetGenerationSettings(new Vector2(width, 0f));
            // The generator measures in pixels, so the value is divided by pixelsPerUnit and
            // rounded up to whole units.
            return Mathf.Ceil(text.cachedTextGeneratorForLayout.GetPreferredHeight(text.text, settings) / text.pixelsPerUnit);
        }

        private static void SetRowHeight(Text text, float height)
        {
            var rect = text.rectTransform;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
        }

        private void ToggleGroup(string key)
        {
            // Add returns false for a key already present, so one call flips the state either way.
            if (!_collapsedGroups.Add(key))
            {
                _collapsedGroups.Remove(key);
            }

            RenderGroups();
        }

        private List<SharedListGroup> GetCurrentGroups()
        {
            if (_model == null)
            {
                return new List<SharedListGroup>();
            }

            // Any index other than 0 and 1 falls through to items.
            return _tab switch
            {
                RecipesTab => _model.Recipes,
                1 => _model.Pieces,
                _ => _model.Items
            };
        }

        // Category keys are localised; any other title is shown as it is.
        private static string GetGroupTitle(string title)
        {
            // Titles starting with "category_" are localisation keys. Any other title, such as a
            // station name, is shown as it is.
            if (!title.StartsWith("category_", StringComparison.Ordinal))
            {
                return title;
            }
            return ModLocalization.Get(title);
        }

        private static string GetLevelTitle(string station, int level)
            => ModLocalization.Format("station_level_header", station, level);

        /// <summary>
        /// The tab index is part of the key, so the same title on different tabs collapses
        /// separately.
        /// </summary>
        private string GetGroupKey(SharedListGroup group)
            => $"{_tab}:{group.Title}";

        private void ClearListContent()
        {
            if (_listContent == null)
            {
                return;
            }

            // Children are destroyed from last to first. Unity destroys them at the end of the
            // frame, so new rows are created beside them until then.
            for (var index = _listContent.childCount - 1; index >= 0; index--)
            {
                UnityEngine.Object.Destroy(_listContent.GetChild(index).gameObject);
            }
        }

        private static void SetTopLeftPivot(GameObject gameObject)
            => gameObject.GetComponent<RectTransform>().pivot = new Vector2(0f, 1f);

        private void SetWindowActive(bool active)
        {
            if (_windowRoot != null && _windowRoot.activeSelf != active)
            {
                _windowRoot.SetActive(active);
            }
            // Input is blocked only when the window is active and exists, so hiding it or having
            // no UI always releases the block.
            SetInputBlocked(active && _windowRoot != null);
        }

        private void SetInputBlocked(bool blocked)
        {
            // BlockInput is called only on a real change, although LateUpdate calls this every
            // frame while visible.
            if (_inputBlocked == blocked)
            {
                return;
            }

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
            // Without a captured state the cursor is left as it is, which also makes a second call
            // after Close do nothing.
            if (!_cursorStateCaptured)
            {
                return;
            }

            Cursor.lockState = _previousCursorLockState;
            Cursor.visible = _previousCursorVisible;
            _cursorStateCaptured = false;
        }

        private void DestroyWindow()
        {
            if (_windowRoot != null)
            {
                UnityEngine.Object.Destroy(_windowRoot);
            }

            // Every reference is cleared even though Destroy takes effect later. That makes the
            // next EnsureWindow rebuild and stops methods from reaching the old UI.
            _windowRoot = null;
            _panelRect = null;
            _guiParent = null;
            _summaryText = null;
            _searchInput = null;
            _scrollRect = null;
            _listContent = null;
            _tooltip = null;
            _tooltipText = null;
            _tooltipOwner = null;
            _clearFilterButton = null;
        }
    }
}
