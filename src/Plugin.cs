/*
 * Builds a table of rows from whichever galaxy object is active and reads it almost entirely
 * through reflection. It renders the table in an IMGUI window, while a uGUI blocker and a Harmony
 * postfix keep game input out whenever the pointer is over the window. Update polls the galaxy
 * source every 0.5 s, rebuilds the row cache when the source reference or context changes,
 * refreshes anomaly text in batches, polls preview scans and recomputes travel distances. OnGUI
 * filters and sorts visibleRows on demand, sizes the columns, lays the table out once into
 * tableLayout and draws only the rows in view. The dirty flags order these stages: each stage
 * clears its own flag and sets the one for the next stage.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace StarSystemExplorer
{
    /// <summary>
    /// Declared as a BepInEx plugin with two soft dependencies. BepInEx loads it after those
    /// plugins when they are installed and still loads it when they are absent; the code checks for
    /// them at run time through the chainloader and reflection instead of referencing them.
    /// </summary>
    [BepInPlugin("com.quavavex.starsystemexplorer", "Star System Explorer", "3.0.1")]
    [BepInDependency("dsp.galactic-scale.2", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.planetaryanomalies.dsp", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Passed to GUI.Window and also written to GUIUtility.hotControl while an edge resize is
        /// in progress, so the window keeps receiving mouse events until the button is released.
        /// </summary>
        private const int WindowId = 38127;
        /// <summary>
        /// Update checks this key every frame and flips visibility through ToggleExplorer, the same
        /// path the launcher button uses.
        /// </summary>
        private const KeyCode ToggleKey = KeyCode.F6;
        private const float DesignWidth = 1850f;
        private const float DesignHeight = 1050f;
        /// <summary>
        /// Width of the left navigation and filter column; DrawMainContent starts the table area at
        /// this x and DrawSidebar paints its background this wide.
        /// </summary>
        private const float SidebarWidth = 220f;
        private const float InitialWindowScale = 0.95f;

        /// <summary>
        /// Master switch: while false, OnGUI draws nothing, Update skips all data work, the blocker
        /// canvas is deactivated and the input postfix clears inputCursorOver.
        /// </summary>
        private bool visible;
        /// <summary>
        /// When true, resource summaries show amounts and gas rates after each name; when false
        /// they show names only.
        /// </summary>
        private bool showVeinAmount = true;
        private string search = string.Empty;
        private Vector2 scroll;
        private Rect windowRect;

        /// <summary>
        /// cacheBuilt means allRows holds data for cachedGalaxySource, cacheDirty requests a
        /// rebuild, sortingDirty asks RebuildVisibleRows to refilter and resort, and building is
        /// true only inside EnsureCache, where it blocks re-entry and pauses the refresh work in
        /// Update.
        /// </summary>
        private bool cacheBuilt;
        private bool cacheDirty = true;
        private bool sortingDirty;
        private bool building;
        private string status = "Loading...";
        /// <summary>
        /// Row total from the last cache build, shown in the status bar.
        /// </summary>
        private int lastRowCount;

        /// <summary>
        /// Header key of the active sort column; it must match one of the keys in DrawTable,
        /// because CompareRowsKey treats any other string as star-system order.
        /// </summary>
        private string sortKey = "StarSystem";
        private bool sortAscending = true;
        /// <summary>
        /// Realtime thresholds after which Update may repeat the 5 s dirty-cache rebuild, the 0.5 s
        /// context check and the 0.25 s preview scan poll.
        /// </summary>
        private double nextAutoRefresh;
        private double nextContextCheck;
        private double nextPreviewScanPoll;
        private ExplorerContext currentContext = ExplorerContext.None;
        /// <summary>
        /// Galaxy object the cache was built from. It is compared by reference, so a new galaxy
        /// instance with identical content still forces a rebuild.
        /// </summary>
        private object cachedGalaxySource;
        private string previewContextText = string.Empty;
        /// <summary>
        /// Preview stars and planets whose scan was started here and whose scanned flag has not
        /// turned true yet; PollPreviewScans removes them as they finish.
        /// </summary>
        private readonly List<object> previewPendingScans = new List<object>(16);
        /// <summary>
        /// Maps star names to star objects for the group header buttons, ignoring case; when two
        /// stars share a name, the one enumerated later wins.
        /// </summary>
        private readonly Dictionary<string, object> starObjectsByName = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Double buffer of GUI-space rectangles that should swallow game input. OnGUI fills the
        /// collecting list during a frame, and BeginInputPass copies it to the published list once
        /// the next frame begins, so the postfix always reads a complete set from the previous
        /// frame.
        /// </summary>
        private static readonly List<Rect> inputRectsCollecting = new List<Rect>(1);
        private static readonly List<Rect> inputRectsPublished = new List<Rect>(1);
        /// <summary>
        /// Frame numbers that limit the publish step and the cursor hit test to once per frame,
        /// even though OnGUI and the postfix run several times per frame.
        /// </summary>
        private static int inputRectPassFrame = -1;
        private static int inputStateFrame = -1;
        /// <summary>
        /// cachedColumnWidths is reused while the visible row count and the rounded table width
        /// match the two cache keys below. manualColumnWidths exists only after the user drags a
        /// divider, and from then on it replaces the measured widths.
        /// </summary>
        private float[] cachedColumnWidths;
        private float[] manualColumnWidths;
        private int cachedColumnRowCount = -1;
        private int cachedColumnAreaWidth = -1;
        /// <summary>
        /// Index of the divider being dragged, or -1. Divider d is the right edge of column d, for
        /// d from 0 to 8. The start mouse x and start width let each drag event compute the width
        /// from the total offset instead of adding up per-event deltas.
        /// </summary>
        private int activeColumnDivider = -1;
        private float columnResizeStartMouseX;
        private float columnResizeStartLeftWidth;
        private const float ColumnResizeHandleHalfWidth = 6f;
        /// <summary>
        /// Fixed hint for GUIUtility.GetControlID, so the divider control gets the same id on every
        /// event of a frame and can hold hotControl across a drag.
        /// </summary>
        private const int ColumnResizeControlHint = 3812701;

        /// <summary>
        /// Total scroll height of the table as produced by EnsureTableLayout; it stays stale until
        /// the layout is rebuilt.
        /// </summary>
        private float cachedTableContentHeight;
        /// <summary>
        /// A row is as tall as the largest of three values: 37 px, 8 px of padding plus 22 px per
        /// wrapped resource line, and the anomaly text height plus padding.
        /// </summary>
        private const float TableMinimumRowHeight = 37f;
        private const float TableResourceLineHeight = 22f;
        private const float TableRowVerticalPadding = 8f;
        private const float TableGroupHeaderHeight = 30f;
        /// <summary>
        /// Cap on the data rows drawn per GUI pass; group headers do not count against it.
        /// </summary>
        private const int MaxVirtualizedRowsPerFrame = 48;
        /// <summary>
        /// Extra pixels above and below the viewport that are still drawn, so rows do not pop in at
        /// the edges while scrolling.
        /// </summary>
        private const float TableVirtualizationOverscan = 74f;
        /// <summary>
        /// Flat, top-to-bottom list of group headers and data rows with precomputed y and height.
        /// FindFirstVisibleTableLayoutItem binary-searches it, which works only because y grows
        /// with the index.
        /// </summary>
        private readonly List<TableLayoutItem> tableLayout = new List<TableLayoutItem>(4096);
        private bool tableLayoutDirty = true;
        /// <summary>
        /// Resource column width the layout was computed for; a change of more than half a pixel
        /// re-wraps the text. Setting it to -1 forces a rebuild.
        /// </summary>
        private float cachedLayoutResourceWidth = -1f;
        private int cachedStarSystemCount;

        private GUIStyle titleStyle, windowTitleStyle, headerStyle, cellStyle, smallStyle, sidebarSectionTitleStyle, sectionStyle, toolbarButtonStyle, searchStyle, navStyle, navSelectedStyle, statusStyle, rowAltStyle, locateStyle, filterButtonStyle, filterDropdownItemStyle, filterDropdownArrowStyle, closeButtonStyle;
        private Texture2D searchIconTexture;
        private Texture2D panelTexture, panelAltTexture, borderTexture, accentTexture, selectedTexture;
        /// <summary>
        /// 0 is the grouped All Star Systems view, 1 the Stars view, and 2 the Planets view with
        /// the planet column first.
        /// </summary>
        private int navMode;

        /// <summary>
        /// allRows holds one row per planet, or the star's own row when a star has no planets, and
        /// that row is the same object as in allStarRows. allStarRows holds one row per star.
        /// visibleRows is the filtered, sorted subset that is drawn.
        /// </summary>
        private readonly List<Row> allRows = new List<Row>(2048);
        private readonly List<Row> allStarRows = new List<Row>(1024);
        private readonly List<Row> visibleRows = new List<Row>(2048);
        private readonly Dictionary<string, MemberInfo> memberCache = new Dictionary<string, MemberInfo>();
        private readonly Dictionary<Type, Dictionary<string, MemberInfo>> typeMemberCache = new Dictionary<Type, Dictionary<string, MemberInfo>>();
        /// <summary>
        /// Visible row count per star name, shown in the group headers and rebuilt together with
        /// visibleRows.
        /// </summary>
        private readonly Dictionary<string, int> visibleStarGroupCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps item ids to display names. It also caches the Item N fallback, so a failed lookup
        /// is not repeated.
        /// </summary>
        private readonly Dictionary<int, string> itemNameCache = new Dictionary<int, string>();
        /// <summary>
        /// Parallel to ResourceVeinTypes: index i labels vein type ResourceVeinTypes[i], and
        /// BuildResourceSummary lists resources in this order. Both arrays must keep the same
        /// length.
        /// </summary>
        private static readonly string[] ResourceNames = new string[] { "Iron", "Copper", "Silicon", "Titanium", "Stone", "Coal", "Crude Oil", "Fire Ice", "Kimberlite", "Fractal Silicon", "Organic Crystal", "Grating Crystal", "Stalagmite Crystal", "Unipolar Magnet" };
        private static readonly int[] ResourceVeinTypes = new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 };

        /// <summary>
        /// Selected filter values, where All disables a filter. DrawDropdown replaces a value that
        /// is missing from the current options with the first option.
        /// </summary>
        private string filterPlanetType = "All";
        private string filterStarSystem = "All";
        /// <summary>
        /// Which sidebar popup is open: -1 for none, 0 for the type filter, 1 for the star-system
        /// filter.
        /// </summary>
        private int openSidebarDropdown = -1;
        private Vector2 sidebarDropdownScroll = Vector2.zero;

        /// <summary>
        /// Names of collapsed groups in the All Star Systems view, ignoring case.
        /// RefreshCachedNames replaces the set when stars are renamed, so the collapse state
        /// follows the star.
        /// </summary>
        private HashSet<string> collapsedStarSystems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        #region DSP input guard
        /// <summary>
        /// Static handle for the Harmony postfixes, which are static and have no instance;
        /// OnDestroy clears it only if it still points at this object.
        /// </summary>
        private static Plugin Instance;
        private Harmony inputHarmony;
        private GameObject inputBlockerCanvasObject;
        private Canvas inputBlockerCanvas;
        private GraphicRaycaster inputBlockerRaycaster;
        private Image inputBlockerImage;
        private RectTransform inputBlockerRect;
        /// <summary>
        /// Result of the once-per-frame hit test of the mouse against the published rectangles; the
        /// input postfix reads it.
        /// </summary>
        private static bool inputCursorOver;
        #endregion

        /// <summary>
        /// Registers the instance before patching so the postfixes have a target from the first
        /// input update, then sizes the window and creates the hidden blocker canvas.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // The design size scaled by InitialWindowScale; CenterRect then clamps it to the
            // screen.
            windowRect = CenterRect(DesignWidth * InitialWindowScale, DesignHeight * InitialWindowScale);
            InstallDspInputGuard();
            EnsureInputBlocker();
            Logger.LogInfo("Star System Explorer 3.0.0 loaded. Explorer supports live-game and Galaxy Select preview data while preserving the DSPCalculator-style input blockers.");
        }

        /// <summary>
        /// Tears down in order: the launcher is disposed and the orbit filter restored first, then
        /// the Harmony patches are removed (failures are ignored), the shared static input state is
        /// reset and the blocker canvas is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (explorerLauncher != null)
            {
                explorerLauncher.Dispose();
            }

            if (orbitDiskFilter != null)
            {
                orbitDiskFilter.Restore();
            }

            try
            {
                if (inputHarmony != null)
                {
                    inputHarmony.UnpatchSelf();
                }
            }
            catch
            {
            }

            // The rectangle lists and the cursor flag are static, so they outlive this instance
            // unless they are cleared here.
            inputRectsCollecting.Clear();
            inputRectsPublished.Clear();
            inputCursorOver = false;
            DestroyInputBlocker();

            if (Instance == this)
            {
                Instance = null;
            }
        }

        #region DSP input guard
        /// <summary>
        /// Patches two game methods with postfixes: the input-state update, where the window claims
        /// GUI focus, and the galaxy-select starmap setter, which invalidates the preview cache.
        /// The second patch is skipped when that method is not found. Any exception is logged and
        /// leaves the plugin running without the guard.
        /// </summary>
        private void InstallDspInputGuard()
        {
            try
            {
                inputHarmony = new Harmony("com.quavavex.starsystemexplorer.inputguard");

                // A postfix runs after the original method, so the flags set in it are the last
                // values written during that update.
                inputHarmony.Patch(
                    AccessTools.Method(typeof(VFInput), "UpdateGameStates"),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(VFInputUpdateGameStatesPostfix)));

                MethodInfo galaxySelectMethod = AccessTools.Method(typeof(UIGalaxySelect), "SetStarmapGalaxy");
                if (galaxySelectMethod != null)
                {
                    inputHarmony.Patch(
                        galaxySelectMethod,
                        postfix: new HarmonyMethod(typeof(Plugin), nameof(UIGalaxySelectSetStarmapGalaxyPostfix)));
                }

                Logger.LogInfo("DSP input guard and Galaxy Select preview invalidation patches installed successfully.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to install DSP VFInput input guard: " + ex);
            }
        }
        
        /// <summary>
        /// Ordered after the named plugin's patch on the same method. It only marks the preview
        /// cache dirty; the rebuild happens later in EnsureCache.
        /// </summary>
        [HarmonyAfter("dsp.galactic-scale.2")]
        private static void UIGalaxySelectSetStarmapGalaxyPostfix()
        {
            Plugin instance = Instance;
            if (instance != null)
            {
                instance.MarkPreviewGalaxyDirty();
            }
        }

        /// <summary>
        /// Runs each time the game updates its input state. While the window is hidden it clears
        /// the cursor flag and returns. Otherwise it hit-tests the mouse once per frame and, while
        /// the mouse is over the window, raises the GUI, GUI-operate and scroll-view flags on
        /// VFInput.
        /// </summary>
        [HarmonyAfter("com.livinginstinkt.dsp.cruiseassistplus")]
        private static void VFInputUpdateGameStatesPostfix()
        {
            Plugin instance = Instance;
            if (instance == null || !instance.visible)
            {
                inputCursorOver = false;
                return;
            }

            UpdateInputCursorState();

            if (!inputCursorOver)
            {
                return;
            }

            // From this point the pointer is over a registered rectangle, so the GUI flag is
            // raised every frame for as long as that holds.
            VFInput.onGUI = true;

            // onGUIOperate is raised when no mouse button is held or when a button went down this
            // frame. A button held since an earlier frame, as in a drag that started over the game
            // and moved onto the window, leaves it unset.
            bool dragging = Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2);
            bool clicking = Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2);

            if (!dragging || clicking)
            {
                VFInput.onGUIOperate = true;
            }

            VFInput.inScrollView = true;
        }

        /// <summary>
        /// Builds a screen-space overlay canvas with one invisible Image, and only once.
        /// UpdateInputBlocker keeps that Image over the window, so uGUI raycasts hit it instead of
        /// UI underneath. The canvas survives scene loads and stays inactive until the window is
        /// shown.
        /// </summary>
        private void EnsureInputBlocker()
        {
            if (inputBlockerCanvasObject != null)
            {
                return;
            }

            inputBlockerCanvasObject = new GameObject("Star System Explorer - Input Blocker");
            DontDestroyOnLoad(inputBlockerCanvasObject);

            inputBlockerCanvas = inputBlockerCanvasObject.AddComponent<Canvas>();
            inputBlockerCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overriding the sorting order with 32767, the top of the sorting range, places this
            // canvas above canvases with lower orders.
            inputBlockerCanvas.overrideSorting = true;
            inputBlockerCanvas.sortingOrder = 32767;

            inputBlockerRaycaster = inputBlockerCanvasObject.AddComponent<GraphicRaycaster>();

            GameObject go = new GameObject("ExplorerWindowRaycastTarget");
            go.transform.SetParent(inputBlockerCanvasObject.transform, false);

            inputBlockerRect = go.AddComponent<RectTransform>();
            inputBlockerImage = go.AddComponent<Image>();
            // Alpha 0 makes the Image invisible, but raycastTarget stays true, so the
            // GraphicRaycaster still reports hits on it.
            inputBlockerImage.color = new Color(1f, 1f, 1f, 0f);
            inputBlockerImage.raycastTarget = true;

            // Centered anchors and pivot make anchoredPosition the offset of the Image center from
            // the canvas center, which is the value UpdateInputBlocker writes.
            inputBlockerRect.anchorMin = new Vector2(0.5f, 0.5f);
            inputBlockerRect.anchorMax = new Vector2(0.5f, 0.5f);
            inputBlockerRect.pivot = new Vector2(0.5f, 0.5f);
            inputBlockerRect.localScale = Vector3.one;
            inputBlockerRect.anchoredPosition = Vector2.zero;
            inputBlockerRect.sizeDelta = Vector2.zero;

            inputBlockerCanvasObject.SetActive(false);
            Logger.LogInfo("Created uGUI input blockers using GraphicRaycaster + transparent Image.raycastTarget=true.");
        }

        /// <summary>
        /// Moves and sizes the blocker Image to match windowRect, or deactivates the canvas while
        /// the window is hidden. It is called from Update, OnGUI, ToggleExplorer and the locate
        /// actions, so the blocker follows visibility within the same frame.
        /// </summary>
        private void UpdateInputBlocker()
        {
            if (inputBlockerCanvas == null || inputBlockerRect == null)
            {
                return;
            }

            if (!visible)
            {
                if (inputBlockerCanvasObject.activeSelf)
                {
                    inputBlockerCanvasObject.SetActive(false);
                }

                return;
            }

            // An overlay canvas needs a null camera for the screen-to-local conversion.
            Camera uiCamera = inputBlockerCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : inputBlockerCanvas.worldCamera;

            // IMGUI y grows downward from the top and screen y grows upward, so y is flipped.
            // Example: on a screen 1080 px high, window y 41.25 and height 997.5 give top 1038.75,
            // bottom 41.25 and center y 540.
            Vector2 topLeft = new Vector2(windowRect.x, Screen.height - windowRect.y);
            Vector2 bottomRight = new Vector2(windowRect.x + windowRect.width, Screen.height - (windowRect.y + windowRect.height));
            Vector2 center = (topLeft + bottomRight) * 0.5f;

            Vector2 localPoint;
            // If the point cannot be converted, the blocker keeps its last position and active
            // state.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                inputBlockerCanvas.transform as RectTransform,
                center,
                uiCamera,
                out localPoint))
            {
                return;
            }

            inputBlockerRect.anchoredPosition = localPoint;
            inputBlockerRect.sizeDelta = new Vector2(windowRect.width, windowRect.height);

            if (!inputBlockerCanvasObject.activeSelf)
            {
                inputBlockerCanvasObject.SetActive(true);
            }
        }

        /// <summary>
        /// Destroys the canvas object, which removes its child Image and components with it, then
        /// drops every reference so that EnsureInputBlocker would create a fresh blocker.
        /// </summary>
        private void DestroyInputBlocker()
        {
            if (inputBlockerCanvasObject != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(inputBlockerCanvasObject);
                }
                catch
                {
                }
            }

            inputBlockerCanvasObject = null;
            inputBlockerCanvas = null;
            inputBlockerRaycaster = null;
            inputBlockerImage = null;
            inputBlockerRect = null;
        }

        /// <summary>
        /// Called on each visible OnGUI event. The first event of a new frame publishes the
        /// rectangles gathered during the previous frame; every event then restarts collection, so
        /// only the last event of a frame leaves rectangles to publish.
        /// </summary>
        private static void BeginInputPass()
        {
            int frame = Time.frameCount;
            if (frame != inputRectPassFrame)
            {
                inputRectsPublished.Clear();
                inputRectsPublished.AddRange(inputRectsCollecting);
                inputRectPassFrame = frame;
            }

            inputRectsCollecting.Clear();
        }

        private static void RegisterInputRect(Rect rect)
        {
            inputRectsCollecting.Add(rect);
        }

        /// <summary>
        /// Computes inputCursorOver once per frame by testing the mouse against the published
        /// rectangles; with none published, the cursor counts as outside.
        /// </summary>
        private static void UpdateInputCursorState()
        {
            int frame = Time.frameCount;
            if (frame == inputStateFrame)
            {
                return;
            }

            inputStateFrame = frame;

            if (inputRectsPublished.Count == 0)
            {
                inputCursorOver = false;
                return;
            }

            Vector3 mp = Input.mousePosition;
            // Input.mousePosition has y growing up from the bottom; flipping it matches the
            // GUI-space rectangles registered from windowRect.
            Vector2 guiMouse = new Vector2(mp.x, Screen.height - mp.y);

            bool over = false;
            for (int i = 0; i < inputRectsPublished.Count; i++)
            {
                if (inputRectsPublished[i].Contains(guiMouse))
                {
                    over = true;
                    break;
                }
            }

            inputCursorOver = over;
        }
        #endregion

        /// <summary>
        /// Per-frame driver. The launcher and orbit filter always run, then the toggle key and the
        /// blocker are handled. The data work below runs only while the window is open and no cache
        /// build is in progress.
        /// </summary>
        private void Update()
        {
            UpdateExplorerLauncher();
            UpdateOrbitDiskFilter();

            if (Input.GetKeyDown(ToggleKey))
            {
                ToggleExplorer();
            }

            UpdateInputBlocker();

            if (!visible || building)
            {
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            // The anomaly refresh spreads its work across frames and throttles itself.
            RefreshAnomalyRows(now);
            // Every 0.5 s this detects a new galaxy source or context, picks up renamed stars and
            // planets, and recomputes in-game travel distances.
            if (now > nextContextCheck)
            {
                nextContextCheck = now + 0.5;
                RefreshActiveGalaxyContext();
                RefreshCachedNames();
                RefreshTravelDistances();
            }

            // Preview scan completion is polled every 0.25 s, and only while preview data is
            // shown.
            if (currentContext == ExplorerContext.Preview && now > nextPreviewScanPoll)
            {
                nextPreviewScanPoll = now + 0.25;
                PollPreviewScans();
            }

            // Every 5 s, a cache that is still marked dirty is rebuilt even if nothing else called
            // EnsureCache.
            if (cacheBuilt && now > nextAutoRefresh)
            {
                nextAutoRefresh = now + 5.0;
                if (cacheDirty)
                {
                    EnsureCache(false);
                }
            }
        }

        /// <summary>
        /// Called from the galaxy-select postfix. It clears the cache flags and the source
        /// reference so the next EnsureCache rebuilds from the new preview galaxy, drops pending
        /// scans that belonged to the old galaxy and scrolls back to the top.
        /// </summary>
        private void MarkPreviewGalaxyDirty()
        {
            cacheDirty = true;
            cacheBuilt = false;
            cachedGalaxySource = null;
            previewPendingScans.Clear();
            scroll = Vector2.zero;
            status = "Galaxy preview updated";
        }

        /// <summary>
        /// Runs for every IMGUI event, and the order of steps matters. Styles must exist before
        /// anything is drawn, and the input pass must begin before the window rectangle is
        /// registered. Escape is handled before GUI.Window, so the key is consumed before any
        /// control inside the window sees it.
        /// </summary>
        private void OnGUI()
        {
            if (!visible)
            {
                // Dropping the collected rectangles while hidden leaves the next published set
                // empty, which turns the input guard off.
                inputRectsCollecting.Clear();
                return;
            }

            EnsureStyles();
            BeginInputPass();

            // Keep DSP/CruiseAssist out of tutorial/build while the pointer is
            // over the main window, toolbar, sort headers or a scroll view.
            RegisterInputRect(windowRect);

            Event escapeEvent = Event.current;
            if (escapeEvent != null && escapeEvent.type == EventType.KeyDown && escapeEvent.keyCode == KeyCode.Escape)
            {
                visible = false;
                escapeEvent.Use();
                return;
            }

            // GUI.Window returns the dragged or resized rectangle; it is then kept on screen and
            // the blocker is moved to match within the same event.
            windowRect = GUI.Window(WindowId, windowRect, DrawWindow, GUIContent.none, GUI.skin.window);
            windowRect = ClampRect(windowRect);
            UpdateInputBlocker();
        }
        /// <summary>
        /// Creates every texture and style once, on the first OnGUI call, because GUI.skin is only
        /// usable inside OnGUI; a non-null titleStyle marks them as built.
        /// </summary>
        private void EnsureStyles()
        {
            if (titleStyle != null) return;
            panelTexture = MakeTexture(new Color(0.075f, 0.085f, 0.105f, 0.985f));
            panelAltTexture = MakeTexture(new Color(0.095f, 0.105f, 0.130f, 1f));
            borderTexture = MakeTexture(new Color(0.20f, 0.22f, 0.27f, 1f));
            accentTexture = MakeTexture(new Color(0.20f, 0.48f, 0.90f, 1f));
            selectedTexture = MakeTexture(new Color(0.14f, 0.23f, 0.38f, 1f));

            // Font style and alignment are passed as enum names and applied through SetStyleEnum;
            // a name that does not parse leaves the value copied from the skin in place.
            titleStyle = MakeStyle(GUI.skin.label, 23, "Bold", "MiddleLeft");
            windowTitleStyle = MakeStyle(GUI.skin.label, 19, "Bold", "MiddleLeft");
            headerStyle = MakeStyle(GUI.skin.button, 16, "Bold", "MiddleLeft", new RectOffset(10, 8, 0, 0));
            cellStyle = MakeStyle(GUI.skin.label, 16, null, "MiddleLeft", new RectOffset(10, 8, 0, 0));
            cellStyle.clipping = TextClipping.Clip;
            cellStyle.wordWrap = false;
            // rowAltStyle is a copy of cellStyle taken at this point, so later changes to
            // cellStyle do not reach it.
            rowAltStyle = new GUIStyle(cellStyle);
            smallStyle = MakeStyle(GUI.skin.label, 15, null, "MiddleLeft");
            sidebarSectionTitleStyle = MakeStyle(GUI.skin.label, 17, "Bold", "MiddleLeft");
            sectionStyle = new GUIStyle(GUI.skin.box) { padding = new RectOffset(8, 8, 6, 6) };
            toolbarButtonStyle = new GUIStyle(GUI.skin.button) { fontSize = 18, padding = new RectOffset(9, 9, 5, 5) };
            searchStyle = new GUIStyle(GUI.skin.textField) { fontSize = 17, padding = new RectOffset(12, 12, 7, 7) };
            navStyle = MakeStyle(GUI.skin.label, 16, null, "MiddleLeft", new RectOffset(12, 8, 0, 0));
            navSelectedStyle = new GUIStyle(navStyle);
            SetStyleEnum(navSelectedStyle, "fontStyle", "Bold");
            statusStyle = MakeStyle(GUI.skin.label, 15, null, "MiddleLeft", new RectOffset(12, 8, 0, 0));
            locateStyle = new GUIStyle(GUI.skin.button) { fontSize = 15, padding = new RectOffset(8, 8, 3, 3) };
            filterButtonStyle = new GUIStyle(GUI.skin.button) { fontSize = 14, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 30, 3, 3) };
            filterButtonStyle.clipping = TextClipping.Clip;
            filterDropdownItemStyle = MakeStyle(GUI.skin.label, 14, null, "MiddleLeft", new RectOffset(8, 8, 0, 0));
            filterDropdownArrowStyle = MakeStyle(GUI.skin.label, 14, "Bold", "MiddleCenter");
            closeButtonStyle = MakeStyle(GUI.skin.label, 22, null, "MiddleCenter");

            windowTitleStyle.wordWrap = false;
            windowTitleStyle.clipping = TextClipping.Clip;

            searchIconTexture = MakeSearchIconTexture();
        }

        /// <summary>
        /// Copies the source style, or starts from an empty one when the source is null, then sets
        /// the font size and the optional padding and applies the enum values by name.
        /// </summary>
        private GUIStyle MakeStyle(GUIStyle source, int fontSize, string fontStyleName, string alignmentName, RectOffset padding = null)
        {
            GUIStyle style = (source != null) ? new GUIStyle(source) : new GUIStyle();
            style.fontSize = fontSize;
            if (padding != null) style.padding = padding;
            if (!string.IsNullOrEmpty(fontStyleName)) SetStyleEnum(style, "fontStyle", fontStyleName);
            if (!string.IsNullOrEmpty(alignmentName)) SetStyleEnum(style, "alignment", alignmentName);
            return style;
        }

        /// <summary>
        /// Sets a public enum-typed GUIStyle property from an enum name, ignoring case. Missing,
        /// read-only or non-enum properties and names that do not parse are ignored.
        /// </summary>
        private static void SetStyleEnum(GUIStyle style, string propertyName, string enumName)
        {
            if (style == null || string.IsNullOrEmpty(propertyName) || string.IsNullOrEmpty(enumName)) return;
            try
            {
                PropertyInfo property = typeof(GUIStyle).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                if (property == null || !property.CanWrite || !property.PropertyType.IsEnum) return;
                object value = Enum.Parse(property.PropertyType, enumName, true);
                property.SetValue(style, value, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A 1x1 texture of one color, which GUI.DrawTexture stretches to fill panels;
        /// HideAndDontSave keeps it out of the scene and out of unloads.
        /// </summary>
        private Texture2D MakeTexture(Color color)
        {
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Draws a magnifier icon into a 64 by 46 texture. For each pixel it computes how much of a
        /// ring and of a diagonal handle covers it and keeps the larger value as alpha.
        /// </summary>
        private Texture2D MakeSearchIconTexture()
        {
            const int size = 64;
            Texture2D tex = new Texture2D(size, 46, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            Color[] pixels = new Color[size * 46];
            Color clear = new Color(0f, 0f, 0f, 0f);
            Color blue = new Color(0.05f, 0.68f, 1.00f, 1f);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = clear;

            for (int y = 0; y < 46; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Ring: pixel centers are measured from (19, 31). Coverage is full within 1.75
                    // px of radius 10.5 and fades to zero at 2.85 px, so a pixel 10.5 px from the
                    // center gets alpha 1 and one 13.35 px away gets 0.
                    float dx = x + 0.5f - 19f;
                    float dy = y + 0.5f - 31f;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    float ring = Mathf.Clamp01((2.85f - Mathf.Abs(distance - 10.5f)) / 1.10f);

                    // Continuous-slope diagonal, greatly thickened for the small UI size.
                    const float ux = 14f, uy = -14f;
                    float denom = ux * ux + uy * uy;
                    // Handle: the pixel is projected onto the segment from (26.5, 23.5) along (14,
                    // -14). Clamping t to 0..1 ends the stroke at the segment ends, and alpha is
                    // full within 1.8 px of the segment and zero beyond 2.9 px.
                    float t = ((x + 0.5f - 26.5f) * ux + (y + 0.5f - 23.5f) * uy) / denom;
                    t = Mathf.Clamp01(t);
                    float cx = 26.5f + t * ux;
                    float cy = 23.5f + t * uy;
                    float dist = Mathf.Sqrt(Mathf.Pow((x + 0.5f) - cx, 2f) + Mathf.Pow((y + 0.5f) - cy, 2f));
                    float stroke = Mathf.Clamp01((2.90f - dist) / 1.10f);
                    float alpha = Mathf.Max(ring, stroke);
                    if (alpha > 0f) pixels[y * size + x] = new Color(blue.r, blue.g, blue.b, alpha);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Window callback. It refreshes the cache if needed, paints the background, top bar,
        /// sidebar, table and status bar, draws a 1 px border, then handles resizing and dragging.
        /// The drag strip starts 12 px in, past the grips, and ends 64 px before the right edge,
        /// clear of the close button; a 1757.5 px window gets a 1681.5 px strip.
        /// </summary>
        private void DrawWindow(int id)
        {
            // Calling EnsureCache on every window event is cheap once the cache is built: it
            // returns at once unless the source changed or the cache is dirty.
            EnsureCache(false);

            GUI.DrawTexture(new Rect(0, 0, windowRect.width, windowRect.height), panelTexture);

            DrawTopBar();
            DrawSidebar();
            DrawMainContent();
            DrawStatusBar();

            GUI.color = new Color(0.30f, 0.34f, 0.42f, 1f);
            GUI.DrawTexture(new Rect(0, 0, windowRect.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0, windowRect.height - 1, windowRect.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0, 0, 1, windowRect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(windowRect.width - 1, 0, 1, windowRect.height), Texture2D.whiteTexture);
            GUI.color = Color.white;

            DrawResizeGrips();
            HandleWindowResize(Event.current);
            GUI.DragWindow(new Rect(ResizeGrip, ResizeGrip, Mathf.Max(1f, windowRect.width - 24f - 52f), 28f));
        }

        /// <summary>
        /// Draws the centered title, a close button that turns red under the mouse, and the search
        /// field. Editing the search text only marks sorting dirty and scrolls to the top;
        /// DrawTable refilters the rows later in the same pass.
        /// </summary>
        private void DrawTopBar()
        {
            GUI.DrawTexture(new Rect(0, 0, windowRect.width, 40), panelAltTexture);
            GUI.Label(new Rect(18, 0, windowRect.width - 36, 40), "Star System Explorer", new GUIStyle(windowTitleStyle) { alignment = TextAnchor.MiddleCenter });

            Rect close = new Rect(windowRect.width - 62, 1, 46, 38);
            Event topBarEvent = Event.current;
            if (topBarEvent != null && close.Contains(topBarEvent.mousePosition))
            {
                GUI.color = new Color(0.91f, 0.16f, 0.18f, 1f);
                GUI.DrawTexture(close, Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            // The invisible button takes the click and the X label is drawn over it afterwards, so
            // the hover fill stays behind the glyph.
            if (GUI.Button(close, GUIContent.none, GUIStyle.none)) visible = false;
            GUI.Label(close, "X", closeButtonStyle);

            GUI.DrawTexture(new Rect(0, 40, windowRect.width, 50), panelTexture);
            // The field starts to the right of the icon and is never narrower than 150 px.
            Rect searchRect = new Rect(64, 46, Mathf.Max(150, windowRect.width - 64 - ResizeGrip), 38);

            if (searchIconTexture != null)
            {
                GUI.DrawTexture(new Rect(ResizeGrip, 43, 44, 44), searchIconTexture, ScaleMode.ScaleToFit, true);
            }

            GUI.SetNextControlName("PlanetExplorerSearch");
            string newSearch = GUI.TextField(searchRect, search ?? string.Empty, searchStyle);
            if (!string.Equals(newSearch, search, StringComparison.Ordinal))
            {
                search = newSearch;
                sortingDirty = true;
                scroll.y = 0;
            }

            GUI.color = new Color(0.20f, 0.22f, 0.27f, 1f);
            GUI.DrawTexture(new Rect(0, 39, windowRect.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0, 89, windowRect.width, 1), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws navigation and filters. The open popup is drawn after everything else in the
        /// sidebar, and the controls under it are disabled while the mouse is over it, so one click
        /// cannot hit both a popup item and a control underneath.
        /// </summary>
        private void DrawSidebar()
        {
            GUI.DrawTexture(new Rect(0, 90, SidebarWidth, windowRect.height - 120), panelAltTexture);

            DrawSidebarSectionTitle("EXPLORE", 104);
            DrawNavItem(0, "All Star Systems", 134);
            DrawNavItem(1, "Stars", 176);
            DrawNavItem(2, "Planets", 218);

            DrawSidebarSectionTitle("FILTERS", 292);

            string oldPlanetType = filterPlanetType;
            string oldStarSystem = filterStarSystem;
            Rect typeRect = new Rect(14, 356, 192, 30);
            Rect systemRect = new Rect(14, 444, 192, 30);

            // Runs before any sidebar control is drawn, so a click outside the popup closes it
            // within the same event.
            HandleSidebarDropdownOutsideClick(typeRect, systemRect);

            Event sidebarDropdownEvent = Event.current;
            bool sidebarPopupOpen = false;
            if (openSidebarDropdown >= 0 && sidebarDropdownEvent != null)
            {
                Rect popupAnchor = GetSidebarDropdownAnchor(openSidebarDropdown, typeRect, systemRect);
                string[] popupOptions = GetSidebarDropdownOptions(openSidebarDropdown);
                // Only hovering over the popup rectangle disables the controls; the popup's own
                // buttons are drawn after GUI.enabled is restored.
                sidebarPopupOpen = GetSidebarDropdownPopupRect(popupAnchor, (popupOptions == null) ? 0 : popupOptions.Length).Contains(sidebarDropdownEvent.mousePosition);
            }

            bool previousGuiEnabled = GUI.enabled;
            if (sidebarPopupOpen)
            {
                GUI.enabled = false;
            }

            string typeLabel = (navMode == 1) ? "Star type" : "Planet type";
            GUI.Label(new Rect(16, 326, 190, 20), typeLabel, smallStyle);
            filterPlanetType = DrawDropdown(typeRect, filterPlanetType, GetPlanetTypeOptions(), 0);
            GUI.Label(new Rect(16, 414, 190, 20), "Star system", smallStyle);
            filterStarSystem = DrawDropdown(systemRect, filterStarSystem, GetStarSystemOptions(), 1);

            if (GUI.Button(new Rect(14, 502, 192, 30), "Reset filters", filterButtonStyle))
            {
                filterPlanetType = "All";
                filterStarSystem = "All";
                openSidebarDropdown = -1;
            }

            GUI.enabled = previousGuiEnabled;
            DrawSidebarDropdownPopup(typeRect, systemRect);

            // A filter change refilters immediately instead of waiting for DrawTable, so the item
            // count in the subtitle, which is drawn before the table, is already current.
            if (!string.Equals(oldPlanetType, filterPlanetType, StringComparison.Ordinal) || !string.Equals(oldStarSystem, filterStarSystem, StringComparison.Ordinal))
            {
                sortingDirty = true;
                scroll.y = 0;
                RebuildVisibleRows();
            }
        }

        /// <summary>
        /// The underline is as wide as the measured title text, and at least 24 px.
        /// </summary>
        private void DrawSidebarSectionTitle(string text, float y)
        {
            GUI.Label(new Rect(16, y, 190, 28), text, sidebarSectionTitleStyle);

            float textWidth = Mathf.Ceil(sidebarSectionTitleStyle.CalcSize(new GUIContent(text)).x);
            GUI.color = new Color(0.72f, 0.75f, 0.80f, 0.95f);
            GUI.DrawTexture(new Rect(16, y + 25, Mathf.Max(24f, textWidth), 1.5f), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws one navigation entry. Clicking it switches the mode and discards the width, layout
        /// and sort caches, because the column order, the source list and the filter options depend
        /// on the mode.
        /// </summary>
        private void DrawNavItem(int mode, string text, float y)
        {
            Rect r = new Rect(8, y, 204, 36);
            if (navMode == mode)
            {
                GUI.DrawTexture(r, selectedTexture);
            }

            if (GUI.Button(r, text, navMode == mode ? navSelectedStyle : navStyle))
            {
                // Manual widths are stored in display order, and only the Planets view puts Planet
                // first. Moving into or out of that view swaps the first two widths so each width
                // stays with its column; switching between views 0 and 1 leaves them as they are.
                if (manualColumnWidths != null && manualColumnWidths.Length == 10 && ((navMode == 2) != (mode == 2)))
                {
                    float planetWidth = manualColumnWidths[0];
                    manualColumnWidths[0] = manualColumnWidths[1];
                    manualColumnWidths[1] = planetWidth;
                }
                navMode = mode;
                cachedColumnWidths = null;
                cachedColumnRowCount = -1;
                cachedColumnAreaWidth = -1;
                tableLayoutDirty = true;
                sortingDirty = true;
                scroll = Vector2.zero;
            }
        }

        /// <summary>
        /// The content area starts below the 90 px of top bars and ends above the 34 px status bar;
        /// the table gets everything below the 168 px title block, minus margins.
        /// </summary>
        private void DrawMainContent()
        {
            float x = SidebarWidth;
            float y = 90;
            float w = windowRect.width - SidebarWidth;
            float h = windowRect.height - 34;
            Rect content = new Rect(x, y, w, h - y);
            GUI.DrawTexture(content, panelTexture);

            GUI.Label(new Rect(x + 18, 102, 500, 34), GetMainTitle(), titleStyle);
            GUI.Label(new Rect(x + 18, 138, 620, 24), GetMainSubtitle(), smallStyle);
            DrawTable(new Rect(x + 14, 168, content.width - 28, content.height - 180));
        }

        private string GetMainTitle()
        {
            if (navMode == 1) return "Stars";
            if (navMode == 2) return "Planets";
            return "All Star Systems";
        }

        /// <summary>
        /// Counts the filtered rows, including star-only rows in the star-system view.
        /// </summary>
        private string GetMainSubtitle()
        {
            return visibleRows.Count + " items" + (string.IsNullOrEmpty(search) ? "" : " matching search");
        }

        /// <summary>
        /// Shows the row and star counts. The third label joins the preview description with the
        /// latest status message, separated by a bar, and is omitted when both are empty.
        /// </summary>
        private void DrawStatusBar()
        {
            Rect bottom = new Rect(0, windowRect.height - 34, windowRect.width, 34);
            GUI.DrawTexture(bottom, panelAltTexture);
            string statusText = lastRowCount + " cached rows  |  " + cachedStarSystemCount + " star systems";
            string leftText = (currentContext == ExplorerContext.Preview) ? previewContextText : string.Empty;
            if (!string.IsNullOrEmpty(status)) leftText = string.IsNullOrEmpty(leftText) ? status : leftText + "  |  " + status;
            GUI.Label(new Rect(ResizeGrip, bottom.y + 4, 86, 26), "STATUS", statusStyle);
            GUI.Label(new Rect(98, bottom.y + 4, 510, 26), statusText, statusStyle);
            if (!string.IsNullOrEmpty(leftText))
            {
                GUI.Label(new Rect(620, bottom.y + 4, Mathf.Max(0f, windowRect.width - 632f), 26), leftText, statusStyle);
            }
        }

        /// <summary>
        /// Draws the sortable header and the virtualized body. The header sits in a clipped group
        /// shifted by the horizontal scroll so it stays aligned with the body, and the body scrolls
        /// in a view as wide as the columns or the viewport, whichever is wider.
        /// </summary>
        private void DrawTable(Rect area)
        {
            // Filtering and sorting are deferred to this point, so several changes within one
            // frame cost a single rebuild.
            if (sortingDirty) RebuildVisibleRows();
            float colScrollbarWidth = 18;
            // 18 px is kept back for the vertical scrollbar.
            float[] widths = GetColumnWidths(area.width - colScrollbarWidth);
            bool planetFirst = navMode == 2;
            string[] headers = planetFirst
                ? new string[] { "Planet", "Star system", "Type", "Ocean", "Solar", "Wind", "Distance", "Resources", "Anomaly", "" }
                : new string[] { "Star system", "Planet", "Type", "Ocean", "Solar", "Wind", "Distance", "Resources", "Anomaly", "" };
            string[] keys = planetFirst
                ? new string[] { "Planet", "StarSystem", "Type", "Ocean", "Solar", "Wind", "Distance", "Resources", "Anomaly", "" }
                : new string[] { "StarSystem", "Planet", "Type", "Ocean", "Solar", "Wind", "Distance", "Resources", "Anomaly", "" };
            float rh = 38;

            float clipW = Mathf.Max(1f, area.width - colScrollbarWidth);
            float tw = Mathf.Max(clipW, GetTotalColumnWidth(widths));

            GUI.DrawTexture(new Rect(area.x, area.y, area.width, rh), panelAltTexture);
            GUI.BeginGroup(new Rect(area.x, area.y, clipW, rh));
            Rect headerRect = new Rect(-scroll.x, 0, tw, rh);
            // Divider dragging is handled before the header buttons are drawn, so a press on a
            // divider is consumed and does not also sort the column under it.
            HandleColumnResizing(headerRect, rh, widths);
            float hx = -scroll.x;
            for (int i = 0; i < headers.Length; i++)
            {
                if (i == 9)
                {
                    GUI.Label(new Rect(hx, 0, widths[i], rh), "", headerStyle);
                    hx += widths[i];
                    continue;
                }

                DrawModernHeader(new Rect(hx, 0, widths[i], rh), headers[i], keys[i]);
                hx += widths[i];
            }
            DrawColumnResizeHandleHints(headerRect, rh, widths);
            GUI.EndGroup();

            // Recomputed because a divider drag above may have changed the widths in place; the
            // layout is then refreshed for the possibly new Resources and Anomaly widths.
            tw = Mathf.Max(clipW, GetTotalColumnWidth(widths));
            EnsureTableLayout(widths[7], widths[8]);

            Rect vp = new Rect(area.x, area.y + rh, area.width, area.height - rh);
            scroll = GUI.BeginScrollView(vp, scroll, new Rect(0, 0, tw, cachedTableContentHeight));

            int drawn = 0;
            // Example: with scroll 1000 and a 600 px viewport, items overlapping 926 to 1674 are
            // drawn.
            float visibleTop = Mathf.Max(0f, scroll.y - TableVirtualizationOverscan);
            float visibleBottom = scroll.y + vp.height + TableVirtualizationOverscan;
            int firstIndex = FindFirstVisibleTableLayoutItem(visibleTop);

            for (int i = firstIndex; i < tableLayout.Count; i++)
            {
                TableLayoutItem item = tableLayout[i];
                if (item.Y > visibleBottom)
                {
                    break;
                }

                // Group headers in range are always drawn. If a click toggled a header's collapsed
                // state, the rest of this layout is stale, so drawing stops here and the layout is
                // rebuilt on the next pass.
                if (item.IsGroupHeader)
                {
                    bool oldCollapsed = item.Collapsed;
                    float headerY = item.Y;
                    DrawStarGroupHeader(item.StarName, ref headerY, tw, item.Collapsed, item.GroupCount);

                    if (collapsedStarSystems.Contains(item.StarName) != oldCollapsed)
                    {
                        tableLayoutDirty = true;
                        break;
                    }

                    continue;
                }

                // Drawing stops after 48 data rows, whatever the viewport height.
                if (drawn >= MaxVirtualizedRowsPerFrame)
                {
                    break;
                }

                float rowY = item.Y;
                DrawModernRowAtY(item.Row, item.ResourceLines, ref rowY, item.Height, item.RowStripeIndex, widths, tw);
                drawn++;
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Turns visibleRows into positioned layout items. It rebuilds when marked dirty or when
        /// the Resources or Anomaly column width has moved by more than half a pixel, because row
        /// heights depend on the text wrapping at those widths.
        /// </summary>
        private void EnsureTableLayout(float resourceColumnWidth, float anomalyColumnWidth)
        {
            if (!tableLayoutDirty &&
                Mathf.Abs(cachedLayoutResourceWidth - resourceColumnWidth) <= 0.5f &&
                Mathf.Abs(cachedLayoutAnomalyWidth - anomalyColumnWidth) <= 0.5f)
            {
                return;
            }

            tableLayout.Clear();
            float y = 0f;
            int rowStripeIndex = 0;

            // Only the All Star Systems view has group headers. It relies on CompareRows keeping
            // each star's rows together; otherwise a star would get more than one header.
            if (navMode == 0)
            {
                string previousStar = null;
                bool previousStarCollapsed = false;

                for (int i = 0; i < visibleRows.Count; i++)
                {
                    Row row = visibleRows[i];
                    bool starChanged = !string.Equals(previousStar, row.StarSystem, StringComparison.OrdinalIgnoreCase);
                    if (starChanged)
                    {
                        previousStar = row.StarSystem;
                        previousStarCollapsed = collapsedStarSystems.Contains(previousStar);
                        int groupCount;
                        visibleStarGroupCounts.TryGetValue(previousStar ?? string.Empty, out groupCount);
                        tableLayout.Add(TableLayoutItem.ForGroup(y, TableGroupHeaderHeight, previousStar, previousStarCollapsed, groupCount));
                        y += TableGroupHeaderHeight;
                    }

                    // A collapsed group keeps its header but contributes no rows and uses no
                    // stripe index.
                    if (previousStarCollapsed)
                    {
                        continue;
                    }

                    string[] resourceLines;
                    float height = GetRowHeight(row, resourceColumnWidth, anomalyColumnWidth, out resourceLines);
                    tableLayout.Add(TableLayoutItem.ForRow(y, height, row, rowStripeIndex++, resourceLines));
                    y += height;
                }
            }
            else
            {
                for (int i = 0; i < visibleRows.Count; i++)
                {
                    string[] resourceLines;
                    float height = GetRowHeight(visibleRows[i], resourceColumnWidth, anomalyColumnWidth, out resourceLines);
                    tableLayout.Add(TableLayoutItem.ForRow(y, height, visibleRows[i], rowStripeIndex++, resourceLines));
                    y += height;
                }
            }

            // Adds 4 px of bottom slack and never goes below 1, so BeginScrollView always gets a
            // positive content height.
            cachedTableContentHeight = Mathf.Max(y + 4f, 1f);
            cachedLayoutResourceWidth = resourceColumnWidth;
            cachedLayoutAnomalyWidth = anomalyColumnWidth;
            tableLayoutDirty = false;
        }

        /// <summary>
        /// Wraps the resource text to the column width minus 18 px of padding (never below 40 px)
        /// and returns the tallest of three heights: the minimum, the wrapped resource lines and
        /// the wrapped anomaly text. Example: 3 resource lines give 8 + 3 × 22 = 74, an anomaly 40
        /// px tall gives 48, and the row is 74 px.
        /// </summary>
        private float GetRowHeight(Row row, float resourceColumnWidth, float anomalyColumnWidth, out string[] resourceLines)
        {
            resourceLines = WrapResourceLines(row == null ? string.Empty : row.Resources, Mathf.Max(40f, resourceColumnWidth - 18f));
            int resourceLineCount = (resourceLines == null || resourceLines.Length == 0) ? 1 : resourceLines.Length;
            GUIStyle anomalyStyle = AnomalyStyle();
            string anomalyText = row == null ? string.Empty : (row.Anomaly ?? string.Empty);
            float anomalyLinesHeight = anomalyStyle.CalcHeight(new GUIContent(anomalyText), Mathf.Max(40f, anomalyColumnWidth - 18f));
            return Mathf.Max(
                Mathf.Max(TableMinimumRowHeight, TableRowVerticalPadding + (resourceLineCount * TableResourceLineHeight)),
                anomalyLinesHeight + TableRowVerticalPadding);
        }

        /// <summary>
        /// Binary search for the first item whose bottom edge reaches visibleTop; it returns Count
        /// when every item ends above it. It is valid only because items are stored in increasing
        /// y.
        /// </summary>
        private int FindFirstVisibleTableLayoutItem(float visibleTop)
        {
            int low = 0;
            int high = tableLayout.Count;
            while (low < high)
            {
                int middle = low + ((high - low) >> 1);
                TableLayoutItem item = tableLayout[middle];
                if ((item.Y + item.Height) < visibleTop)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }
            return low;
        }

        /// <summary>
        /// Returns ten column widths for the given table width. Once the user has dragged a
        /// divider, the manual widths are only clamped. Otherwise each column is measured from its
        /// header and visible cells and clamped to its range, and the total is then grown or shrunk
        /// to fit. The result is cached by visible row count and rounded width.
        /// </summary>
        private float[] GetColumnWidths(float availableWidth)
        {
            int roundedWidth = Mathf.RoundToInt(availableWidth);
            if (cachedColumnWidths != null && cachedColumnRowCount == visibleRows.Count && cachedColumnAreaWidth == roundedWidth)
            {
                return cachedColumnWidths;
            }

            // The last column holds the action buttons: 178 px for Rescan and Locate in the game,
            // and 88 px for a single Scan button otherwise.
            float actionWidth = currentContext == ExplorerContext.InGame ? 178f : 88f;
            bool planetFirst = navMode == 2;
            float[] minWidths = GetColumnMinimumWidths(actionWidth);
            float[] maxWidths = GetColumnMaximumWidths(actionWidth);
            // The minimum and maximum tables are written in star-first order, so the Planets view
            // swaps their first two entries to match its headers.
            if (planetFirst)
            {
                SwapFirstTwo(minWidths);
                SwapFirstTwo(maxWidths);
            }

            if (manualColumnWidths != null && manualColumnWidths.Length == 10)
            {
                float[] manualMin = GetManualColumnMinimumWidths(actionWidth);
                float[] manualMax = GetManualColumnMaximumWidths(actionWidth);
                if (planetFirst)
                {
                    SwapFirstTwo(manualMin);
                    SwapFirstTwo(manualMax);
                }

                float[] manualResult = (float[])manualColumnWidths.Clone();
                for (int i = 0; i < 9; i++)
                {
                    manualResult[i] = Mathf.Clamp(manualResult[i], manualMin[i], manualMax[i]);
                }
                // The action column is never set manually; writing the clamped copy back makes
                // later drags start from values inside the allowed range.
                manualResult[9] = actionWidth;
                manualColumnWidths = (float[])manualResult.Clone();
                cachedColumnWidths = manualResult;
                cachedColumnRowCount = visibleRows.Count;
                cachedColumnAreaWidth = roundedWidth;
                return cachedColumnWidths;
            }

            string[] headers = planetFirst
                ? new string[] { "Planet", "Star system", "Type", "Ocean", "Solar", "Wind", "Distance", "Resources", "Anomaly", "" }
                : new string[] { "Star system", "Planet", "Type", "Ocean", "Solar", "Wind", "Distance", "Resources", "Anomaly", "" };
            float[] result = new float[10];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = i == 9 ? minWidths[i] : GetMeasuredColumnWidth(i, headers[i]);
                result[i] = Mathf.Clamp(result[i], minWidths[i], maxWidths[i]);
            }

            float total = GetTotalColumnWidth(result);
            if (total < availableWidth)
            {
                float extra = availableWidth - total;
                // Spare width goes first to Resources, then Anomaly, the two name columns and
                // Distance, each up to its maximum. Example: with 200 px spare and Resources
                // measured at 400 of its 680 px, all 200 px go to Resources.
                int[] priority = new int[] { 7, 8, 0, 1, 6 };
                for (int p = 0; p < priority.Length && extra > 0.5f; p++)
                {
                    int column = priority[p];
                    float room = maxWidths[column] - result[column];
                    if (room <= 0.5f) continue;
                    float delta = Mathf.Min(room, extra);
                    result[column] += delta;
                    extra -= delta;
                }

                // Whatever those five columns cannot take is spread evenly over the nine data
                // columns, each still capped at its maximum, so some width may be left unused.
                if (extra > 0.5f)
                {
                    float evenExtra = extra / 9f;
                    for (int i = 0; i < 9; i++)
                    {
                        result[i] = Mathf.Min(maxWidths[i], result[i] + evenExtra);
                    }
                }
            }
            else if (total > availableWidth)
            {
                // When the columns are too wide, they give back width down to their minimums,
                // starting with Resources and Anomaly; if all reach their minimums, the table
                // stays wider than the view and scrolls horizontally.
                float over = total - availableWidth;
                int[] reductionOrder = new int[] { 7, 8, 1, 0, 6, 3, 2, 4, 5 };
                for (int p = 0; p < reductionOrder.Length && over > 0.5f; p++)
                {
                    int column = reductionOrder[p];
                    float room = result[column] - minWidths[column];
                    if (room <= 0.5f) continue;
                    float delta = Mathf.Min(room, over);
                    result[column] -= delta;
                    over -= delta;
                }
            }

            cachedColumnWidths = result;
            cachedColumnRowCount = visibleRows.Count;
            cachedColumnAreaWidth = roundedWidth;
            return cachedColumnWidths;
        }
        /// <summary>
        /// Swaps the first two values in place; arrays shorter than two are left alone.
        /// </summary>
        private static void SwapFirstTwo(float[] values)
        {
            if (values == null || values.Length < 2) return;
            float first = values[0];
            values[0] = values[1];
            values[1] = first;
        }

        /// <summary>
        /// Bounds for automatically measured widths, in star-first column order; Resources and
        /// Anomaly have the largest minimums.
        /// </summary>
        private static float[] GetColumnMinimumWidths(float actionWidth)
        {
            return new float[] { 150f, 145f, 90f, 92f, 76f, 76f, 92f, 320f, 180f, actionWidth };
        }

        private static float[] GetColumnMaximumWidths(float actionWidth)
        {
            return new float[] { 260f, 270f, 155f, 150f, 105f, 105f, 125f, 680f, 420f, actionWidth };
        }

        /// <summary>
        /// Bounds for widths set by dragging. They let the user shrink Resources and Anomaly
        /// further and widen every column much more than automatic sizing allows.
        /// </summary>
        private static float[] GetManualColumnMinimumWidths(float actionWidth)
        {
            return new float[] { 150f, 145f, 90f, 92f, 76f, 76f, 92f, 180f, 150f, actionWidth };
        }

        private static float[] GetManualColumnMaximumWidths(float actionWidth)
        {
            return new float[] { 420f, 440f, 260f, 260f, 190f, 190f, 260f, 1600f, 1000f, actionWidth };
        }

        private static float GetTotalColumnWidth(float[] widths)
        {
            float total = 0f;
            if (widths != null)
            {
                for (int i = 0; i < widths.Length; i++)
                {
                    total += widths[i];
                }
            }
            return total;
        }

        /// <summary>
        /// Hit zones 12 px wide straddle the right edges of columns 0 to 8. A left press in one
        /// copies the current widths into manualColumnWidths if needed and captures the mouse;
        /// drags then set the left column's width from the total mouse offset, and release ends the
        /// capture. Only the left column changes, so the table's total width grows or shrinks.
        /// </summary>
        private void HandleColumnResizing(Rect area, float headerHeight, float[] widths)
        {
            Event columnEvent = Event.current;
            if (columnEvent == null || widths == null || widths.Length < 10) return;

            // The control id is requested on every event, not only on the press, so it still
            // matches while the drag is in progress.
            int controlId = GUIUtility.GetControlID(ColumnResizeControlHint, FocusType.Passive);
            float dividerX = area.x;

            if (columnEvent.type == EventType.MouseDown && columnEvent.button == 0)
            {
                for (int dividerIndex = 0; dividerIndex <= 8; dividerIndex++)
                {
                    dividerX += widths[dividerIndex];
                    Rect handleRect = new Rect(dividerX - ColumnResizeHandleHalfWidth, area.y, ResizeGrip, headerHeight);
                    if (handleRect.Contains(columnEvent.mousePosition))
                    {
                        if (manualColumnWidths == null || manualColumnWidths.Length != widths.Length)
                        {
                            manualColumnWidths = (float[])widths.Clone();
                        }
                        activeColumnDivider = dividerIndex;
                        columnResizeStartMouseX = columnEvent.mousePosition.x;
                        columnResizeStartLeftWidth = widths[dividerIndex];
                        GUIUtility.hotControl = controlId;
                        columnEvent.Use();
                        return;
                    }
                }
            }

            // Drag and release events are ignored unless this control still holds hotControl.
            if (activeColumnDivider < 0 || GUIUtility.hotControl != controlId) return;

            if (columnEvent.type == EventType.MouseDrag)
            {
                int d = activeColumnDivider;
                float actionWidth = currentContext == ExplorerContext.InGame ? 178f : 88f;
                float[] minWidths = GetManualColumnMinimumWidths(actionWidth);
                float[] maxWidths = GetManualColumnMaximumWidths(actionWidth);
                if (navMode == 2)
                {
                    SwapFirstTwo(minWidths);
                    SwapFirstTwo(maxWidths);
                }
                // Example: a divider pressed at x 500 on a 300 px column and dragged to x 560
                // gives 360 px, clamped to that column's manual range.
                float delta = columnEvent.mousePosition.x - columnResizeStartMouseX;
                float newLeftWidth = Mathf.Clamp(columnResizeStartLeftWidth + delta, minWidths[d], maxWidths[d]);
                manualColumnWidths[d] = newLeftWidth;
                widths[d] = newLeftWidth;
                cachedColumnWidths = (float[])widths.Clone();
                cachedColumnRowCount = visibleRows.Count;
                // Clearing the width key makes the next GetColumnWidths pass the manual widths
                // through its clamping path again.
                cachedColumnAreaWidth = -1;
                // Only the Resources and Anomaly widths affect row heights, so only their dividers
                // force a new layout.
                if (d == 7 || d == 8)
                {
                    cachedLayoutResourceWidth = -1f;
                    tableLayoutDirty = true;
                }
                columnEvent.Use();
                return;
            }

            if (columnEvent.type == EventType.MouseUp && columnEvent.button == 0)
            {
                activeColumnDivider = -1;
                GUIUtility.hotControl = 0;
                columnEvent.Use();
            }
        }

        /// <summary>
        /// Paints a thin line and a grip at each divider, highlighted while hovered or dragged,
        /// using the same 12 px hit zones as HandleColumnResizing.
        /// </summary>
        private void DrawColumnResizeHandleHints(Rect area, float headerHeight, float[] widths)
        {
            Event hintEvent = Event.current;
            if (hintEvent == null || widths == null) return;

            float dividerX = area.x;
            for (int dividerIndex = 0; dividerIndex <= 8; dividerIndex++)
            {
                dividerX += widths[dividerIndex];
                Rect handleRect = new Rect(dividerX - ColumnResizeHandleHalfWidth, area.y, ResizeGrip, headerHeight);
                bool active = activeColumnDivider == dividerIndex || handleRect.Contains(hintEvent.mousePosition);

                Color oldColor = GUI.color;
                GUI.color = active ? new Color(0.86f, 0.92f, 1.0f, 1f) : new Color(0.43f, 0.49f, 0.58f, 0.95f);
                GUI.DrawTexture(new Rect(dividerX - 1f, area.y + 4f, 2f, headerHeight - 8f), Texture2D.whiteTexture);

                float handleHeight = 18f;
                float handleY = area.y + ((headerHeight - handleHeight) * 0.5f);
                GUI.color = active ? new Color(0.66f, 0.76f, 0.91f, 1f) : new Color(0.28f, 0.33f, 0.40f, 1f);
                GUI.DrawTexture(new Rect(dividerX - 4f, handleY, 8f, handleHeight), Texture2D.whiteTexture);
                GUI.color = active ? Color.white : new Color(0.70f, 0.76f, 0.84f, 0.95f);
                GUI.DrawTexture(new Rect(dividerX - 1f, handleY + 3f, 2f, handleHeight - 6f), Texture2D.whiteTexture);
                GUI.color = oldColor;
            }
        }

        /// <summary>
        /// Measures the header text and every visible cell of a column with the current styles and
        /// adds 18 px of padding. In the Planets view, display column 0 reads the planet field and
        /// display column 1 reads the star field.
        /// </summary>
        private float GetMeasuredColumnWidth(int column, string header)
        {
            float max = headerStyle != null ? headerStyle.CalcSize(new GUIContent(header)).x : 0f;
            if (cellStyle != null)
            {
                for (int i = 0; i < visibleRows.Count; i++)
                {
                    int dataColumn;
                    if (navMode == 2)
                    {
                        dataColumn = column == 1 ? 0 : (column == 0 ? 1 : column);
                    }
                    else
                    {
                        dataColumn = column;
                    }
                    string value = GetColumnValue(visibleRows[i], dataColumn);
                    float width = cellStyle.CalcSize(new GUIContent(value ?? string.Empty)).x;
                    if (width > max) max = width;
                }
            }

            return max + 18f;
        }

        /// <summary>
        /// Maps a star-first column index to a Row field; the action column and any other index
        /// give an empty string.
        /// </summary>
        private static string GetColumnValue(Row row, int column)
        {
            switch (column)
            {
                case 0: return row.StarSystem;
                case 1: return row.Planet;
                case 2: return row.Type;
                case 3: return row.Ocean;
                case 4: return row.Solar;
                case 5: return row.Wind;
                case 6: return row.Distance;
                case 7: return row.Resources;
                case 8: return row.Anomaly;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Draws a full-width group bar whose name button toggles collapse. When the star object is
        /// known by name, the right side holds a Scan button in preview, or Rescan and Locate in
        /// the game. Example in the game: 168 px minus 6 px of margin and a 4 px gap leaves two 79
        /// px buttons.
        /// </summary>
        private void DrawStarGroupHeader(string starName, ref float y, float totalWidth, bool collapsed, int count)
        {
            Rect sectionRect = new Rect(0, y, totalWidth, TableGroupHeaderHeight);
            GUI.DrawTexture(sectionRect, selectedTexture);

            string arrow = collapsed ? ">" : "v";

            object starObject;
            starObjectsByName.TryGetValue(starName ?? string.Empty, out starObject);

            float previewButtonWidth = 82f;
            float rightWidth = currentContext == ExplorerContext.Preview
                ? previewButtonWidth
                : (currentContext == ExplorerContext.InGame ? 168f : 0f);
            float nameWidth = Mathf.Max(1f, totalWidth - rightWidth);

            // The click changes collapsedStarSystems directly; DrawTable sees the change and
            // rebuilds the layout.
            if (GUI.Button(new Rect(0, y, nameWidth, TableGroupHeaderHeight), arrow + "  " + starName + "   (" + count + ")", navSelectedStyle))
            {
                if (collapsed) collapsedStarSystems.Remove(starName);
                else collapsedStarSystems.Add(starName);
            }

            if (currentContext == ExplorerContext.Preview && starObject != null)
            {
                DrawPreviewScanButton(new Rect(totalWidth - rightWidth + 3, y + 3, rightWidth - 6, 24), starObject, starName, true);
            }
            else if (currentContext == ExplorerContext.InGame && starObject != null)
            {
                float buttonWidth = Mathf.Max(1f, (rightWidth - 6f - 4f) / 2f);
                float x = totalWidth - rightWidth + 3f;
                if (GUI.Button(new Rect(x, y + 3, buttonWidth, 24), "Rescan", locateStyle))
                {
                    RescanSystem(starName);
                }
                if (GUI.Button(new Rect(x + buttonWidth + 4f, y + 3, buttonWidth, 24), "Locate", locateStyle))
                {
                    LocateStar(starName, starObject);
                }
            }

            y += TableGroupHeaderHeight;
        }

        /// <summary>
        /// Clicking the sorted column flips its direction, and clicking another column sorts by it
        /// ascending. Either way the list is resorted on the next DrawTable and scrolled to the
        /// top.
        /// </summary>
        private void DrawModernHeader(Rect r, string text, string key)
        {
            string mark = string.Equals(sortKey, key, StringComparison.Ordinal) ? (sortAscending ? "  ^" : "  v") : string.Empty;
            if (GUI.Button(r, text + mark, headerStyle))
            {
                if (string.Equals(sortKey, key, StringComparison.Ordinal)) sortAscending = !sortAscending; else { sortKey = key; sortAscending = true; }
                scroll.y = 0;
                sortingDirty = true;
            }
        }

        /// <summary>
        /// Draws one data row at its layout y. Cells are 4 px shorter than the row to leave a gap,
        /// odd stripe indices get the alternate background, and the 23 px action buttons are
        /// centered vertically with at least 3 px above them. Example: a 74 px row has 70 px cells
        /// and buttons 23.5 px from its top.
        /// </summary>
        private void DrawModernRowAtY(Row row, string[] resourceLines, ref float y, float rowHeight, int index, float[] widths, float totalWidth)
        {
            float h = Mathf.Max(1f, rowHeight - 4f);
            if ((index & 1) == 1) GUI.DrawTexture(new Rect(0, y, totalWidth, h), panelAltTexture);

            float x = 0;
            if (navMode == 2)
            {
                DrawCell(new Rect(x, y, widths[0], h), row.Planet); x += widths[0];
                DrawCell(new Rect(x, y, widths[1], h), row.StarSystem); x += widths[1];
            }
            else
            {
                DrawCell(new Rect(x, y, widths[0], h), row.StarSystem); x += widths[0];
                DrawCell(new Rect(x, y, widths[1], h), row.Planet); x += widths[1];
            }
            DrawCell(new Rect(x, y, widths[2], h), row.Type); x += widths[2];
            DrawCell(new Rect(x, y, widths[3], h), row.Ocean); x += widths[3];
            DrawCell(new Rect(x, y, widths[4], h), row.Solar); x += widths[4];
            DrawCell(new Rect(x, y, widths[5], h), row.Wind); x += widths[5];
            DrawCell(new Rect(x, y, widths[6], h), row.Distance); x += widths[6];
            DrawResourceCell(new Rect(x, y, widths[7], h), resourceLines); x += widths[7];

            float actionY = y + Mathf.Max(3f, (h - 23f) * 0.5f);
            GUI.Label(new Rect(x, y, widths[8], h), row.Anomaly ?? string.Empty, AnomalyStyle());
            x += widths[8];
            Rect actionArea = new Rect(x + 5, actionY, widths[9] - 10, 23);
            if (currentContext == ExplorerContext.Preview)
            {
                // A planet row scans its planet, and a star-only row scans its star with isStar
                // set, so the star scan method is used.
                object previewObject = (row.PlanetObject != null) ? row.PlanetObject : row.StarObject;
                if (previewObject != null)
                {
                    DrawPreviewScanButton(actionArea, previewObject, string.IsNullOrEmpty(row.Planet) ? row.StarSystem : row.Planet, row.PlanetObject == null);
                }
            }
            else if (currentContext == ExplorerContext.InGame)
            {
                float buttonWidth = Mathf.Max(1f, (actionArea.width - 4f) * 0.5f);
                Rect rescanRect = new Rect(actionArea.x, actionArea.y, buttonWidth, actionArea.height);
                Rect locateRect = new Rect(actionArea.x + buttonWidth + 4f, actionArea.y, buttonWidth, actionArea.height);
                // Planet rows act on their planet; star-only rows act on the whole system.
                if (row.PlanetObject != null)
                {
                    if (GUI.Button(rescanRect, "Rescan", locateStyle)) RescanPlanet(row);
                    if (GUI.Button(locateRect, "Locate", locateStyle)) Locate(row);
                }
                else if (row.StarObject != null)
                {
                    if (GUI.Button(rescanRect, "Rescan", locateStyle)) RescanSystem(row.StarSystem);
                    if (GUI.Button(locateRect, "Locate", locateStyle)) LocateStar(row.StarSystem, row.StarObject);
                }
            }

            y += rowHeight;
        }

        private void DrawCell(Rect r, string text)
        {
            GUI.Label(r, text ?? "", cellStyle);
        }

        /// <summary>
        /// Draws pre-wrapped resource lines as a vertically centered block in a clipped group.
        /// Example: 2 lines, 44 px in total, in a 70 px cell start 13 px down.
        /// </summary>
        private void DrawResourceCell(Rect r, string[] lines)
        {
            string[] resourceLines = lines == null || lines.Length == 0 ? new string[] { string.Empty } : lines;
            GUI.BeginGroup(r);
            try
            {
                float totalHeight = resourceLines.Length * TableResourceLineHeight;
                float firstY = Mathf.Max(0f, (r.height - totalHeight) * 0.5f);
                for (int i = 0; i < resourceLines.Length; i++)
                {
                    GUI.Label(new Rect(0f, firstY + (i * TableResourceLineHeight), r.width, TableResourceLineHeight), resourceLines[i] ?? string.Empty, cellStyle);
                }
            }
            finally
            {
                GUI.EndGroup();
            }
        }

        /// <summary>
        /// Splits the summary at its separator and greedily packs the parts onto lines while each
        /// line fits the width. A single part wider than the width gets a line of its own and is
        /// clipped when drawn. Example: three parts that fit two to a line give two lines.
        /// </summary>
        private string[] WrapResourceLines(string value, float maxTextWidth)
        {
            string source = value ?? string.Empty;
            // Empty text, or text without a separator, is returned as a single line; cellStyle is
            // needed for measuring and is null before EnsureStyles runs.
            if (string.IsNullOrEmpty(source) || cellStyle == null)
            {
                return new string[] { source };
            }

            string[] parts = source.Split(new string[] { "  |  " }, StringSplitOptions.None);
            if (parts.Length <= 1)
            {
                return new string[] { source };
            }

            List<string> lines = new List<string>(Mathf.Max(1, parts.Length / 2));
            string current = string.Empty;
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i] ?? string.Empty;
                string candidate = string.IsNullOrEmpty(current) ? part : current + "  |  " + part;
                if (!string.IsNullOrEmpty(current) && cellStyle.CalcSize(new GUIContent(candidate)).x > maxTextWidth)
                {
                    lines.Add(current);
                    current = part;
                }
                else
                {
                    current = candidate;
                }
            }

            if (!string.IsNullOrEmpty(current) || lines.Count == 0)
            {
                lines.Add(current);
            }

            return lines.ToArray();
        }

        /// <summary>
        /// Draws the closed dropdown and toggles its popup on click; the choice itself is made in
        /// DrawSidebarDropdownPopup. A value missing from the options, such as a star that no
        /// longer exists, is replaced by the first option, and returning it lets DrawSidebar see
        /// the change and refilter.
        /// </summary>
        private string DrawDropdown(Rect rect, string current, string[] options, int dropdownId)
        {
            if (options == null || options.Length == 0) return current;
            if (Array.IndexOf(options, current) < 0) current = options[0];

            if (GUI.Button(rect, current, filterButtonStyle))
            {
                openSidebarDropdown = (openSidebarDropdown == dropdownId) ? -1 : dropdownId;
                sidebarDropdownScroll = Vector2.zero;
            }
            GUI.Label(new Rect(rect.xMax - 27f, rect.y, 24f, rect.height), "v", filterDropdownArrowStyle);
            return current;
        }

        /// <summary>
        /// Closes the open popup on a left press outside both its button and its popup rectangle.
        /// The button is excluded so that DrawDropdown can toggle the popup itself.
        /// </summary>
        private void HandleSidebarDropdownOutsideClick(Rect typeRect, Rect starRect)
        {
            if (openSidebarDropdown < 0) return;

            Event e = Event.current;
            if (e == null || e.type != EventType.MouseDown || e.button != 0) return;

            Rect anchor = GetSidebarDropdownAnchor(openSidebarDropdown, typeRect, starRect);
            string[] options = GetSidebarDropdownOptions(openSidebarDropdown);
            Rect popup = GetSidebarDropdownPopupRect(anchor, (options == null) ? 0 : options.Length);
            if (!anchor.Contains(e.mousePosition) && !popup.Contains(e.mousePosition))
            {
                openSidebarDropdown = -1;
            }
        }

        /// <summary>
        /// Draws the open popup as a bordered, scrollable list of 28 px items and writes the
        /// clicked option straight into the filter field. It closes itself when the list has no
        /// options.
        /// </summary>
        private void DrawSidebarDropdownPopup(Rect typeRect, Rect starRect)
        {
            if (openSidebarDropdown < 0) return;

            string[] options = GetSidebarDropdownOptions(openSidebarDropdown);
            if (options == null || options.Length == 0)
            {
                openSidebarDropdown = -1;
                return;
            }

            Rect anchor = GetSidebarDropdownAnchor(openSidebarDropdown, typeRect, starRect);
            Rect popup = GetSidebarDropdownPopupRect(anchor, options.Length);

            // Draw this last and intercept clicks inside the popup so cards/nav
            // underneath the second dropdown cannot steal the selection.
            GUI.DrawTexture(popup, panelTexture);
            GUI.color = new Color(0.34f, 0.38f, 0.46f, 1f);
            GUI.DrawTexture(new Rect(popup.x, popup.y, popup.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(popup.x, popup.yMax - 1f, popup.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(popup.x, popup.y, 1f, popup.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(popup.xMax - 1f, popup.y, 1f, popup.height), Texture2D.whiteTexture);
            GUI.color = Color.white;

            GUI.BeginGroup(popup);

            const float itemHeight = 28f;
            float contentHeight = Mathf.Max(itemHeight, options.Length * itemHeight);
            Rect viewRect = new Rect(2f, 2f, popup.width - 4f, popup.height - 4f);
            // The vertical scrollbar is shown only when the items overflow, and the content is
            // then narrowed by 18 px to make room for it.
            bool needsScroll = contentHeight > viewRect.height;
            float contentWidth = Mathf.Max(40f, viewRect.width - (needsScroll ? 18f : 2f));

            sidebarDropdownScroll = GUI.BeginScrollView(
                viewRect,
                sidebarDropdownScroll,
                new Rect(0f, 0f, contentWidth, contentHeight),
                false,
                needsScroll);

            string currentValue = GetSidebarDropdownCurrent(openSidebarDropdown);
            Event itemEvent = Event.current;
            for (int i = 0; i < options.Length; i++)
            {
                Rect item = new Rect(0f, i * itemHeight, contentWidth, itemHeight);
                bool selectedItem = string.Equals(options[i], currentValue, StringComparison.Ordinal);
                bool hover = itemEvent != null && item.Contains(itemEvent.mousePosition);
                if (selectedItem)
                {
                    GUI.DrawTexture(item, selectedTexture);
                }
                else if (hover)
                {
                    GUI.color = new Color(0.22f, 0.28f, 0.38f, 1f);
                    GUI.DrawTexture(item, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }

                // An invisible button over each item takes the click, and the label is drawn on
                // top of it afterwards.
                if (GUI.Button(item, GUIContent.none, GUIStyle.none))
                {
                    SetSidebarDropdownCurrent(openSidebarDropdown, options[i]);
                    openSidebarDropdown = -1;
                }
                GUI.Label(item, options[i], filterDropdownItemStyle);
            }

            GUI.EndScrollView();
            GUI.EndGroup();
        }

        private Rect GetSidebarDropdownAnchor(int dropdownId, Rect typeRect, Rect starRect)
        {
            return dropdownId == 0 ? typeRect : starRect;
        }

        private string[] GetSidebarDropdownOptions(int dropdownId)
        {
            return dropdownId == 0 ? GetPlanetTypeOptions() : GetStarSystemOptions();
        }

        private string GetSidebarDropdownCurrent(int dropdownId)
        {
            return dropdownId == 0 ? filterPlanetType : filterStarSystem;
        }

        private void SetSidebarDropdownCurrent(int dropdownId, string value)
        {
            if (dropdownId == 0)
            {
                filterPlanetType = value;
            }
            else
            {
                filterStarSystem = value;
            }
        }

        /// <summary>
        /// Places the popup below its button when it fits above the 38 px bottom margin, otherwise
        /// above the button when it stays below y 92, otherwise at a fallback y. Height is 28 px
        /// per option plus 4, capped at 228. Example: 5 options give 144 px, so below the type
        /// button at y 386 the popup runs from 388 to 532.
        /// </summary>
        private Rect GetSidebarDropdownPopupRect(Rect anchor, int optionCount)
        {
            float visibleHeight = Mathf.Max(28f, optionCount * 28f);
            float popupHeight = Mathf.Min(228f, visibleHeight + 4f);
            float availableBelow = Mathf.Max(92f, windowRect.height - 38f - popupHeight);
            float belowY = anchor.yMax + 2f;
            float aboveY = anchor.y - popupHeight - 2f;
            float popupY = (belowY + popupHeight <= windowRect.height - 38f) ? belowY : ((aboveY >= 92f) ? aboveY : availableBelow);
            return new Rect(anchor.x, popupY, anchor.width, popupHeight);
        }

        /// <summary>
        /// Distinct types from the current source list, sorted ignoring case, with All first; the
        /// Stars view offers star types.
        /// </summary>
        private string[] GetPlanetTypeOptions()
        {
            SortedSet<string> values = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            List<Row> source = navMode == 1 ? allStarRows : allRows;
            for (int i = 0; i < source.Count; i++)
            {
                string value = source[i].Type;
                if (!string.IsNullOrEmpty(value)) values.Add(value);
            }

            List<string> options = new List<string>();
            options.Add("All");
            options.AddRange(values);
            return options.ToArray();
        }

        /// <summary>
        /// Distinct star names from allRows, sorted ignoring case, with All first; every star
        /// appears there through its planets or its own row.
        /// </summary>
        private string[] GetStarSystemOptions()
        {
            SortedSet<string> values = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < allRows.Count; i++)
            {
                string value = allRows[i].StarSystem;
                if (!string.IsNullOrEmpty(value)) values.Add(value);
            }

            List<string> options = new List<string>();
            options.Add("All");
            options.AddRange(values);
            return options.ToArray();
        }

        /// <summary>
        /// Rebuilds the row cache when the active galaxy object or context differs from the cached
        /// one, when the cache is dirty, or when force is set. The building flag blocks re-entry
        /// and pauses the work in Update. On failure, the cached source is not updated, the error
        /// becomes the status, and the next call tries again.
        /// </summary>
        private void EnsureCache(bool force = false)
        {
            if (building) return;
            object galaxy;
            ExplorerContext detectedContext;
            // With no galaxy available, the old rows are kept; RefreshActiveGalaxyContext is what
            // clears them.
            if (!TryGetActiveGalaxy(out galaxy, out detectedContext))
            {
                status = "Waiting for game or Galaxy Select data...";
                return;
            }

            bool sourceChanged = detectedContext != currentContext || !ReferenceEquals(galaxy, cachedGalaxySource);
            if (!force && cacheBuilt && !cacheDirty && !sourceChanged) return;
            building = true;
            try
            {
                // The context is stored before building because RefreshTravelDistances, called at
                // the end of BuildCache, checks currentContext.
                currentContext = detectedContext;
                BuildCache(galaxy, detectedContext);
                cachedGalaxySource = galaxy;
                cacheBuilt = true;
                cacheDirty = false;
                sortingDirty = true;
                status = string.Empty;
                if (detectedContext == ExplorerContext.Preview)
                {
                    UpdatePreviewContextText(galaxy);
                }
                else
                {
                    previewContextText = string.Empty;
                }
            }
            catch (Exception ex)
            {
                status = "Error: " + ex.Message;
                Logger.LogError("Star System Explorer cache build failed: " + ex);
            }
            finally
            {
                building = false;
            }
        }

        /// <summary>
        /// Refills allRows, allStarRows and starObjectsByName from the galaxy's stars. The star
        /// list is enumerated twice, first to find the birth star by id and then to build rows, so
        /// distances are measured from the birth star; in the game, RefreshTravelDistances then
        /// replaces them with distances from the player.
        /// </summary>
        private void BuildCache(object galaxy, ExplorerContext context)
        {
            allRows.Clear();
            allStarRows.Clear();
            starObjectsByName.Clear();
            IEnumerable stars = GetMember(galaxy, "stars") as IEnumerable;
            // Throwing here surfaces as the error status set in EnsureCache.
            if (stars == null) throw new InvalidOperationException("Active galaxy stars were not available.");

            // When no star matches the birth id, birthStar stays null and every distance is 0.
            int birthStarId = GetInt(galaxy, "birthStarId");
            object birthStar = null;
            foreach (object preferredStar in stars)
            {
                if (preferredStar != null && GetInt(preferredStar, "id") == birthStarId)
                {
                    birthStar = preferredStar;
                    break;
                }
            }

            foreach (object star in stars)
            {
                if (star == null) continue;
                string starName = GetString(star, "displayName", "name") ?? "Star";
                float distanceToBirth = CalculateStarDistance(star, birthStar);
                Row starRow = BuildStarRow(star, starName, distanceToBirth);
                allStarRows.Add(starRow);
                // Keyed by the same fallback name as the row, so lookups by row.StarSystem find
                // the star.
                starObjectsByName[starName] = star;

                IEnumerable planets = GetMember(star, "planets") as IEnumerable;
                // A star with no planet collection, or one holding only null entries, is listed
                // through its own star row, so it still appears in the star-system view.
                if (planets == null)
                {
                    allRows.Add(starRow);
                    continue;
                }

                bool addedPlanet = false;
                foreach (object planet in planets)
                {
                    if (planet == null) continue;
                    addedPlanet = true;
                    allRows.Add(BuildPlanetRow(star, starName, planet, context, distanceToBirth));
                }
                if (!addedPlanet) allRows.Add(starRow);
            }

            lastRowCount = allRows.Count;
            cachedStarSystemCount = allStarRows.Count;
            RefreshTravelDistances();
        }

        /// <summary>
        /// Star rows have empty planet, ocean and wind cells and read Solar from the star.
        /// DistanceUnits is the birth distance multiplied by 2400000, so it sorts on the same scale
        /// as in-game travel distances.
        /// </summary>
        private Row BuildStarRow(object star, string starName, float distanceToBirth)
        {
            Row row = new Row();
            row.StarSystem = starName;
            row.Planet = string.Empty;
            row.Type = EnumOrString(star, "type", "starType") ?? "Star";
            row.Ocean = string.Empty;
            row.Solar = FormatPercent(GetFloat(star, "luminosity", "solarEnergyLossRate"));
            row.Wind = string.Empty;
            row.Distance = FormatDistance(distanceToBirth);
            row.DistanceUnits = distanceToBirth * 2400000.0;
            row.Resources = "Star system";
            row.StarObject = star;
            row.HasResources = false;
            row.ResourcesKnown = true;
            return row;
        }

        /// <summary>
        /// In preview, resources are read only for planets already scanned; other planets show Not
        /// scanned and count as unknown. In the game, every planet is summarized. When the planet
        /// gives no positive solar value, the star's luminosity is used instead.
        /// </summary>
        private Row BuildPlanetRow(object star, string starName, object planet, ExplorerContext context, float distanceToBirth)
        {
            string planetName = GetString(planet, "displayName", "name") ?? "Planet";
            bool planetIsKnown = context != ExplorerContext.Preview || GetBool(planet, "scanned");
            string resources = planetIsKnown ? BuildResourceSummary(planet) : "Not scanned";
            Row row = new Row();
            row.StarSystem = starName;
            row.Planet = planetName;
            row.Type = EnumOrString(planet, "type", "planetType") ?? "Planet";
            row.Ocean = GetOceanName(planet);
            row.Solar = FormatPercent(GetFloat(planet, "luminosity", "solarEnergyLossRate", "sunlight"));
            row.Wind = FormatPercent(GetFloat(planet, "windStrength", "wind", "windPower"));
            row.Distance = FormatDistance(distanceToBirth);
            row.DistanceUnits = distanceToBirth * 2400000.0;
            row.Resources = resources;
            row.StarObject = star;
            row.PlanetObject = planet;
            row.HasResources = planetIsKnown && !string.Equals(resources, "None", StringComparison.OrdinalIgnoreCase);
            row.ResourcesKnown = planetIsKnown;

            if (string.IsNullOrEmpty(row.Solar) || row.Solar == "-")
            {
                row.Solar = FormatPercent(GetFloat(star, "luminosity"));
            }

            return row;
        }

        /// <summary>
        /// Returns the distance between two stars. It uses position when both stars have it, as is,
        /// and otherwise uPosition divided by 2400000. Missing members, reflection errors or a
        /// missing birth star give 0.
        /// </summary>
        private static float CalculateStarDistance(object star, object birthStar)
        {
            if (star == null || birthStar == null) return 0f;

            try
            {
                object p = GetMemberUncached(star, "position");
                object b = GetMemberUncached(birthStar, "position");
                if (p != null && b != null)
                {
                    double dx = GetDouble(p, "x") - GetDouble(b, "x");
                    double dy = GetDouble(p, "y") - GetDouble(b, "y");
                    double dz = GetDouble(p, "z") - GetDouble(b, "z");
                    return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
                }

                p = GetMemberUncached(star, "uPosition");
                b = GetMemberUncached(birthStar, "uPosition");
                if (p != null && b != null)
                {
                    double dx = GetDouble(p, "x") - GetDouble(b, "x");
                    double dy = GetDouble(p, "y") - GetDouble(b, "y");
                    double dz = GetDouble(p, "z") - GetDouble(b, "z");
                    return (float)(Math.Sqrt(dx * dx + dy * dy + dz * dz) / 2400000.0);
                }
            }
            catch
            {
            }

            return 0f;
        }

        /// <summary>
        /// Prefers an ocean enum or text member; otherwise resolves the water item id to a name,
        /// giving None for ids of 0 or less.
        /// </summary>
        private string GetOceanName(object planet)
        {
            string enumOrText = EnumOrString(planet, "oceanType", "Ocean");
            if (!string.IsNullOrEmpty(enumOrText)) return enumOrText;
            int waterItemId = GetInt(planet, "waterItemId");
            if (waterItemId <= 0) return "None";
            return ResolveItemName(waterItemId);
        }

        /// <summary>
        /// Resolves each item id once. The fixed English names come first, then the name of the
        /// item returned by the one-argument Select on LDB.items, then normalization. Anything
        /// still empty becomes Item followed by the id, and every result, fallback included, is
        /// cached.
        /// </summary>
        private string ResolveItemName(int itemId)
        {
            if (itemId <= 0) return "None";
            string cached;
            if (itemNameCache.TryGetValue(itemId, out cached)) return cached;

            // A Chinese localization table may be active; prefer the vanilla
            // English item names for canonical resources.
            string result = GetKnownEnglishItemName(itemId);
            if (string.IsNullOrEmpty(result))
            {
                try
                {
                    Type ldb = FindType("LDB");
                    object items = GetStaticMember(ldb, "items");
                    if (items != null)
                    {
                        MethodInfo selectMethod = FindMethod(items.GetType(), "Select", 1);
                        object item = selectMethod != null ? selectMethod.Invoke(items, new object[] { itemId }) : null;
                        result = GetString(item, "Name", "name", "displayName");
                    }
                }
                catch
                {
                }
            }

            result = NormalizeEnglishItemName(itemId, result);
            if (string.IsNullOrEmpty(result)) result = "Item " + itemId.ToString(CultureInfo.InvariantCulture);
            itemNameCache[itemId] = result;
            return result;
        }

        /// <summary>
        /// Fixed English names for a few fluid and ocean item ids; they take precedence over any
        /// looked-up name.
        /// </summary>
        private static string GetKnownEnglishItemName(int itemId)
        {
            switch (itemId)
            {
                case 1000: return "Water";
                case 1011: return "Fire Ice";
                case 1116: return "Sulfuric Acid";
                case 1120: return "Hydrogen";
                case 1121: return "Deuterium";
                default: return null;
            }
        }

        /// <summary>
        /// Returns the fixed name when the id has one. Otherwise it shortens the long crystal names
        /// and maps a few localized names onto the same English labels. Gas objects without ids are
        /// passed 0, which has no fixed name.
        /// </summary>
        private static string NormalizeEnglishItemName(int itemId, string name)
        {
            string known = GetKnownEnglishItemName(itemId);
            if (!string.IsNullOrEmpty(known)) return known;
            if (string.IsNullOrEmpty(name)) return ShortResourceLabels(name);

            string trimmed = ShortResourceLabels(name).Trim();
            switch (trimmed)
            {
                case "可燃冰": return "Fire Ice";
                case "氢":
                case "氢气": return "Hydrogen";
                case "重氢": return "Deuterium";
                case "水": return "Water";
                case "硫酸": return "Sulfuric Acid";
                default: return ShortResourceLabels(name);
            }
        }

        /// <summary>
        /// Totals vein amounts by type from the vein group collection, or from the veinAmounts
        /// array when the groups give none; both describe the same veins. It lists types in
        /// ResourceNames order and appends gases. An empty list gives None, which callers use to
        /// set HasResources.
        /// </summary>
        private string BuildResourceSummary(object planet)
        {
            Dictionary<int, double> counts = new Dictionary<int, double>();
            object vein = GetMember(planet, "veinAmounts");
            object groups = GetMember(planet, "runtimeVeinGroups", "veinGroups");
            AccumulateVeinGroups(groups, counts);
            if (counts.Count == 0) AccumulateVeinArray(vein, counts, false);

            List<string> resources = new List<string>(18);
            for (int i = 0; i < ResourceVeinTypes.Length; i++)
            {
                int type = ResourceVeinTypes[i];
                double value;
                if (!counts.TryGetValue(type, out value) || value <= 0) continue;
                string label = ResourceNames[i];
                resources.Add(showVeinAmount ? label + ": " + FormatLarge(value) : label);
            }

            string gas = GetGasSummary(planet);
            if (!string.IsNullOrEmpty(gas)) resources.Add(gas);
            return resources.Count == 0 ? "None" : string.Join("  |  ", resources.ToArray());
        }

        /// <summary>
        /// Reads an array whose elements are either objects with type and amount members or plain
        /// numbers. A plain number counts as the amount for the vein type equal to its index;
        /// elements without a positive amount are skipped.
        /// </summary>
        private void AccumulateVeinArray(object value, Dictionary<int, double> counts, bool preferCount)
        {
            Array array = value as Array;
            if (array == null) return;
            for (int i = 0; i < array.Length; i++)
            {
                object item = array.GetValue(i);
                if (item == null) continue;
                int type = GetInt(item, "type", "veinType", "id");
                double amount = GetDouble(item, "amount", "count", "miningCount", "totalAmount");

                // A numeric element's own value is used only when no amount member gave a positive
                // value.
                if (amount <= 0 && IsNumeric(item))
                {
                    try { amount = Convert.ToDouble(item, CultureInfo.InvariantCulture); }
                    catch { }
                }

                // Numeric arrays are indexed by vein type; fall back to the index
                // only when no explicit type field is present.
                if (type <= 0 && i < 32) type = i;

                if (amount <= 0) continue;
                AddCount(counts, type, amount);
            }
        }

        /// <summary>
        /// Adds each group's amount to its type; groups without a positive type and amount are
        /// skipped, and the index fallback used for arrays does not apply here.
        /// </summary>
        private void AccumulateVeinGroups(object value, Dictionary<int, double> counts)
        {
            IEnumerable groups = value as IEnumerable;
            if (groups == null) return;
            foreach (object group in groups)
            {
                if (group == null) continue;
                int type = GetInt(group, "type", "veinType", "id");
                double amount = GetDouble(group, "amount", "count", "miningCount", "totalAmount");
                if (type <= 0 || amount <= 0) continue;
                AddCount(counts, type, amount);
            }
        }

        /// <summary>
        /// Reads gases either as parallel item-id and speed arrays, pairing entries up to the
        /// shorter length, or as a collection of gas objects with name and speed members. Entries
        /// that fail conversion or lack a positive id or speed are skipped, and finding none gives
        /// an empty string.
        /// </summary>
        private string GetGasSummary(object planet)
        {
            object items = GetMember(planet, "GasItems", "gasItems");
            object speeds = GetMember(planet, "GasSpeeds", "gasSpeeds");
            List<string> values = new List<string>(4);
            Array itemArray = items as Array;
            Array speedArray = speeds as Array;
            if (itemArray != null && speedArray != null)
            {
                int count = Math.Min(itemArray.Length, speedArray.Length);
                for (int i = 0; i < count; i++)
                {
                    int itemId; double speed;
                    try { itemId = Convert.ToInt32(itemArray.GetValue(i), CultureInfo.InvariantCulture); }
                    catch { continue; }
                    try { speed = Convert.ToDouble(speedArray.GetValue(i), CultureInfo.InvariantCulture); }
                    catch { continue; }
                    if (itemId <= 0 || speed <= 0) continue;
                    string label = ResolveItemName(itemId);
                    values.Add(showVeinAmount ? label + ": " + FormatLarge(speed) + "/s" : label);
                }
                return values.Count > 0 ? string.Join("  |  ", values.ToArray()) : string.Empty;
            }

            // When the two arrays are not both present, items is read as a collection of gas
            // objects instead.
            IEnumerable gases = items as IEnumerable;
            if (gases == null) return string.Empty;
            foreach (object gas in gases)
            {
                if (gas == null) continue;
                string label = GetString(gas, "Name", "name", "displayName");
                // A gas object without a name member falls back to the text of its type or id.
                if (string.IsNullOrEmpty(label)) label = EnumOrString(gas, "type", "id");
                label = NormalizeEnglishItemName(0, label);
                double amount = GetDouble(gas, "speed", "gasSpeed", "value", "amount");
                if (string.IsNullOrEmpty(label) || amount <= 0) continue;
                values.Add(showVeinAmount ? label + ": " + FormatLarge(amount) + "/s" : label);
            }
            return values.Count > 0 ? string.Join("  |  ", values.ToArray()) : string.Empty;
        }

        /// <summary>
        /// Rebuilds visibleRows from the source list for the current mode. The Stars view takes
        /// star rows and the Planets view drops star-only rows; then the type and star filters
        /// apply, and the trimmed search text must appear, ignoring case, in one of the text
        /// fields. Afterwards the rows are sorted, per-star counts are recorded and the width and
        /// layout caches are invalidated.
        /// </summary>
        private void RebuildVisibleRows()
        {
            visibleRows.Clear();
            visibleStarGroupCounts.Clear();
            string q = (search ?? string.Empty).Trim();
            bool hasQuery = q.Length > 0;
            StringComparison comparison = StringComparison.OrdinalIgnoreCase;
            List<Row> source = navMode == 1 ? allStarRows : allRows;
            for (int i = 0; i < source.Count; i++)
            {
                Row row = source[i];
                if (navMode == 1 && row.PlanetObject != null) continue;
                if (navMode == 2 && row.PlanetObject == null) continue;
                if (!string.Equals(filterPlanetType, "All", StringComparison.OrdinalIgnoreCase) && !string.Equals(row.Type, filterPlanetType, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(filterStarSystem, "All", StringComparison.OrdinalIgnoreCase) && !string.Equals(row.StarSystem, filterStarSystem, StringComparison.OrdinalIgnoreCase)) continue;
                // Only text columns are searched, not Solar, Wind or Distance; anomaly text can be
                // null before the first anomaly pass.
                if (hasQuery &&
                    row.StarSystem.IndexOf(q, comparison) < 0 &&
                    row.Planet.IndexOf(q, comparison) < 0 &&
                    row.Type.IndexOf(q, comparison) < 0 &&
                    row.Ocean.IndexOf(q, comparison) < 0 &&
                    row.Resources.IndexOf(q, comparison) < 0 &&
                    (row.Anomaly ?? string.Empty).IndexOf(q, comparison) < 0)
                {
                    continue;
                }
                visibleRows.Add(row);

                int currentCount;
                if (visibleStarGroupCounts.TryGetValue(row.StarSystem ?? string.Empty, out currentCount))
                {
                    visibleStarGroupCounts[row.StarSystem ?? string.Empty] = currentCount + 1;
                }
                else
                {
                    visibleStarGroupCounts[row.StarSystem ?? string.Empty] = 1;
                }
            }
            visibleRows.Sort(CompareRows);
            cachedColumnWidths = null;
            cachedColumnRowCount = -1;
            cachedColumnAreaWidth = -1;
            tableLayoutDirty = true;
            sortingDirty = false;
        }

        private int CompareRows(Row a, Row b) 
        {
            // Always group by star system first. This prevents flat sorting by distance or other columns
            // from mixing up star systems, which breaks the hierarchical expand/collapse grouping.
            if (navMode == 0)
            {
                // Example: sorting by Distance descending still orders groups A before B by star
                // name ascending, and only the rows within one star follow descending distance.
                // With StarSystem descending, groups run Z to A while planets inside stay
                // ascending.
                int starDir = string.Equals(sortKey, "StarSystem", StringComparison.Ordinal) ? (sortAscending ? 1 : -1) : 1;
                int sc = string.Compare(a.StarSystem, b.StarSystem, StringComparison.OrdinalIgnoreCase);
                if (sc != 0) return sc * starDir;
                if (string.Equals(sortKey, "StarSystem", StringComparison.Ordinal))
                {
                    return string.Compare(a.Planet, b.Planet, StringComparison.OrdinalIgnoreCase);
                }
            }

            // Outside the grouped view, the chosen key decides first; ties fall back to star name,
            // then planet name, both ascending whatever the direction.
            int c = CompareRowsKey(a, b, sortKey, sortAscending);
            if (c != 0) return c;

            int starCompare = string.Compare(a.StarSystem, b.StarSystem, StringComparison.OrdinalIgnoreCase);
            if (starCompare != 0) return starCompare;
            return string.Compare(a.Planet, b.Planet, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Text columns compare ignoring case, Solar and Wind by the number parsed from their
        /// display text, and Distance by its raw units; an unknown key compares star names.
        /// Descending order negates the result.
        /// </summary>
        private int CompareRowsKey(Row a, Row b, string key, bool ascending)
        {
            int c;
            switch (key)
            {
                case "Planet": c = string.Compare(a.Planet, b.Planet, StringComparison.OrdinalIgnoreCase); break;
                case "Type": c = string.Compare(a.Type, b.Type, StringComparison.OrdinalIgnoreCase); break;
                case "Ocean": c = string.Compare(a.Ocean, b.Ocean, StringComparison.OrdinalIgnoreCase); break;
                case "Solar": c = CompareNumeric(a.Solar, b.Solar); break;
                case "Wind": c = CompareNumeric(a.Wind, b.Wind); break;
                case "Distance": c = a.DistanceUnits.CompareTo(b.DistanceUnits); break;
                case "Resources": c = string.Compare(a.Resources, b.Resources, StringComparison.OrdinalIgnoreCase); break;
                case "Anomaly": c = string.Compare(a.Anomaly, b.Anomaly, StringComparison.OrdinalIgnoreCase); break;
                default: c = string.Compare(a.StarSystem, b.StarSystem, StringComparison.OrdinalIgnoreCase); break;
            }
            if (!ascending) c = -c;
            return c;
        }

        /// <summary>
        /// Points the player's navigation indicator at the planet's id, taken from PlanetData when
        /// possible or from an id member through reflection, then closes the window. An id of 0 or
        /// less, or no player, only sets a status message.
        /// </summary>
        private void Locate(Row row)
        {
            if (row == null || row.PlanetObject == null) return;
            try
            {
                int astroId;
                PlanetData runtimePlanet = row.PlanetObject as PlanetData;
                if (runtimePlanet != null) astroId = runtimePlanet.id;
                else
                {
                    astroId = GetInt(row.PlanetObject, "id", "astroId", "planetId");
                }
                PlayerNavigation pn = GameMain.mainPlayer != null ? GameMain.mainPlayer.navigation : null;
                if (astroId <= 0 || pn == null) { status = "Locate unavailable for " + row.Planet; return; }
                pn.indicatorAstroId = astroId;
                status = "Located: " + row.Planet;
                // UpdateInputBlocker is called at once, so the blocker is hidden in the same
                // frame.
                visible = false;
                UpdateInputBlocker();
            }
            catch (Exception ex)
            {
                status = "Locate failed: " + ex.Message;
                Logger.LogDebug("Star System Explorer locate failed: " + ex);
            }
        }

        /// <summary>
        /// Works in the game only. It sets the navigation indicator to the star's astroId, or to
        /// the star id times 100 when no astroId member gives a positive value.
        /// </summary>
        private void LocateStar(string starName, object starObject)
        {
            if (currentContext != ExplorerContext.InGame || starObject == null) return;
            try
            {
                int astroId = GetInt(starObject, "astroId", "astroIdBase");
                if (astroId <= 0)
                {
                    int starId = GetInt(starObject, "id", "starId");
                    if (starId > 0) astroId = starId * 100;
                }
                PlayerNavigation pn = GameMain.mainPlayer != null ? GameMain.mainPlayer.navigation : null;
                if (astroId <= 0 || pn == null) { status = "Locate unavailable for " + starName; return; }
                pn.indicatorAstroId = astroId;
                status = "Located star: " + starName;
                visible = false;
                UpdateInputBlocker();
            }
            catch (Exception ex)
            {
                status = "Star locate failed: " + ex.Message;
                Logger.LogDebug("Star System Explorer star locate failed: " + ex);
            }
        }

        /// <summary>
        /// Recalculates vein groups on the planet's live factory, if it has one, then rebuilds this
        /// row's resource text and invalidates sorting, widths and layout.
        /// </summary>
        private void RescanPlanet(Row row)
        {
            if (currentContext != ExplorerContext.InGame || row == null || row.PlanetObject == null) return;
            try
            {
                RefreshLivePlanetFactory(row.PlanetObject);
                RefreshRowResourceSummary(row);
                InvalidateResourceView();
                status = "Rescanned planet: " + row.Planet;
            }
            catch (Exception ex)
            {
                status = "Planet rescan failed: " + ex.Message;
                Logger.LogDebug("Star System Explorer planet rescan failed: " + ex);
            }
        }

        /// <summary>
        /// Recalculates the factory of every planet of the named star, then rebuilds the resource
        /// text of all rows with that star name, ignoring case. The count in the status includes
        /// planets whose factory was absent and so was not recalculated.
        /// </summary>
        private void RescanSystem(string starName)
        {
            if (currentContext != ExplorerContext.InGame || string.IsNullOrEmpty(starName)) return;
            try
            {
                object star;
                int scannedPlanets = 0;
                if (starObjectsByName.TryGetValue(starName, out star) && star != null)
                {
                    IEnumerable planets = GetMember(star, "planets") as IEnumerable;
                    if (planets != null)
                    {
                        foreach (object planet in planets)
                        {
                            if (planet == null) continue;
                            RefreshLivePlanetFactory(planet);
                            scannedPlanets++;
                        }
                    }
                }

                for (int i = 0; i < allRows.Count; i++)
                {
                    Row row = allRows[i];
                    if (row == null || row.PlanetObject == null) continue;
                    if (!string.Equals(row.StarSystem, starName, StringComparison.OrdinalIgnoreCase)) continue;
                    RefreshRowResourceSummary(row);
                }

                InvalidateResourceView();
                status = "Rescanned system: " + starName + " (" + scannedPlanets.ToString(CultureInfo.InvariantCulture) + " planets)";
            }
            catch (Exception ex)
            {
                status = "System rescan failed: " + ex.Message;
                Logger.LogDebug("Star System Explorer system rescan failed: " + ex);
            }
        }

        /// <summary>
        /// Only runtime planets with a loaded factory are recalculated; all others are left as they
        /// are.
        /// </summary>
        private static void RefreshLivePlanetFactory(object planetObject)
        {
            PlanetData planet = planetObject as PlanetData;
            if (planet != null && planet.factory != null)
            {
                planet.factory.RecalculateAllVeinGroups();
            }
        }

        /// <summary>
        /// Rebuilds the summary and marks it known; HasResources is true unless the summary reads
        /// None.
        /// </summary>
        private void RefreshRowResourceSummary(Row row)
        {
            if (row == null || row.PlanetObject == null) return;
            row.Resources = BuildResourceSummary(row.PlanetObject);
            row.ResourcesKnown = true;
            row.HasResources = !string.Equals(row.Resources, "None", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Makes the next DrawTable refilter and resort, remeasure the column widths and rebuild
        /// the layout.
        /// </summary>
        private void InvalidateResourceView()
        {
            sortingDirty = true;
            cachedColumnWidths = null;
            cachedColumnRowCount = -1;
            cachedColumnAreaWidth = -1;
            cachedLayoutResourceWidth = -1f;
            tableLayoutDirty = true;
        }
        /// <summary>
        /// Finds the galaxy to show: the starmap data of an active galaxy-select screen when it has
        /// stars, otherwise the running game's galaxy. All access goes through reflection, so a
        /// missing type or member just means no source. Exceptions are logged at debug level and
        /// also count as no source.
        /// </summary>
        private bool TryGetActiveGalaxy(out object galaxy, out ExplorerContext context)
        {
            galaxy = null;
            context = ExplorerContext.None;
            try
            {
                // DSP assembly type names are case-sensitive. Galaxy Select is open in
                // a map-only game state, while GameData.galaxy is still the birth star
                // system on a fresh New Game. Keep preview precedence over that stale map.
                object uiRoot = GetStaticMember(FindType("UIRoot"), "instance", "_instance", "Instance");
                object galaxySelect = GetMember(uiRoot, "galaxySelect");
                if (galaxySelect != null && GetBool(galaxySelect, "active"))
                {
                    object starmap = GetMember(galaxySelect, "starmap");
                    object previewGalaxy = GetMember(starmap, "galaxyData", "_galaxyData");
                    if (previewGalaxy != null && GetMember(previewGalaxy, "stars") != null)
                    {
                        galaxy = previewGalaxy;
                        context = ExplorerContext.Preview;
                        return true;
                    }
                }

                // Looks up GameMain by its assembly-qualified name; a missing or false isRunning
                // means there is no live game.
                Type gameMainType = Type.GetType("GameMain, Assembly-CSharp");
                object isRunning = GetStaticMember(gameMainType, "isRunning");
                if (isRunning != null && Convert.ToBoolean(isRunning, CultureInfo.InvariantCulture))
                {
                    object data = GetStaticMember(gameMainType, "data");
                    object liveGalaxy = GetMember(data, "galaxy");
                    if (liveGalaxy != null && GetMember(liveGalaxy, "stars") != null)
                    {
                        galaxy = liveGalaxy;
                        context = ExplorerContext.InGame;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Galaxy source detection failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Runs every 0.5 s while the window is open. Losing the source clears everything. A
        /// different source or context marks the cache stale, drops pending scans and rebuilds the
        /// cache straight away.
        /// </summary>
        private void RefreshActiveGalaxyContext()
        {
            object galaxy;
            ExplorerContext detectedContext;
            if (!TryGetActiveGalaxy(out galaxy, out detectedContext))
            {
                if (currentContext != ExplorerContext.None || cacheBuilt) ClearActiveGalaxyCache();
                return;
            }

            bool sourceChanged = detectedContext != currentContext || !ReferenceEquals(galaxy, cachedGalaxySource);
            if (sourceChanged)
            {
                cacheDirty = true;
                cacheBuilt = false;
                previewPendingScans.Clear();
                scroll = Vector2.zero;
            }

            if (sourceChanged || cacheDirty || !cacheBuilt) EnsureCache(false);
        }

        /// <summary>
        /// Resets to the no-source state, so nothing from the previous galaxy is shown or acted on.
        /// </summary>
        private void ClearActiveGalaxyCache()
        {
            currentContext = ExplorerContext.None;
            cachedGalaxySource = null;
            cacheBuilt = false;
            cacheDirty = true;
            previewPendingScans.Clear();
            previewContextText = string.Empty;
            allRows.Clear();
            allStarRows.Clear();
            visibleRows.Clear();
            starObjectsByName.Clear();
            visibleStarGroupCounts.Clear();
            cachedStarSystemCount = 0;
            lastRowCount = 0;
            cachedColumnWidths = null;
            tableLayoutDirty = true;
            sortingDirty = true;
            status = "Waiting for game or Galaxy Select data...";
        }

        /// <summary>
        /// Builds the preview line from three parts: the mode, chosen by whether the optional
        /// plugin is loaded; the seed, when it is nonzero; and the birth star's name, found by
        /// matching its id among the star rows. It must run after BuildCache because it reads
        /// allStarRows.
        /// </summary>
        private void UpdatePreviewContextText(object galaxy)
        {
            string mode = IsGalacticScaleLoaded() ? "Galactic Scale" : "Vanilla";
            int seed = GetInt(galaxy, "seed");
            int birthStarId = GetInt(galaxy, "birthStarId");
            string birthName = string.Empty;
            for (int i = 0; i < allStarRows.Count; i++)
            {
                Row row = allStarRows[i];
                if (row.StarObject != null && GetInt(row.StarObject, "id") == birthStarId)
                {
                    birthName = row.StarSystem;
                    break;
                }
            }

            previewContextText = "PREVIEW | " + mode;
            if (seed != 0) previewContextText += " | Seed " + seed.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(birthName)) previewContextText += " | Birth: " + birthName;
        }

        /// <summary>
        /// Looks up the soft dependency's GUID in the chainloader's plugin table through
        /// reflection; any error counts as not loaded.
        /// </summary>
        private static bool IsGalacticScaleLoaded()
        {
            try
            {
                IDictionary pluginInfos = GetStaticMember(Type.GetType("BepInEx.Bootstrap.Chainloader, BepInEx"), new string[] { "PluginInfos" }) as IDictionary;
                return pluginInfos != null && pluginInfos.Contains("dsp.galactic-scale.2");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Labels the button Scanned, Scanning or Scan from the target's scanned flag and the
        /// pending list, disables it in the first two states, and restores GUI.enabled afterwards.
        /// </summary>
        private void DrawPreviewScanButton(Rect rect, object target, string targetName, bool isStar)
        {
            bool scanned = GetBool(target, "scanned");
            bool pending = previewPendingScans.Contains(target);
            string label = scanned ? "Scanned" : (pending ? "Scanning" : "Scan");
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && !scanned && !pending;
            if (GUI.Button(rect, label, locateStyle))
            {
                StartPreviewScan(target, targetName, isStar);
            }
            GUI.enabled = wasEnabled;
        }

        /// <summary>
        /// Starts a preview scan by invoking the target's parameterless scan method by name; stars
        /// and planets use different method names. The target is then recorded as pending, and
        /// PollPreviewScans later detects completion through its scanned flag. An already scanned
        /// target only refreshes the rows.
        /// </summary>
        private void StartPreviewScan(object target, string targetName, bool isStar)
        {
            if (currentContext != ExplorerContext.Preview || target == null) return;
            if (GetBool(target, "scanned"))
            {
                RefreshPreviewResourceRows();
                status = "Already scanned: " + targetName;
                return;
            }

            try
            {
                string methodName = isStar ? "RunScanningThread" : "RunScanThread";
                MethodInfo scanMethod = target.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (scanMethod == null)
                {
                    status = "Preview scan unavailable for " + targetName;
                    return;
                }

                scanMethod.Invoke(target, null);
                if (!previewPendingScans.Contains(target)) previewPendingScans.Add(target);
                status = (isStar ? "Scanning system: " : "Scanning planet: ") + targetName;
            }
            catch (Exception ex)
            {
                status = "Preview scan failed: " + ex.Message;
                Logger.LogDebug("Preview scan failed: " + ex);
            }
        }


        /// <summary>
        /// Removes targets whose scanned flag is now true, iterating backwards so RemoveAt does not
        /// skip items, and refreshes the resource rows once if any scan finished.
        /// </summary>
        private void PollPreviewScans()
        {
            if (previewPendingScans.Count == 0) return;

            int completed = 0;
            string lastName = string.Empty;
            for (int i = previewPendingScans.Count - 1; i >= 0; i--)
            {
                object target = previewPendingScans[i];
                if (target == null || !GetBool(target, "scanned")) continue;

                lastName = GetString(target, "displayName", "name") ?? "preview target";
                previewPendingScans.RemoveAt(i);
                completed++;
            }

            if (completed > 0)
            {
                RefreshPreviewResourceRows();
                status = completed == 1 ? "Scan complete: " + lastName : completed.ToString(CultureInfo.InvariantCulture) + " preview scans complete";
            }
        }

        /// <summary>
        /// Rebuilds the resource text of every scanned planet and invalidates the view only if a
        /// row changed. All rows are checked, so planets scanned by any means are picked up.
        /// </summary>
        private void RefreshPreviewResourceRows()
        {
            bool changed = false;
            for (int i = 0; i < allRows.Count; i++)
            {
                Row row = allRows[i];
                if (row.PlanetObject == null) continue;
                if (!GetBool(row.PlanetObject, "scanned")) continue;

                string summary = BuildResourceSummary(row.PlanetObject);
                bool hasResources = !string.Equals(summary, "None", StringComparison.OrdinalIgnoreCase);
                // Rows are written only when they differ, so later polls with no new results cause
                // no invalidation.
                if (!row.ResourcesKnown || !string.Equals(row.Resources, summary, StringComparison.Ordinal) || row.HasResources != hasResources)
                {
                    row.ResourcesKnown = true;
                    row.Resources = summary;
                    row.HasResources = hasResources;
                    changed = true;
                }
            }
            if (changed)
            {
                sortingDirty = true;
                cachedColumnWidths = null;
                cachedColumnRowCount = -1;
                cachedColumnAreaWidth = -1;
                tableLayoutDirty = true;
            }
        }

        /// <summary>
        /// Tries the game assembly by qualified name first, then every loaded assembly; assemblies
        /// that throw are skipped, and null means the type was not found.
        /// </summary>
        private static Type FindType(string name)
        {
            Type result = Type.GetType(name + ", Assembly-CSharp");
            if (result != null) return result;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    result = assembly.GetType(name, false);
                    if (result != null) return result;
                }
                catch
                {
                }
            }
            return null;
        }

        private static object FindObjectByType(Type type)
        {
            try
            {
                MethodInfo method = typeof(UnityEngine.Object).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(x => x.Name == "FindObjectOfType" && x.IsGenericMethodDefinition);
                return method == null ? null : method.MakeGenericMethod(type).Invoke(null, null);
            }
            catch
            {
                return null;
            }
        }

        private static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            return type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameterCount);
        }

        private static void InvokeIfExists(object target, string name)
        {
            if (target == null) return;
            MethodInfo mi = target.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (mi != null) mi.Invoke(target, null);
        }

        private object GetStaticMember(Type type, string name)
        {
            return GetStaticMember(type, new string[] { name });
        }

        /// <summary>
        /// Returns the value of the first static field or property among the names that exists,
        /// even when that value is null; later names are tried only when earlier ones are missing
        /// or throw.
        /// </summary>
        private static object GetStaticMember(Type type, params string[] names)
        {
            if (type == null) return null;
            foreach (string name in names)
            {
                try
                {
                    FieldInfo f = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (f != null) return f.GetValue(null);
                    PropertyInfo p = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (p != null) return p.GetValue(null, null);
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Instance member lookup for galaxy, star and planet objects. The fields and non-indexed
        /// properties of each type are reflected once into a map that ignores case. Names are tried
        /// in order, and the first member present returns its value, null included; a property
        /// replaces a field whose name differs only in case.
        /// </summary>
        private object GetMember(object target, params string[] names)
        {
            if (target == null) return null;
            Type type = target.GetType();
            Dictionary<string, MemberInfo> cache;
            if (!typeMemberCache.TryGetValue(type, out cache))
            {
                cache = new Dictionary<string, MemberInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) cache[field.Name] = field;
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (property.GetIndexParameters().Length == 0) cache[property.Name] = property;
                }
                typeMemberCache[type] = cache;
            }
            foreach (string name in names)
            {
                MemberInfo member;
                if (!cache.TryGetValue(name, out member)) continue;
                try
                {
                    FieldInfo field = member as FieldInfo;
                    if (field != null) return field.GetValue(target);
                    PropertyInfo property = member as PropertyInfo;
                    if (property != null) return property.GetValue(target, null);
                }
                catch
                {
                }
            }
            return null;
        }

        private static string GetString(object target, params string[] names)
        {
            object value = GetMemberUncached(target, names);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uncached variant, matching names case-sensitively, used by the static helpers. It
        /// prefers a field over a property of the same name and, like GetMember, stops at the first
        /// member that exists.
        /// </summary>
        private static object GetMemberUncached(object target, params string[] names)
        {
            if (target == null) return null;
            Type type = target.GetType();
            foreach (string name in names)
            {
                try
                {
                    FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null) return field.GetValue(target);
                    PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(target, null);
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Conversion helpers: a missing member or a value that cannot be converted gives false, 0
        /// or 0.0, so absent and zero look the same to callers.
        /// </summary>
        private static bool GetBool(object target, params string[] names)
        {
            object value = GetMemberUncached(target, names);
            if (value == null) return false;
            try { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); } catch { return false; }
        }

        private static int GetInt(object target, params string[] names)
        {
            object value = GetMemberUncached(target, names);
            if (value == null) return 0;
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        private static float GetFloat(object target, params string[] names)
        {
            object value = GetMemberUncached(target, names);
            if (value == null) return 0f;
            try { return Convert.ToSingle(value, CultureInfo.InvariantCulture); } catch { return 0f; }
        }

        private static double GetDouble(object target, params string[] names)
        {
            object value = GetMemberUncached(target, names);
            if (value == null) return 0;
            try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        /// <summary>
        /// Returns the raw value's ToString, which for an enum is its member name, or null when no
        /// member exists.
        /// </summary>
        private static string EnumOrString(object target, params string[] names)
        {
            object value = GetMemberUncached(target, names);
            if (value == null) return null;
            return value.ToString();
        }

        /// <summary>
        /// Only the primitive numeric types and decimal count as numeric; numeric strings do not.
        /// </summary>
        private static bool IsNumeric(object value)
        {
            if (value == null) return false;
            Type t = value.GetType();
            return t == typeof(byte) || t == typeof(sbyte) || t == typeof(short) || t == typeof(ushort) || t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong) || t == typeof(float) || t == typeof(double) || t == typeof(decimal);
        }

        /// <summary>
        /// Adds to the running total for a type, starting from 0 for a type not seen before.
        /// </summary>
        private static void AddCount(Dictionary<int, double> map, int type, double value)
        {
            double existing;
            map.TryGetValue(type, out existing);
            map[type] = existing + value;
        }

        /// <summary>
        /// Values are fractions and scaled by 100. Example: 0.85 gives 85%, 1.5 gives 150% and 2.5
        /// gives 250%; 0 or less gives a dash.
        /// </summary>
        private static string FormatPercent(float value)
        {
            if (value <= 0) return "-";
            value *= 100f;
            return value.ToString("0.##", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Distances near zero print as 0; all others print with up to two decimals in invariant
        /// format.
        /// </summary>
        private static string FormatDistance(float value)
        {
            if (Math.Abs(value) < 0.0001f) return "0";
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Scales to thousands, millions or billions with up to two decimals. Example: 1234567
        /// gives 1.23M and 999 gives 999.
        /// </summary>
        private static string FormatLarge(double value)
        {
            if (value >= 1000000000) return (value / 1000000000).ToString("0.##", CultureInfo.InvariantCulture) + "B";
            if (value >= 1000000) return (value / 1000000).ToString("0.##", CultureInfo.InvariantCulture) + "M";
            if (value >= 1000) return (value / 1000).ToString("0.##", CultureInfo.InvariantCulture) + "K";
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static int CompareNumeric(string a, string b)
        {
            double x = ParseDisplayNumber(a);
            double y = ParseDisplayNumber(b);
            return x.CompareTo(y);
        }

        /// <summary>
        /// Parses display text back to a number after stripping a trailing % or ly. A dash or other
        /// text that does not parse becomes 0, so it sorts with the zero values.
        /// </summary>
        private static double ParseDisplayNumber(string value)
        {
            if (string.IsNullOrEmpty(value)) return 0;
            string clean = value.Trim();
            if (clean.EndsWith("%", StringComparison.Ordinal)) clean = clean.Substring(0, clean.Length - 1).Trim();
            if (clean.EndsWith("ly", StringComparison.OrdinalIgnoreCase)) clean = clean.Substring(0, clean.Length - 2).Trim();
            double parsed;
            return double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        }

        private static string GetColumnTitle(string key)
        {
            switch (key)
            {
                case "Planet": return "Planet";
                case "Type": return "Type";
                case "Ocean": return "Ocean";
                case "Solar": return "Solar";
                case "Wind": return "Wind";
                case "Distance": return "Distance";
                case "Resources": return "Resources";
                case "Anomaly": return "Anomaly";
                default: return "Star System";
            }
        }

        private static object FindStaticMember(Type type, params string[] names)
        {
            return GetStaticMember(type, names);
        }

        private static object FindEnumValue(Type type, string preferred, int fallback)
        {
            try
            {
                if (type.IsEnum)
                {
                    string[] names = Enum.GetNames(type);
                    foreach (string name in names)
                    {
                        if (string.Equals(name, preferred, StringComparison.OrdinalIgnoreCase)) return Enum.Parse(type, name);
                    }
                    return Enum.ToObject(type, fallback);
                }
                if (type == typeof(int)) return fallback;
            }
            catch
            {
            }
            return fallback;
        }

        /// <summary>
        /// Sizes the window to fit the screen less a 30 px margin, never below 900 by 600, and
        /// centers it. Example on a 1920 by 1080 screen: 1757.5 by 997.5 at x 81.25, y 41.25.
        /// </summary>
        private static Rect CenterRect(float width, float height)
        {
            width = Mathf.Clamp(width, MinWindowWidth, Mathf.Max(MinWindowWidth, Screen.width - 30));
            height = Mathf.Clamp(height, 600, Mathf.Max(600, Screen.height - 30));
            return new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        }

        /// <summary>
        /// Shrinks the window to fit the screen less 20 px and keeps it at least 10 px from every
        /// edge. Example on a 1920 px wide screen: a 1757.5 px window can sit anywhere from x 10 to
        /// x 152.5.
        /// </summary>
        private static Rect ClampRect(Rect r)
        {
            float maxW = Mathf.Min(r.width, Screen.width - 20);
            float maxH = Mathf.Min(r.height, Screen.height - 20);
            return new Rect(
                Mathf.Clamp(r.x, 10, Mathf.Max(10, Screen.width - maxW - 10)),
                Mathf.Clamp(r.y, 10, Mathf.Max(10, Screen.height - maxH - 10)),
                maxW,
                maxH);
        }

        /// <summary>
        /// Width of the edge band that starts a resize; it is also the width of the column divider
        /// hit zones and the left offset of the drag strip and the search icon.
        /// </summary>
        private const float ResizeGrip = 12f;
        private const float MinWindowWidth = 900f;
        private const float MinWindowHeight = 520f;
        /// <summary>
        /// Resize state: which edges move, plus the mouse position in screen space and the window
        /// rectangle at the moment of the press.
        /// </summary>
        private bool resizing;
        private bool resizeLeft, resizeRight, resizeTop, resizeBottom;
        private Vector2 resizeStartMouse;
        private Rect resizeStartRect;

        /// <summary>
        /// Draws L-shaped marks in the four corners as visual hints; the actual hit areas are the
        /// whole 12 px edge bands handled in HandleWindowResize.
        /// </summary>
        private void DrawResizeGrips()
        {
            GUI.color = new Color(0.62f, 0.66f, 0.72f, 0.78f);
            GUI.DrawTexture(new Rect(4, 4, 13, 3), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(4, 4, 3, 13), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(windowRect.width - 4 - 13, 4, 13, 3), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(windowRect.width - 4 - 3, 4, 3, 13), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(4, windowRect.height - 4 - 3, 13, 3), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(4, windowRect.height - 4 - 13, 3, 13), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(windowRect.width - 4 - 13, windowRect.height - 4 - 3, 13, 3), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(windowRect.width - 4 - 3, windowRect.height - 4 - 13, 3, 13), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Starts a resize on a left press within 12 px of any edge; a press in a corner moves two
        /// edges. Each drag is then applied relative to the starting rectangle, and release ends
        /// the resize. The mouse is tracked in screen space because moving the left or top edge
        /// moves the window's own coordinate origin.
        /// </summary>
        private void HandleWindowResize(Event e)
        {
            if (e == null) return;
            Vector2 localMouse = e.mousePosition;
            if (!resizing && e.type == EventType.MouseDown && e.button == 0)
            {
                bool l = localMouse.x <= ResizeGrip;
                bool r = localMouse.x >= windowRect.width - ResizeGrip;
                bool t = localMouse.y <= ResizeGrip;
                bool b = localMouse.y >= windowRect.height - ResizeGrip;
                if (l || r || t || b)
                {
                    resizing = true;
                    resizeLeft = l; resizeRight = r; resizeTop = t; resizeBottom = b;
                    resizeStartMouse = GUIUtility.GUIToScreenPoint(localMouse);
                    resizeStartRect = windowRect;
                    // The window id doubles as the hot control, so other controls ignore the mouse
                    // until release.
                    GUIUtility.hotControl = WindowId;
                    e.Use();
                    return;
                }
            }

            if (resizing && e.type == EventType.MouseDrag && e.button == 0)
            {
                Vector2 msp = GUIUtility.GUIToScreenPoint(localMouse);
                Vector2 delta = msp - resizeStartMouse;
                Rect nr = resizeStartRect;
                if (resizeLeft)
                {
                    // The left edge stops where the width would drop below 900 px, and the right
                    // edge stays where it started. Example: for a window spanning 100 to 1100, the
                    // left edge cannot move past 200.
                    float x = resizeStartRect.x + delta.x;
                    // preserve minimum width
                    float minX = resizeStartRect.xMax - MinWindowWidth;
                    x = Mathf.Min(x, minX);
                    nr.x = x;
                    nr.width = resizeStartRect.xMax - x;
                }
                if (resizeRight)
                {
                    nr.width = Mathf.Max(MinWindowWidth, resizeStartRect.width + delta.x);
                }
                if (resizeTop)
                {
                    float y = resizeStartRect.y + delta.y;
                    float minY = resizeStartRect.yMax - MinWindowHeight;
                    y = Mathf.Min(y, minY);
                    nr.y = y;
                    nr.height = resizeStartRect.yMax - y;
                }
                if (resizeBottom)
                {
                    nr.height = Mathf.Max(MinWindowHeight, resizeStartRect.height + delta.y);
                }

                windowRect = ClampResizeRect(nr);
                e.Use();
                return;
            }

            // rawType is checked as well, because it keeps the MouseUp type even when type no
            // longer reports it for this window.
            if (resizing && (e.type == EventType.MouseUp || (e.rawType == EventType.MouseUp)))
            {
                resizing = false;
                resizeLeft = resizeRight = resizeTop = resizeBottom = false;
                GUIUtility.hotControl = 0;
                e.Use();
            }
        }

        /// <summary>
        /// Applies the 900 by 520 minimum, cuts off any part beyond the left or top screen edge,
        /// pushes the window back inside on the right and bottom, and caps it at the screen size.
        /// Example: x -50 with width 1000 becomes x 0 with width 950.
        /// </summary>
        private Rect ClampResizeRect(Rect r)
        {
            r.width = Mathf.Max(MinWindowWidth, r.width);
            r.height = Mathf.Max(MinWindowHeight, r.height);
            if (r.x < 0) { r.width += r.x; r.x = 0; }
            if (r.y < 0) { r.height += r.y; r.y = 0; }
            if (r.xMax > Screen.width) r.x = Mathf.Max(0, Screen.width - r.width);
            if (r.yMax > Screen.height) r.y = Mathf.Max(0, Screen.height - r.height);
            r.width = Mathf.Min(r.width, Screen.width);
            r.height = Mathf.Min(r.height, Screen.height);
            return r;
        }

        #region Planetary Anomalies / in-game actions
        /// <summary>
        /// One precomputed table entry: either a group header with its star name, collapsed state
        /// and count, or a data row with its stripe index and wrapped resource lines. Y and Height
        /// place it in the scroll content.
        /// </summary>
        private sealed class TableLayoutItem
        {
            public bool IsGroupHeader;
            public Row Row;
            public string StarName;
            public bool Collapsed;
            public int GroupCount;
            public float Y;
            public float Height;
            public int RowStripeIndex;
            public string[] ResourceLines;

            public static TableLayoutItem ForGroup(float y, float height, string starName, bool collapsed, int groupCount)
            {
                return new TableLayoutItem
                {
                    IsGroupHeader = true,
                    StarName = starName ?? string.Empty,
                    Collapsed = collapsed,
                    GroupCount = groupCount,
                    Y = y,
                    Height = height,
                    RowStripeIndex = -1
                };
            }

            public static TableLayoutItem ForRow(float y, float height, Row row, int stripeIndex, string[] resourceLines)
            {
                return new TableLayoutItem
                {
                    IsGroupHeader = false,
                    Row = row,
                    Y = y,
                    Height = height,
                    RowStripeIndex = stripeIndex,
                    ResourceLines = resourceLines
                };
            }
        }

        /// <summary>
        /// One table line. The text fields hold display strings, while StarObject and PlanetObject
        /// keep the game objects for actions, renames and rescans; PlanetObject is null for a star
        /// row.
        /// </summary>
        private sealed class Row
        {
            public object StarObject;
            public object PlanetObject;
            /// <summary>
            /// HasResources is true only for known planets whose summary is not None;
            /// ResourcesKnown is false only for unscanned preview planets.
            /// </summary>
            public bool HasResources;
            public bool ResourcesKnown;
            public string Anomaly;
            /// <summary>
            /// Sort key for the Distance column, in universe units; Distance holds the formatted
            /// text.
            /// </summary>
            public double DistanceUnits;
            public string StarSystem = "";
            public string Planet = "";
            public string Type = "";
            public string Ocean = "";
            public string Solar = "";
            public string Wind = "";
            public string Distance = "";
            public string Resources = "";
        }

        /// <summary>
        /// Source of the galaxy: none, the running game, or the galaxy-select preview. The action
        /// buttons and the action column width depend on it.
        /// </summary>
        private enum ExplorerContext
        {
            None,
            InGame,
            Preview
        }
        private GUIStyle anomalyCellStyle;
        /// <summary>
        /// Anomaly provider state: the resolved static summary method, and whether resolution was
        /// tried or failed. It is all reset when the galaxy source changes, so a failed provider is
        /// retried for the next galaxy.
        /// </summary>
        private MethodInfo anomalySummaryMethod;
        private bool anomalyProviderChecked;
        private bool anomalyProviderFailed;
        private bool anomalyChangesPending;
        /// <summary>
        /// Galaxy and context the anomaly pass belongs to. anomalyCursor is the next allRows index
        /// to read, and nextAnomalyRefresh is the time a new pass may start.
        /// </summary>
        private object anomalyGalaxy;
        private ExplorerContext anomalyContext = ExplorerContext.None;
        private int anomalyCursor;
        private double nextAnomalyRefresh;
        private float cachedLayoutAnomalyWidth;

        /// <summary>
        /// Reads the first name member present, or returns the fallback when none exists or its
        /// value is null.
        /// </summary>
        private string ReadCurrentExplorerName(object source, string fallback, string[] members)
        {
            object value = GetMember(source, members);
            return value == null ? fallback : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Detects renames on the live star and planet objects. Renamed stars update their star
        /// rows, and then the collapsed set, the star filter and the name-to-star map are remapped
        /// from the old names to the new ones. Finally, planet rows pick up new star and planet
        /// names, and any change invalidates the view.
        /// </summary>
        private void RefreshCachedNames()
        {
            if (!cacheBuilt || building) return;
            string[] nameMembers = new string[] { "displayName", "name" };
            Dictionary<object, string> starMapping = null;
            Dictionary<object, string> starNewNames = null;
            bool changed = false;

            for (int i = 0; i < allStarRows.Count; i++)
            {
                Row row = allStarRows[i];
                if (row == null || row.StarObject == null) continue;
                string current = ReadCurrentExplorerName(row.StarObject, "Star", nameMembers);
                if (string.Equals(row.StarSystem, current, StringComparison.Ordinal)) continue;
                if (starMapping == null)
                {
                    starMapping = new Dictionary<object, string>();
                    starNewNames = new Dictionary<object, string>();
                }

                starMapping[row.StarObject] = row.StarSystem;
                starNewNames[row.StarObject] = current;
                row.StarSystem = current;
                changed = true;
            }

            if (starMapping != null)
            {
                string selectedStar = filterStarSystem;
                // A new set is built, so the membership tests below still read the old names from
                // collapsedStarSystems.
                HashSet<string> updatedCollapsed = new HashSet<string>(collapsedStarSystems, collapsedStarSystems.Comparer);
                for (int i = 0; i < allStarRows.Count; i++)
                {
                    Row row = allStarRows[i];
                    string oldName;
                    if (row == null || row.StarObject == null || !starMapping.TryGetValue(row.StarObject, out oldName)) continue;
                    updatedCollapsed.Remove(oldName);
                    if (!string.Equals(selectedStar, "All", StringComparison.OrdinalIgnoreCase) && string.Equals(selectedStar, oldName, StringComparison.OrdinalIgnoreCase))
                        filterStarSystem = row.StarSystem;
                }
                // Rebuilt from all star rows, so the map never keeps an old name.
                starObjectsByName.Clear();
                for (int i = 0; i < allStarRows.Count; i++)
                {
                    Row row = allStarRows[i];
                    if (row == null || row.StarObject == null) continue;
                    string oldName;
                    if (starMapping.TryGetValue(row.StarObject, out oldName) && collapsedStarSystems.Contains(oldName))
                        updatedCollapsed.Add(row.StarSystem);
                    starObjectsByName[row.StarSystem] = row.StarObject;
                }
                collapsedStarSystems = updatedCollapsed;
            }

            // Planet rows keep their own copy of the star name, so they are updated from the
            // mapping by star object.
            for (int i = 0; i < allRows.Count; i++)
            {
                Row row = allRows[i];
                if (row == null) continue;
                string starUpdate;
                if (starNewNames != null && row.StarObject != null && starNewNames.TryGetValue(row.StarObject, out starUpdate) && !string.Equals(row.StarSystem, starUpdate, StringComparison.Ordinal))
                {
                    row.StarSystem = starUpdate;
                    changed = true;
                }
                if (row.PlanetObject != null)
                {
                    string current = ReadCurrentExplorerName(row.PlanetObject, "Planet", nameMembers);
                    if (!string.Equals(row.Planet, current, StringComparison.Ordinal))
                    {
                        row.Planet = current;
                        changed = true;
                    }
                }
            }

            if (changed) InvalidateResourceView();
        }

        /// <summary>
        /// Word-wrapping copy of cellStyle, created on first use; GetRowHeight measures the anomaly
        /// text with the same style it is drawn with.
        /// </summary>
        private GUIStyle AnomalyStyle()
        {
            if (anomalyCellStyle == null)
            {
                anomalyCellStyle = new GUIStyle(cellStyle) { wordWrap = true };
            }

            return anomalyCellStyle;
        }

        /// <summary>
        /// Returns the anomaly text for a row. Star rows get an empty string and rows outside the
        /// game get a fixed note; otherwise the optional plugin's static summary method is called
        /// with the planet id. The method is looked up once a galaxy: a missing plugin gives Not
        /// installed, while a missing method or a failed call gives Unavailable until the galaxy
        /// changes.
        /// </summary>
        private string ReadPlanetAnomaly(Row row)
        {
            if (row == null || row.PlanetObject == null) return string.Empty;
            if (currentContext != ExplorerContext.InGame) return "In-game only";

            if (!anomalyProviderChecked)
            {
                anomalyProviderChecked = true;
                PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue("com.planetaryanomalies.dsp", out info))
                {
                    Type managerType = info.Instance.GetType().Assembly.GetType("PlanetaryAnomalies.AnomalyManager");
                    if (managerType != null)
                    {
                        anomalySummaryMethod = managerType.GetMethod("ShortDescribeForPlanet", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] { typeof(int) }, null);
                    }

                    anomalyProviderFailed = anomalySummaryMethod == null;
                }
            }

            if (anomalyProviderFailed) return "Unavailable";
            if (anomalySummaryMethod == null) return "Not installed";

            int planetId = GetInt(row.PlanetObject, "id", "planetId", "astroId");
            if (planetId <= 0) return "Unavailable";

            try
            {
                string summary = anomalySummaryMethod.Invoke(null, new object[] { planetId }) as string;
                return string.IsNullOrEmpty(summary) ? "None" : ShortResourceLabels(summary);
            }
            catch (Exception ex)
            {
                // After one failure no further calls are made, so a broken provider costs one
                // exception per galaxy instead of one per row.
                anomalyProviderFailed = true;
                Logger.LogWarning("Planetary Anomalies column unavailable until the next galaxy load: " + ex.GetBaseException().Message);
                return "Unavailable";
            }
        }


        /// <summary>
        /// Refreshes the anomaly text of 32 rows per Update, then waits 2 s before starting the
        /// next full pass. Changes are collected over a pass and the view is invalidated once at
        /// its end, so sorting and layout are not rebuilt every frame.
        /// </summary>
        private void RefreshAnomalyRows(double now)
        {
            if (!cacheBuilt || building || allRows == null) return;

            // A new galaxy or context restarts the pass immediately and allows the provider to be
            // looked up again.
            if (!ReferenceEquals(anomalyGalaxy, cachedGalaxySource) || anomalyContext != currentContext)
            {
                anomalyGalaxy = cachedGalaxySource;
                anomalyContext = currentContext;
                anomalyCursor = 0;
                nextAnomalyRefresh = 0;
                anomalyProviderChecked = false;
                anomalyProviderFailed = false;
                anomalyChangesPending = false;
            }

            // The 2 s wait applies only between passes; a pass already in progress continues every
            // frame.
            if (anomalyCursor == 0 && now < nextAnomalyRefresh) return;

            const int rowsPerFrame = 32;
            int stop = Math.Min(allRows.Count, anomalyCursor + rowsPerFrame);
            bool changedThisBatch = false;
            while (anomalyCursor < stop)
            {
                Row row = allRows[anomalyCursor];
                if (row != null)
                {
                    string value = ReadPlanetAnomaly(row);
                    if (!string.Equals(row.Anomaly, value, StringComparison.Ordinal))
                    {
                        row.Anomaly = value;
                        changedThisBatch = true;
                    }
                }
                anomalyCursor++;
            }

            if (changedThisBatch) anomalyChangesPending = true;
            if (anomalyCursor >= allRows.Count)
            {
                anomalyCursor = 0;
                nextAnomalyRefresh = now + 2.0;
                if (anomalyChangesPending)
                {
                    InvalidateResourceView();
                    anomalyChangesPending = false;
                }
            }
        }

        /// <summary>
        /// Shortens two long crystal names; the plural forms are replaced first, so no trailing s
        /// is left behind.
        /// </summary>
        private static string ShortResourceLabels(string text)
        {
            if (text == null) return null;
            return text
                .Replace("Optical Grating Crystals", "Grating Crystal")
                .Replace("Optical Grating Crystal", "Grating Crystal")
                .Replace("Spiniform Stalagmite Crystals", "Stalagmite Crystal")
                .Replace("Spiniform Stalagmite Crystal", "Stalagmite Crystal");
        }
        #endregion
        #region Window toggle, star map and launcher
        /// <summary>
        /// Shows or hides the window. Showing it clamps the window to the current screen and brings
        /// the cache, names and distances up to date before the first frame is drawn.
        /// </summary>
        private void ToggleExplorer()
        {
            visible = !visible;
            if (visible)
            {
                windowRect = ClampRect(windowRect);
                EnsureCache(false);
                RefreshCachedNames();
                RefreshTravelDistances();
            }
            UpdateInputBlocker();
        }


        #region Orbit haze filtering
        /// <summary>
        /// The filter object and the config entry are created lazily on the first Update, so the
        /// config is bound even if the window is never opened.
        /// </summary>
        private OrbitDiskFilter orbitDiskFilter;
        private ConfigEntry<bool> hideOrbitDiskHaze;
        private bool orbitFilterFailureReported;

        /// <summary>
        /// Each frame, passes the starmap, or null, and the config value to the filter. On any
        /// error the filter is told to restore, and only the first error is logged.
        /// </summary>
        private void UpdateOrbitDiskFilter()
        {
            try
            {
                if (hideOrbitDiskHaze == null)
                {
                    hideOrbitDiskHaze = Config.Bind(
                        "Star Map",
                        "HideOrbitDiskHaze",
                        true,
                        "Hide the broad translucent orbit disks while keeping thin orbit lines, planets, labels and navigation markers. Applies while the star map is open, including when Explorer is closed. Set false to restore the original disks. Compatible with CelestialMapRevamp's orbit overlay collection.");
                }

                if (orbitDiskFilter == null)
                {
                    orbitDiskFilter = new OrbitDiskFilter();
                }

                // Outside a game, UIRoot or its game UI may be missing, and the filter then
                // receives null.
                UIGame game = UIRoot.instance == null ? null : UIRoot.instance.uiGame;
                orbitDiskFilter.Update(game == null ? null : game.starmap, hideOrbitDiskHaze.Value);
            }
            catch (Exception ex)
            {
                if (orbitDiskFilter != null) orbitDiskFilter.Restore();
                if (!orbitFilterFailureReported)
                {
                    orbitFilterFailureReported = true;
                    Logger.LogWarning("Orbit haze filter could not apply: " + ex);
                }
            }
        }

        #endregion

        #region Explorer system launcher

        /// <summary>
        /// The launcher is disposed whenever there is no game instance or a menu demo is running,
        /// and is created again once a game runs.
        /// </summary>
        private ExplorerLauncher explorerLauncher;
        private bool launcherFailureReported;

        private void ReportExplorerLauncher(string message)
        {
            Logger.LogInfo(message);
        }

        /// <summary>
        /// Creates the launcher with ToggleExplorer as its callback once a non-demo game exists,
        /// and updates it every frame with the game menu and low-group UI objects. Errors are
        /// logged once, and the toggle key keeps working.
        /// </summary>
        private void UpdateExplorerLauncher()
        {
            try
            {
                if (GameMain.instance == null || GameMain.instance.isMenuDemo)
                {
                    if (explorerLauncher != null)
                    {
                        explorerLauncher.Dispose();
                        explorerLauncher = null;
                    }
                    return;
                }

                if (explorerLauncher == null)
                {
                    explorerLauncher = new ExplorerLauncher(
                        ToggleExplorer,
                        ReportExplorerLauncher);
                }

                UIRoot root = UIRoot.instance;
                UIGame game = root == null ? null : root.uiGame;
                explorerLauncher.Update(
                    game == null ? null : game.gameMenu,
                    game == null ? null : game.lowGroup);
            }
            catch (Exception ex)
            {
                if (!launcherFailureReported)
                {
                    launcherFailureReported = true;
                    Logger.LogError("Explorer launcher creation failed; F6 remains available: " + ex);
                }
            }
        }
        #endregion

        /// <summary>
        /// Works in the game only. It measures from the local planet's predicted position at the
        /// current game time, or from the player's universe position when in space, to every star
        /// and planet, and stores both the display text and the sort units. It requests a resort
        /// when sorting by distance, because the values change as the player moves.
        /// </summary>
        private void RefreshTravelDistances()
        {
            if (currentContext != ExplorerContext.InGame || GameMain.mainPlayer == null) return;
            PlanetData localPlanet = GameMain.localPlanet;
            double now = GameMain.gameTime;
            VectorLF3 origin = localPlanet == null ? GameMain.mainPlayer.uPosition : PlanetPosition(localPlanet, now);
            for (int i = 0; i < allStarRows.Count; i++)
            {
                Row row = allStarRows[i];
                StarData star = row.StarObject as StarData;
                if (star != null) SetTravelDistance(row, origin, star.uPosition);
            }
            for (int i = 0; i < allRows.Count; i++)
            {
                Row row = allRows[i];
                PlanetData planet = row.PlanetObject as PlanetData;
                if (planet == null) continue;
                // The local planet is measured against the same origin, so it shows 0 AU.
                VectorLF3 target = ReferenceEquals(planet, localPlanet) ? origin : PlanetPosition(planet, now);
                SetTravelDistance(row, origin, target);
            }
            if (sortKey == "Distance") sortingDirty = true;
        }

        /// <summary>
        /// Predicted universe position of a planet at the given game time; the rotation output is
        /// discarded.
        /// </summary>
        private static VectorLF3 PlanetPosition(PlanetData planet, double time)
        {
            VectorLF3 position;
            Quaternion rotation;
            planet.PredictUPose(time, out position, out rotation);
            return position;
        }

        private static void SetTravelDistance(Row row, VectorLF3 origin, VectorLF3 target)
        {
            row.DistanceUnits = TravelDistance(origin, target);
            row.Distance = FormatTravelDistance(row.DistanceUnits);
        }

        private static double TravelDistance(VectorLF3 origin, VectorLF3 target)
        {
            VectorLF3 delta = target - origin;
            return Math.Sqrt(delta.x * delta.x + delta.y * delta.y + delta.z * delta.z);
        }

        /// <summary>
        /// Distances of at least 2400000 units are divided by that figure and shown in ly; shorter
        /// ones are divided by 40000 and shown in AU. Example: 4800000 gives 2 ly, 60000 gives 1.50
        /// AU and 0 gives 0 AU.
        /// </summary>
        private static string FormatTravelDistance(double distance)
        {
            if (distance == 0) return "0 AU";
            if (distance >= 2400000.0) return (distance / 2400000.0).ToString("0.##", CultureInfo.InvariantCulture) + " ly";
            return (distance / 40000.0).ToString("0.00", CultureInfo.InvariantCulture) + " AU";
        }
        #endregion
    }
}
