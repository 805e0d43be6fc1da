using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace StarSystemExplorer
{
    /// <summary>
    /// Registers the plugin with BepInEx and declares a soft dependency, so it loads after that
    /// plugin when it is present but still loads without it. The instance publishes itself through
    /// the static Instance field so the static Harmony postfixes can reach it.
    /// </summary>
    [BepInPlugin("com.quavavex.starsystemexplorer", "Star System Explorer", "2.5.6")]
    [BepInDependency("dsp.galactic-scale.2", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Polled in Update to flip visibility; inside OnGUI, Escape can only close the window.
        /// </summary>
        private const KeyCode ToggleKey = KeyCode.F6;
        /// <summary>
        /// Passed to GUI.Window, and also used as the hotControl value while a window-edge resize
        /// is in progress.
        /// </summary>
        private const int WindowId = 38127;
        /// <summary>
        /// Used only for the initial window size: scaled by InitialWindowScale in Awake, then
        /// clamped by CenterRect.
        /// </summary>
        private const float DesignWidth = 1850f;
        private const float DesignHeight = 1050f;
        private const float SidebarWidth = 220f;
        /// <summary>
        /// Upper bound on data rows DrawTable draws in one OnGUI pass; group headers do not count
        /// toward it.
        /// </summary>
        private const int MaxVirtualizedRowsPerFrame = 48;
        private const float InitialWindowScale = 0.95f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static Harmony postfixes read it and do
        /// nothing while it is null.
        /// </summary>
        private static Plugin Instance;
        /// <summary>
        /// Whether the mouse was inside a published window rectangle at the last input-state
        /// update; recomputed at most once per frame by UpdateInputCursorState.
        /// </summary>
        private static bool inputCursorOver = false;

        private bool visible = false;
        private Vector2 scroll = Vector2.zero;
        private Rect windowRect;
        /// <summary>
        /// cacheBuilt means allRows and allStarRows hold data for cachedGalaxySource; cacheDirty
        /// asks EnsureCache to rebuild even when the source has not changed.
        /// </summary>
        private bool cacheBuilt = false;
        private bool showVeinAmount = true;
        private string search = string.Empty;
        private bool cacheDirty = true;
        /// <summary>
        /// Makes the next DrawTable call RebuildVisibleRows, which re-filters, re-sorts and then
        /// clears this flag.
        /// </summary>
        private bool sortingDirty = false;
        /// <summary>
        /// True only while EnsureCache runs BuildCache; it blocks re-entering the build and makes
        /// Update skip its timers meanwhile.
        /// </summary>
        private bool building = false;
        /// <summary>
        /// Row count shown in the status bar, taken from the last completed BuildCache.
        /// </summary>
        private int lastRowCount = 0;
        private string status = "Loading...";
        /// <summary>
        /// Current sort column key, matching the keys array in DrawTable; CompareRowsKey sorts any
        /// unknown key by star system.
        /// </summary>
        private string sortKey = "StarSystem";
        private bool sortAscending = true;
        /// <summary>
        /// Realtime (seconds since startup) after which Update may rebuild a dirty cache; it
        /// advances in 5 s steps.
        /// </summary>
        private double nextAutoRefresh = 0.0;

        /// <summary>
        /// Where the cached rows came from: None when no galaxy was found, InGame for a running
        /// save, Preview for the galaxy-select starmap. It decides which action buttons appear, the
        /// action column width and which refresh paths run.
        /// </summary>
        private enum ExplorerContext
        {
            None = 0,
            InGame = 1,
            Preview = 2
        }

        /// <summary>
        /// nextContextCheck limits RefreshActiveGalaxyContext to twice a second; currentContext
        /// together with cachedGalaxySource, compared by reference, identifies the galaxy the cache
        /// was built from.
        /// </summary>
        private double nextContextCheck = 0.0;
        private ExplorerContext currentContext = ExplorerContext.None;
        private object cachedGalaxySource = null;
        /// <summary>
        /// Extra status-bar text shown only in Preview context, built by UpdatePreviewContextText.
        /// </summary>
        private string previewContextText = string.Empty;
        /// <summary>
        /// Stars or planets on which a preview scan was started and whose scanned flag has not yet
        /// been seen true; PollPreviewScans removes them as they finish.
        /// </summary>
        private readonly List<object> previewPendingScans = new List<object>(16);
        /// <summary>
        /// Maps a star's display name to its object, case-insensitively, for group-header buttons
        /// and RescanSystem; when two stars share a name the later one overwrites the earlier.
        /// </summary>
        private readonly Dictionary<string, object> starObjectsByName = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private double nextPreviewScanPoll = 0.0;
        /// <summary>
        /// Last GetColumnWidths result with the visible row count and rounded area width it was
        /// computed for; any key mismatch forces a recompute, and a key of -1 never matches.
        /// </summary>
        private float[] cachedColumnWidths = null;
        private int cachedColumnRowCount = -1;
        private int cachedColumnAreaWidth = -1;
        /// <summary>
        /// Widths set by dragging header dividers, kept in the current view's visual column order;
        /// once non-null, GetColumnWidths clamps these instead of measuring the content.
        /// </summary>
        private float[] manualColumnWidths = null;
        private const float ColumnResizeHandleHalfWidth = 6f;
        /// <summary>
        /// Divider being dragged (0–7, the right edge of that column) or -1; with the starting
        /// mouse x and starting width it turns each drag event into an absolute width.
        /// </summary>
        private int activeColumnDivider = -1;
        private float columnResizeStartMouseX = 0f;
        private float columnResizeStartLeftWidth = 0f;
        /// <summary>
        /// Hint for GUIUtility.GetControlID, giving the divider drag a control id that can own
        /// hotControl from press to release.
        /// </summary>
        private const int ColumnResizeControlHint = 3812701;

        /// <summary>
        /// Precomputed vertical layout of group headers and rows with their Y and height;
        /// EnsureTableLayout rebuilds it when tableLayoutDirty is set or the resource column width
        /// changes.
        /// </summary>
        private readonly List<TableLayoutItem> tableLayout = new List<TableLayoutItem>(4096);
        private bool tableLayoutDirty = true;
        private float cachedTableContentHeight = 0f;
        private float cachedLayoutResourceWidth = -1f;
        /// <summary>
        /// A row is as tall as the larger of TableMinimumRowHeight and TableRowVerticalPadding plus
        /// one TableResourceLineHeight per wrapped resource line.
        /// </summary>
        private const float TableMinimumRowHeight = 37f;
        private const float TableResourceLineHeight = 22f;
        private const float TableRowVerticalPadding = 8f;
        private const float TableGroupHeaderHeight = 30f;
        /// <summary>
        /// Pixels above and below the viewport that are still drawn, so rows only partly in view
        /// are not left blank at the edges.
        /// </summary>
        private const float TableVirtualizationOverscan = 74f;
        /// <summary>
        /// Number of star rows from the last build, shown in the status bar.
        /// </summary>
        private int cachedStarSystemCount = 0;

        /// <summary>
        /// Built lazily by EnsureStyles on the first visible OnGUI pass; a non-null titleStyle
        /// marks all styles and textures as built.
        /// </summary>
        private GUIStyle titleStyle;
        private GUIStyle windowTitleStyle;
        private GUIStyle headerStyle;
        private GUIStyle cellStyle;
        private GUIStyle smallStyle;
        private GUIStyle sidebarSectionTitleStyle;
        private GUIStyle sectionStyle;
        private GUIStyle toolbarButtonStyle;
        private GUIStyle searchStyle;
        private GUIStyle navStyle;
        private GUIStyle navSelectedStyle;
        private GUIStyle statusStyle;
        private GUIStyle rowAltStyle;
        private GUIStyle locateStyle;
        private GUIStyle filterButtonStyle;
        private GUIStyle filterDropdownItemStyle;
        private GUIStyle filterDropdownArrowStyle;
        private GUIStyle closeButtonStyle;
        private Texture2D searchIconTexture;

        private Texture2D panelTexture;
        private Texture2D panelAltTexture;
        private Texture2D borderTexture;
        private Texture2D accentTexture;
        private Texture2D selectedTexture;

        /// <summary>
        /// Sidebar view: 0 = All Star Systems grouped by star, 1 = Stars, 2 = Planets with the
        /// Planet column first.
        /// </summary>
        private int navMode = 0;

        /// <summary>
        /// Selected filter values, where "All" turns a filter off; DrawDropdown replaces a value
        /// that is no longer among the options with the first option.
        /// </summary>
        private string filterPlanetType = "All";
        private string filterStarSystem = "All";
        /// <summary>
        /// Which sidebar popup is open: 0 for the type filter, 1 for the star-system filter, -1 for
        /// none.
        /// </summary>
        private int openSidebarDropdown = -1;
        private Vector2 sidebarDropdownScroll = Vector2.zero;
        /// <summary>
        /// Visible rows per star after filtering, filled by RebuildVisibleRows and shown in group
        /// headers.
        /// </summary>
        private readonly Dictionary<string, int> visibleStarGroupCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Collapsed group names, case-insensitive; RefreshCachedNames replaces the whole set when
        /// stars are renamed so a collapse follows its star.
        /// </summary>
        private HashSet<string> collapsedStarSystems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Width of the edge band that starts a window resize; also the left inset of the drag
        /// strip and the right margin of the search box.
        /// </summary>
        private const float ResizeGrip = 12f;
        private const float MinWindowWidth = 900f;
        private const float MinWindowHeight = 520f;
        /// <summary>
        /// Resize state: which edges move, plus the window rect and screen-space mouse position at
        /// the start, so every drag event is computed from the start rather than by accumulating
        /// deltas.
        /// </summary>
        private bool resizing = false;
        private bool resizeLeft;
        private bool resizeRight;
        private bool resizeTop;
        private bool resizeBottom;
        private Vector2 resizeStartMouse;
        private Rect resizeStartRect;

        /// <summary>
        /// allRows holds planet rows plus a star row for each star without planets; allStarRows
        /// holds one row per star; visibleRows is the filtered, sorted subset of one of them.
        /// </summary>
        private List<Row> allRows = new List<Row>(2048);
        private List<Row> allStarRows = new List<Row>(1024);
        private List<Row> visibleRows = new List<Row>(2048);
        private Dictionary<string, MemberInfo> memberCache = new Dictionary<string, MemberInfo>();
        /// <summary>
        /// Per-type map of instance fields and properties used by GetMember, so reflection over a
        /// type's members happens once.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<string, MemberInfo>> typeMemberCache = new Dictionary<Type, Dictionary<string, MemberInfo>>();
        /// <summary>
        /// Resolved item names by id, including the "Item N" fallback, so LDB is queried at most
        /// once per id.
        /// </summary>
        private readonly Dictionary<int, string> itemNameCache = new Dictionary<int, string>();

        /// <summary>
        /// Owns the input-guard and galaxy-select patches; OnDestroy unpatches everything
        /// registered under its id.
        /// </summary>
        private Harmony inputHarmony;
        /// <summary>
        /// Overlay canvas whose transparent raycast-target image is sized to the window, so uGUI
        /// elements beneath the window do not receive pointer events.
        /// </summary>
        private GameObject inputBlockerCanvasObject;
        private Canvas inputBlockerCanvas;
        private GraphicRaycaster inputBlockerRaycaster;
        private Image inputBlockerImage;
        private RectTransform inputBlockerRect;
        /// <summary>
        /// Double buffer of window rectangles: OnGUI passes fill the collecting list, and
        /// BeginInputPass copies it to the published list on the first pass of a new frame, so the
        /// input postfix reads a complete set from the previous frame.
        /// </summary>
        private static readonly List<Rect> inputRectsCollecting = new List<Rect>(1);
        private static readonly List<Rect> inputRectsPublished = new List<Rect>(1);
        /// <summary>
        /// Frame numbers of the last publish and of the last cursor test; they hold each of these
        /// to once per frame.
        /// </summary>
        private static int inputRectPassFrame = -1;
        private static int inputStateFrame = -1;

        /// <summary>
        /// Runs before any OnGUI call: places the window, installs the Harmony patches and creates
        /// the hidden input blocker, so all of them exist before the window is first shown.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // On a 1920×1080 screen this gives a 1757.5×997.5 window at (81.25, 41.25); smaller
            // screens are clamped inside CenterRect.
            windowRect = CenterRect(DesignWidth * InitialWindowScale, DesignHeight * InitialWindowScale);
            InstallDspInputGuard();
            EnsureInputBlocker();
            Logger.LogInfo("Star System Explorer 2.5.6 loaded. Explorer supports live-game and Galaxy Select preview data while preserving the DSPCalculator-style input blockers.");
        }

        /// <summary>
        /// Undoes Awake: removes the patches, empties both rectangle buffers and clears
        /// inputCursorOver so game input is no longer claimed, then destroys the overlay.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (inputHarmony != null)
                    inputHarmony.UnpatchSelf();
            }
            catch
            {
                // Prevent input guard cleanup from blocking a normal plugin unload.
            }

            inputRectsCollecting.Clear();
            inputRectsPublished.Clear();
            inputCursorOver = false;
            DestroyInputBlocker();

            // Clears the static reference only while it still points to this instance, so a newer
            // instance is not unregistered.
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Patches the game's input-state update with a postfix and, when the galaxy-select starmap
        /// setter exists, patches that as well. A failure is logged, and the window still works
        /// without the input guard.
        /// </summary>
        private void InstallDspInputGuard()
        {
            try
            {
                inputHarmony = new Harmony("com.quavavex.starsystemexplorer.inputguard");

                inputHarmony.Patch(
                    original: AccessTools.Method(typeof(VFInput), "UpdateGameStates"),
                    prefix: null,
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(VFInputUpdateGameStatesPostfix)));

                // The starmap setter is looked up with a null check; if the first lookup fails
                // instead, Patch throws and the catch also skips this second patch.
                MethodInfo planetModelSelect = AccessTools.Method(typeof(UIGalaxySelect), "SetStarmapGalaxy");
                if (planetModelSelect != null)
                {
                    inputHarmony.Patch(
                        original: planetModelSelect,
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
        /// Runs after the galaxy-select starmap receives a galaxy and marks the cache stale, so the
        /// next context check rebuilds from the new preview. HarmonyAfter orders it after patches
        /// registered under that Harmony id.
        /// </summary>
        [HarmonyAfter("dsp.galactic-scale.2")]
        private static void UIGalaxySelectSetStarmapGalaxyPostfix()
        {
            Plugin instance = Instance;
            if (instance != null)
                instance.MarkPreviewGalaxyDirty();
        }
        /// <summary>
        /// Runs after the game updates its input flags each frame. When the window is visible and
        /// the cursor is over it, it sets the GUI flags so the game treats the mouse as being over
        /// UI.
        /// </summary>
        [HarmonyAfter("com.livinginstinkt.dsp.cruiseassistplus")]
        private static void VFInputUpdateGameStatesPostfix()
        {
            Plugin instance = Instance;

            // No instance or a hidden window leaves nothing to claim, and the flag is reset so a
            // stale true value cannot keep claiming input.
            if (instance == null || !instance.visible)
            {
                inputCursorOver = false;
                return;
            }

            UpdateInputCursorState();

            if (!inputCursorOver)
                return;

            VFInput.onGUI = true;

            // onGUIOperate is set when no button is held or when one was pressed this frame; a
            // button still held from a press made outside the window, such as a drag that sweeps
            // over it, is left to the game.
            bool mouseHeld = Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2);
            bool mousePressed = Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2);

            if (!mouseHeld || mousePressed)
                VFInput.onGUIOperate = true;

            // inScrollView is claimed together with onGUI whenever the cursor is over the window,
            // whatever the mouse buttons are doing.
            VFInput.inScrollView = true;
        }

        /// <summary>
        /// Creates the overlay once: a screen-space overlay canvas at sorting order 32767, the top
        /// of the 16-bit range, with one fully transparent image whose raycastTarget is on.
        /// UpdateInputBlocker positions and shows it.
        /// </summary>
        private void EnsureInputBlocker()
        {
            if (inputBlockerCanvasObject != null)
                return;

            inputBlockerCanvasObject = new GameObject("Star System Explorer - Input Blocker");
            DontDestroyOnLoad(inputBlockerCanvasObject);

            inputBlockerCanvas = inputBlockerCanvasObject.AddComponent<Canvas>();
            inputBlockerCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            inputBlockerCanvas.overrideSorting = true;
            inputBlockerCanvas.sortingOrder = 32767;

            // The GraphicRaycaster is what lets the event system hit the transparent image on this
            // canvas.
            inputBlockerRaycaster = inputBlockerCanvasObject.AddComponent<GraphicRaycaster>();

            GameObject rectObject = new GameObject("ExplorerWindowRaycastTarget");
            rectObject.transform.SetParent(inputBlockerCanvasObject.transform, false);

            inputBlockerRect = rectObject.AddComponent<RectTransform>();
            inputBlockerImage = rectObject.AddComponent<Image>();
            // Alpha 0 hides the image while raycastTarget keeps it receiving pointer raycasts.
            inputBlockerImage.color = new Color(1f, 1f, 1f, 0f);
            inputBlockerImage.raycastTarget = true;

            // Centred anchors and pivot make anchoredPosition the offset of the window centre from
            // the canvas centre, which UpdateInputBlocker computes.
            inputBlockerRect.anchorMin = new Vector2(0.5f, 0.5f);
            inputBlockerRect.anchorMax = new Vector2(0.5f, 0.5f);
            inputBlockerRect.pivot = new Vector2(0.5f, 0.5f);
            inputBlockerRect.localScale = Vector3.one;
            inputBlockerRect.anchoredPosition = Vector2.zero;
            inputBlockerRect.sizeDelta = Vector2.zero;

            // Starts inactive so it blocks nothing before the window is first opened.
            inputBlockerCanvasObject.SetActive(false);

            Logger.LogInfo("Created uGUI input blockers using GraphicRaycaster + transparent Image.raycastTarget=true.");
        }

        /// <summary>
        /// Keeps the overlay matched to windowRect: hidden while the window is hidden, otherwise
        /// centred on the window at the same size. Called from Update and again after each OnGUI
        /// window pass.
        /// </summary>
        private void UpdateInputBlocker()
        {
            if (inputBlockerCanvas == null || inputBlockerRect == null)
                return;

            if (!visible)
            {
                if (inputBlockerCanvasObject.activeSelf)
                    inputBlockerCanvasObject.SetActive(false);

                return;
            }

            // Overlay canvases need a null camera for the point conversion; other render modes use
            // the canvas camera.
            Camera cam = inputBlockerCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : inputBlockerCanvas.worldCamera;

            // IMGUI y grows downward while screen y grows upward, so y is flipped. Example:
            // Screen.height 1080 and a window at y 100 with height 500 give screen y 980 and 480,
            // centre 730.
            Vector2 guiMin = new Vector2(windowRect.x, Screen.height - windowRect.y);
            Vector2 guiMax = new Vector2(windowRect.x + windowRect.width, Screen.height - (windowRect.y + windowRect.height));
            Vector2 guiCenter = (guiMin + guiMax) * 0.5f;

            // If the centre cannot be converted into canvas space, the overlay keeps its previous
            // placement.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    inputBlockerCanvas.transform as RectTransform,
                    guiCenter,
                    cam,
                    out Vector2 localPoint))
            {
                return;
            }

            inputBlockerRect.anchoredPosition = localPoint;
            inputBlockerRect.sizeDelta = new Vector2(windowRect.width, windowRect.height);

            if (!inputBlockerCanvasObject.activeSelf)
                inputBlockerCanvasObject.SetActive(true);
        }

        /// <summary>
        /// Destroys the overlay root, which removes its child image too, and nulls each cached
        /// reference so EnsureInputBlocker would build a fresh one.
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
                    // Plugin is shutting down; the root-level blocker is already gone.
                }
            }

            inputBlockerCanvasObject = null;
            inputBlockerCanvas = null;
            inputBlockerRaycaster = null;
            inputBlockerImage = null;
            inputBlockerRect = null;
        }

        /// <summary>
        /// Called at the start of each visible OnGUI pass. The first pass of a new frame publishes
        /// what the previous frame collected; every pass then restarts collection, so each frame's
        /// collection ends up holding only its last pass's rectangles.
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
        /// Tests the mouse against the published rectangles once per frame. Input.mousePosition
        /// counts from the bottom-left, so y is flipped into the GUI space the rectangles use; with
        /// nothing published the cursor counts as outside.
        /// </summary>
        private static void UpdateInputCursorState()
        {
            int frame = Time.frameCount;

            if (frame == inputStateFrame)
                return;

            inputStateFrame = frame;

            if (inputRectsPublished.Count == 0)
            {
                inputCursorOver = false;
                return;
            }

            Vector3 mp = Input.mousePosition;
            Vector2 guiPoint = new Vector2(mp.x, Screen.height - mp.y);

            bool found = false;
            for (int i = 0; i < inputRectsPublished.Count; i++)
            {
                if (inputRectsPublished[i].Contains(guiPoint))
                {
                    found = true;
                    break;
                }
            }

            inputCursorOver = found;
        }

        /// <summary>
        /// Per-frame driver: handles the toggle key and keeps the overlay placed, then, while
        /// visible and not building, runs the context check every 0.5 s, the preview-scan poll
        /// every 0.25 s in Preview context, and a dirty-cache rebuild every 5 s.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(ToggleKey))
            {
                visible = !visible;
                if (visible)
                {
                    // Opening re-clamps the window in case the screen size changed while hidden,
                    // builds the cache if needed and picks up renames made while the window was
                    // closed.
                    windowRect = ClampRect(windowRect);
                    EnsureCache();
                    RefreshCachedNames();
                }
            }

            UpdateInputBlocker();

            // The timed work below touches the cache, so it needs a visible window and no build in
            // progress.
            if (!visible || building)
                return;

            double now = Time.realtimeSinceStartupAsDouble;
            if (now > nextContextCheck)
            {
                nextContextCheck = now + 0.5;
                RefreshActiveGalaxyContext();

                // Keep already-built data, including user-selected/collapsed star
                // groups, linked to the renamed runtime objects. Re-scanning every
                // planet for names is much lighter than rebuilding the whole cache.
                RefreshCachedNames();
            }

            if (currentContext == ExplorerContext.Preview && now > nextPreviewScanPoll)
            {
                nextPreviewScanPoll = now + 0.25;
                PollPreviewScans();
            }

            // The 5 s rebuild only applies once a cache exists; the first build comes from the
            // toggle, the context check or DrawWindow.
            if (!cacheBuilt)
                return;

            if (now > nextAutoRefresh)
            {
                nextAutoRefresh = now + 5.0;
                // The 0.5 s context check above also rebuilds whenever cacheDirty is set, so this
                // is a slower second path.
                if (cacheDirty)
                    EnsureCache();
            }
        }

        /// <summary>
        /// Drops the link to the cached galaxy so EnsureCache treats the next one as a new source,
        /// forgets pending scans from the old preview and scrolls to the top; the old rows stay
        /// until the rebuild replaces them.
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
        /// Unity calls this several times per frame, for layout, repaint and input events. Each
        /// visible pass registers the window rect for the input guard and draws the window; Escape
        /// closes it and uses the event so nothing else reacts.
        /// </summary>
        private void OnGUI()
        {
            if (!visible)
            {
                // Clearing while hidden means the first pass after reopening publishes an empty
                // set rather than an old window position.
                inputRectsCollecting.Clear();
                return;
            }

            EnsureStyles();
            BeginInputPass();
            RegisterInputRect(windowRect);

            Event e = Event.current;
            if (e != null && e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                visible = false;
                e.Use();
                return;
            }

            // GUI.Window returns the rect as moved by GUI.DragWindow inside DrawWindow; the clamp
            // keeps it on screen and the overlay is moved to match in the same pass.
            windowRect = GUI.Window(WindowId, windowRect, DrawWindow, GUIContent.none);
            windowRect = ClampRect(windowRect);
            UpdateInputBlocker();
        }

        /// <summary>
        /// Draws an L-shaped mark in each corner, each arm 13×3 px set 4 px in from the edges, as a
        /// hint for the resize band that HandleWindowResize tests.
        /// </summary>
        private void DrawResizeGrips()
        {
            GUI.color = new Color(0.62f, 0.66f, 0.72f, 0.78f);

            GUI.DrawTexture(new Rect(4f, 4f, 13f, 3f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(4f, 4f, 3f, 13f), Texture2D.whiteTexture);

            GUI.DrawTexture(new Rect(windowRect.width - 4f - 13f, 4f, 13f, 3f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(windowRect.width - 4f - 3f, 4f, 3f, 13f), Texture2D.whiteTexture);

            GUI.DrawTexture(new Rect(4f, windowRect.height - 4f - 3f, 13f, 3f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(4f, windowRect.height - 4f - 13f, 3f, 13f), Texture2D.whiteTexture);

            GUI.DrawTexture(new Rect(windowRect.width - 4f - 13f, windowRect.height - 4f - 3f, 13f, 3f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(windowRect.width - 4f - 3f, windowRect.height - 4f - 13f, 3f, 13f), Texture2D.whiteTexture);

            GUI.color = Color.white;
        }

        /// <summary>
        /// Runs inside the window, so mouse positions are window-local. A left press within
        /// ResizeGrip of any edge starts resizing those edges; each drag rebuilds the rect from the
        /// starting rect and the screen-space mouse delta; mouse up ends it.
        /// </summary>
        private void HandleWindowResize(Event e)
        {
            if (e == null)
                return;

            Vector2 mouse = e.mousePosition;

            // Start resize only when the click begins near a border.
            if (!resizing && e.type == EventType.MouseDown && e.button == 0)
            {
                // Near a corner two flags are set and both edges follow the mouse. Example: in a
                // 1000×600 window a press at (995, 595) sets right and bottom.
                bool left = mouse.x <= ResizeGrip;
                bool right = mouse.x >= windowRect.width - ResizeGrip;
                bool top = mouse.y <= ResizeGrip;
                bool bottom = mouse.y >= windowRect.height - ResizeGrip;

                if (left || right || top || bottom)
                {
                    resizing = true;
                    resizeLeft = left;
                    resizeRight = right;
                    resizeTop = top;
                    resizeBottom = bottom;

                    // GUI.MouseDown/MouseDrag use GUI-space coordinates. Convert
                    // to full-screen GUI coordinates so moving the window itself
                    // does not make the mouse delta feed back into the resize.
                    resizeStartMouse = GUIUtility.GUIToScreenPoint(mouse);
                    resizeStartRect = windowRect;

                    // Holding hotControl keeps drag and up events arriving while the mouse is
                    // outside the window.
                    GUIUtility.hotControl = WindowId;
                    e.Use();
                    return;
                }
            }

            if (resizing && e.type == EventType.MouseDrag && e.button == 0)
            {
                Vector2 mouse2 = GUIUtility.GUIToScreenPoint(mouse);
                Vector2 delta = mouse2 - resizeStartMouse;
                Rect r = resizeStartRect;

                // The left edge moves while the right edge stays put, with x capped so width never
                // drops below MinWindowWidth. Example: start x 100, width 1000 (xMax 1100), drag
                // +300: nextX 400 is capped to 200, giving x 200 and width 900.
                if (resizeLeft)
                {
                    float nextX = resizeStartRect.x + delta.x;
                    float maxX = resizeStartRect.xMax - MinWindowWidth;
                    nextX = Mathf.Min(nextX, maxX);

                    r.x = nextX;
                    r.width = resizeStartRect.xMax - nextX;
                }

                if (resizeRight)
                {
                    // The right edge changes only width, floored at MinWindowWidth.
                    r.width = Mathf.Max(MinWindowWidth, resizeStartRect.width + delta.x);
                }

                // The top edge works like the left one, keeping the bottom fixed and height at
                // least MinWindowHeight.
                if (resizeTop)
                {
                    float nextY = resizeStartRect.y + delta.y;
                    float maxY = resizeStartRect.yMax - MinWindowHeight;
                    nextY = Mathf.Min(nextY, maxY);

                    r.y = nextY;
                    r.height = resizeStartRect.yMax - nextY;
                }

                if (resizeBottom)
                {
                    r.height = Mathf.Max(MinWindowHeight, resizeStartRect.height + delta.y);
                }

                windowRect = ClampResizeRect(r);
                e.Use();
                return;
            }

            // rawType also catches a mouse-up released outside the window or already used by
            // another control, so a resize cannot stay stuck on.
            bool mouseUpWhileResizing = e.type == EventType.MouseUp ||
                                        (e.rawType == EventType.MouseUp && resizing);

            if (resizing && mouseUpWhileResizing)
            {
                resizing = false;
                resizeLeft = resizeRight = resizeTop = resizeBottom = false;
                GUIUtility.hotControl = 0;
                e.Use();
            }
        }

        /// <summary>
        /// Keeps a resized rect on screen: enforces the minimum size, trims any part past the left
        /// or top edge by shrinking, moves it back inside on the right and bottom, and caps the
        /// size at the screen. Example: x -50, width 1000 becomes x 0, width 950.
        /// </summary>
        private Rect ClampResizeRect(Rect r)
        {
            r.width = Mathf.Max(MinWindowWidth, r.width);
            r.height = Mathf.Max(MinWindowHeight, r.height);

            if (r.x < 0f)
            {
                r.width += r.x;
                r.x = 0f;
            }

            if (r.y < 0f)
            {
                r.height += r.y;
                r.y = 0f;
            }

            if (r.xMax > Screen.width)
                r.x = Mathf.Max(0f, Screen.width - r.width);

            if (r.yMax > Screen.height)
                r.y = Mathf.Max(0f, Screen.height - r.height);

            r.width = Mathf.Min(r.width, Screen.width);
            r.height = Mathf.Min(r.height, Screen.height);

            return r;
        }

        /// <summary>
        /// Builds every texture and style once, on the first visible OnGUI pass, because they are
        /// copied from GUI.skin, which Unity only allows inside OnGUI; later passes return at once
        /// because titleStyle is set.
        /// </summary>
        private void EnsureStyles()
        {
            if (titleStyle != null)
                return;

            panelTexture = MakeTexture(new Color(0.075f, 0.085f, 0.105f, 0.985f));
            panelAltTexture = MakeTexture(new Color(0.095f, 0.105f, 0.130f, 1f));
            borderTexture = MakeTexture(new Color(0.200f, 0.220f, 0.270f, 1f));
            accentTexture = MakeTexture(new Color(0.200f, 0.480f, 0.900f, 1f));
            selectedTexture = MakeTexture(new Color(0.140f, 0.230f, 0.380f, 1f));

            titleStyle = MakeStyle(GUI.skin.label, 23, "Bold", "MiddleLeft");
            windowTitleStyle = MakeStyle(GUI.skin.label, 19, "Bold", "MiddleLeft");
            // Header cells are copied from the button skin because they double as sort buttons.
            headerStyle = MakeStyle(GUI.skin.button, 16, "Bold", "MiddleLeft", new RectOffset(10, 8, 0, 0));
            cellStyle = MakeStyle(GUI.skin.label, 16, null, "MiddleLeft", new RectOffset(10, 8, 0, 0));
            // Cells clip and never wrap, so each value stays on one line inside its column;
            // resource text is wrapped beforehand by WrapResourceLines.
            cellStyle.clipping = TextClipping.Clip;
            cellStyle.wordWrap = false;
            rowAltStyle = new GUIStyle(cellStyle);
            smallStyle = MakeStyle(GUI.skin.label, 15, null, "MiddleLeft");
            sidebarSectionTitleStyle = MakeStyle(GUI.skin.label, 17, "Bold", "MiddleLeft");
            sectionStyle = new GUIStyle(GUI.skin.box)
            {
                padding = new RectOffset(8, 8, 6, 6)
            };
            toolbarButtonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 18,
                padding = new RectOffset(9, 9, 5, 5)
            };
            searchStyle = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 17,
                padding = new RectOffset(12, 12, 7, 7)
            };
            navStyle = MakeStyle(GUI.skin.label, 16, null, "MiddleLeft", new RectOffset(12, 8, 0, 0));
            navSelectedStyle = new GUIStyle(navStyle);
            // The selected nav style differs from the normal one only by bold text.
            SetStyleEnum(navSelectedStyle, "fontStyle", "Bold");
            statusStyle = MakeStyle(GUI.skin.label, 15, null, "MiddleLeft", new RectOffset(12, 8, 0, 0));
            locateStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 15,
                padding = new RectOffset(8, 8, 3, 3)
            };
            // The 30 px right padding keeps the selected text clear of the arrow label
            // DrawDropdown draws at the right edge of the button.
            filterButtonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(8, 30, 3, 3)
            };
            filterButtonStyle.clipping = TextClipping.Clip;
            filterDropdownItemStyle = MakeStyle(GUI.skin.label, 14, null, "MiddleLeft", new RectOffset(8, 8, 0, 0));
            filterDropdownArrowStyle = MakeStyle(GUI.skin.label, 14, "Bold", "MiddleCenter");
            closeButtonStyle = MakeStyle(GUI.skin.label, 22, null, "MiddleCenter");

            windowTitleStyle.wordWrap = false;
            windowTitleStyle.clipping = TextClipping.Clip;

            // A drawn magnifier: separated lens, strong blue stroke, diagonal
            // handle. No glyph/emoji, so the DSP/Mono font cannot drift it low.
            searchIconTexture = MakeSearchIconTexture();
        }

        /// <summary>
        /// Copies the source style, or starts blank when it is null, sets font size and optional
        /// padding, and applies font style and alignment by enum name through SetStyleEnum; a null
        /// or empty name keeps the copied value.
        /// </summary>
        private GUIStyle MakeStyle(GUIStyle source, int fontSize, string fontStyleName, string alignmentName, RectOffset padding = null)
        {
            GUIStyle s = source != null ? new GUIStyle(source) : new GUIStyle();
            s.fontSize = fontSize;
            if (padding != null)
                s.padding = padding;

            if (!string.IsNullOrEmpty(fontStyleName))
                SetStyleEnum(s, "fontStyle", fontStyleName);

            if (!string.IsNullOrEmpty(alignmentName))
                SetStyleEnum(s, "alignment", alignmentName);

            return s;
        }

        /// <summary>
        /// Sets an enum-typed public GUIStyle property from a name, ignoring case. A missing,
        /// read-only or non-enum property or an unknown name leaves the style as it was, because
        /// every exception is swallowed.
        /// </summary>
        private static void SetStyleEnum(GUIStyle style, string propertyName, string enumName)
        {
            if (style == null || string.IsNullOrEmpty(propertyName) || string.IsNullOrEmpty(enumName))
                return;

            try
            {
                PropertyInfo prop = typeof(GUIStyle).GetProperty(
                    propertyName,
                    BindingFlags.Public | BindingFlags.Instance);

                if (prop == null || !prop.CanWrite)
                    return;

                if (!prop.PropertyType.IsEnum)
                    return;

                object value = Enum.Parse(prop.PropertyType, enumName, true);
                prop.SetValue(style, value, null);
            }
            catch
            {
                // Keep control styling stable even if the Unity API layout changes.
            }
        }

        /// <summary>
        /// One-colour 1×1 texture that DrawTexture stretches over panels; HideAndDontSave keeps it
        /// out of the hierarchy, out of saving and out of unused-asset unloading.
        /// </summary>
        private Texture2D MakeTexture(Color color)
        {
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Rasterises the magnifier into a 64×46 texture with soft edges: each pixel's alpha is the
        /// larger of a ring coverage and a handle coverage, both linear ramps over 1.1 px. Texture
        /// rows count up from the bottom, so the lens centred at (19, 31) sits upper left and the
        /// handle runs down and to the right.
        /// </summary>
        private Texture2D MakeSearchIconTexture()
        {
            const int width = 64;
            const int height = 46;
            Texture2D icon = new Texture2D(width, height, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            Color[] pixels = new Color[width * height];
            Color clear = new Color(0f, 0f, 0f, 0f);
            Color blue = new Color(0.05f, 0.68f, 1f, 1f);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = clear;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Distance from the pixel centre to the lens centre. The ring is fully opaque
                    // within 1.75 of radius 10.5, from 8.75 to 12.25, and fades to transparent
                    // 2.85 away from it.
                    float lensDx = x + 0.5f - 19f;
                    float lensDy = y + 0.5f - 31f;
                    float radius = Mathf.Sqrt(lensDx * lensDx + lensDy * lensDy);
                    float ring = Mathf.Clamp01((2.85f - Mathf.Abs(radius - 10.5f)) / 1.1f);

                    // Handle starts outside the lens and extends toward the
                    // lower right.
                    float handleStartX = 26.5f;
                    float handleStartY = 23.5f;
                    float handleEndX = 40.5f;
                    float handleEndY = 9.5f;
                    float hx = handleEndX - handleStartX;
                    float hy = handleEndY - handleStartY;
                    float hlen = hx * hx + hy * hy;
                    // Projects the pixel onto the handle segment, clamped to its ends, to get the
                    // closest point: p = 0 at the start, 1 at the end. Within 1.8 px of that point
                    // the handle is opaque, fading to 0 at 2.9 px.
                    float p = ((x + 0.5f - handleStartX) * hx + (y + 0.5f - handleStartY) * hy) / hlen;
                    p = Mathf.Clamp01(p);
                    float hxOnSeg = handleStartX + p * hx;
                    float hyOnSeg = handleStartY + p * hy;
                    float handleDist = Mathf.Sqrt(Mathf.Pow(x + 0.5f - hxOnSeg, 2f) + Mathf.Pow(y + 0.5f - hyOnSeg, 2f));
                    float handle = Mathf.Clamp01((2.9f - handleDist) / 1.1f);
                    float alpha = Mathf.Max(ring, handle);
                    // Pixels with alpha 0 keep the cleared colour, leaving the background fully
                    // transparent.
                    if (alpha > 0f) pixels[y * width + x] = new Color(blue.r, blue.g, blue.b, alpha);
                }
            }

            icon.SetPixels(pixels);
            icon.Apply();
            return icon;
        }

        /// <summary>
        /// Window body callback. EnsureCache runs first so the table reflects the current galaxy,
        /// then the sections, border, grips and resize handling are drawn. GUI.DragWindow comes
        /// last, covering a 28 px strip from x 12 that ends 64 px before the right edge, just short
        /// of the close button at width - 62.
        /// </summary>
        private void DrawWindow(int id)
        {
            EnsureCache();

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
        /// Draws the title bar with its close button and the search row. A search change resets
        /// vertical scroll and sets sortingDirty, so DrawTable, which runs later in the same pass,
        /// re-filters at once.
        /// </summary>
        private void DrawTopBar()
        {
            GUI.DrawTexture(new Rect(0, 0, windowRect.width, 40), panelAltTexture);
            GUI.Label(new Rect(18, 0, windowRect.width - 36, 40), "Star System Explorer", new GUIStyle(windowTitleStyle) { alignment = TextAnchor.MiddleCenter });

            Rect close = new Rect(windowRect.width - 62f, 1f, 46f, 38f);
            Event ev = Event.current;
            if (ev != null && close.Contains(ev.mousePosition))
            {
                GUI.color = new Color(0.91f, 0.16f, 0.18f, 1f);
                GUI.DrawTexture(close, Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            // The button itself is invisible; the red hover fill is drawn before it and the X
            // label after it so the label shows above the fill.
            if (GUI.Button(close, GUIContent.none, GUIStyle.none))
                visible = false;

            GUI.Label(close, "X", closeButtonStyle);

            GUI.DrawTexture(new Rect(0, 40, windowRect.width, 50), panelTexture);

            float searchX = 64f;
            // The search box runs from x 64 to ResizeGrip px short of the right edge, at least 150
            // px wide; the icon fills the gap to its left.
            Rect searchRect = new Rect(searchX, 46, Mathf.Max(150, windowRect.width - searchX - ResizeGrip), 38);

            if (searchIconTexture != null)
                GUI.DrawTexture(new Rect(ResizeGrip, 43, 44, 44), searchIconTexture, ScaleMode.StretchToFill, true);

            const string searchControlName = "PlanetExplorerSearch";

            GUI.SetNextControlName(searchControlName);
            string nextSearch = GUI.TextField(searchRect, search ?? string.Empty, searchStyle);

            // Ordinal comparison, so a change in letter case alone also re-filters.
            if (!string.Equals(nextSearch, search, StringComparison.Ordinal))
            {
                search = nextSearch;
                sortingDirty = true;
                scroll.y = 0f;
            }

            GUI.color = new Color(0.2f, 0.22f, 0.27f, 1f);
            GUI.DrawTexture(new Rect(0, 39, windowRect.width, 1), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0, 89, windowRect.width, 1), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws navigation and the two filter dropdowns. The open popup is drawn after the
        /// controls under it so it appears on top, but IMGUI gives events to controls in drawing
        /// order, so those controls are disabled while the mouse is over the popup. A filter change
        /// rebuilds the visible rows immediately.
        /// </summary>
        private void DrawSidebar()
        {
            GUI.DrawTexture(new Rect(0, 90, SidebarWidth, windowRect.height - 120f), panelAltTexture);

            DrawSidebarSectionTitle("EXPLORE", 104);
            DrawNavItem(0, "All Star Systems", 134);
            DrawNavItem(1, "Stars", 176);
            DrawNavItem(2, "Planets", 218);

            DrawSidebarSectionTitle("FILTERS", 292);

            string oldType = filterPlanetType;
            string oldStarSystem = filterStarSystem;

            float filterX = 14f;

            // Popup drawing and outside-click handling below use these same
            // rectangles.
            Rect typeFilterRect = new Rect(filterX, 356f, 192f, 30f);
            Rect starSystemFilterRect = new Rect(filterX, 444f, 192f, 30f);

            // Outside clicks close the popup; clicks that landed in the list
            // are owned by that list.
            HandleSidebarDropdownOutsideClick(typeFilterRect, starSystemFilterRect);

            Event filterEvent = Event.current;
            bool popupClaimedMouse = false;
            if (openSidebarDropdown >= 0 && filterEvent != null)
            {
                Rect openAnchor = GetSidebarDropdownAnchor(openSidebarDropdown, typeFilterRect, starSystemFilterRect);
                string[] openOptions = GetSidebarDropdownOptions(openSidebarDropdown);
                // Uses the same popup rectangle as HandleSidebarDropdownOutsideClick and
                // DrawSidebarDropdownPopup, so all three agree on where the popup lies.
                popupClaimedMouse = GetSidebarDropdownPopupRect(openAnchor, openOptions == null ? 0 : openOptions.Length)
                    .Contains(filterEvent.mousePosition);
            }

            bool priorEnabled = GUI.enabled;
            if (popupClaimedMouse)
                GUI.enabled = false;

            // In the Stars view the type options come from star rows, so the label changes to
            // match.
            string typeLabel = navMode == 1 ? "Star type" : "Planet type";
            GUI.Label(new Rect(16, 326, 190, 20), typeLabel, smallStyle);
            filterPlanetType = DrawDropdown(typeFilterRect, filterPlanetType, GetPlanetTypeOptions(), 0);

            GUI.Label(new Rect(16, 414, 190, 20), "Star system", smallStyle);
            filterStarSystem = DrawDropdown(starSystemFilterRect, filterStarSystem, GetStarSystemOptions(), 1);

            Rect resetRect = new Rect(filterX, 502, 192, 30);
            if (GUI.Button(resetRect, "Reset filters", filterButtonStyle))
            {
                filterPlanetType = "All";
                filterStarSystem = "All";
                openSidebarDropdown = -1;
            }
            GUI.enabled = priorEnabled;

            DrawSidebarDropdownPopup(typeFilterRect, starSystemFilterRect);

            if (!string.Equals(oldType, filterPlanetType, StringComparison.Ordinal) ||
                !string.Equals(oldStarSystem, filterStarSystem, StringComparison.Ordinal))
            {
                sortingDirty = true;
                scroll.y = 0f;
                // Rebuilding here, before DrawMainContent, means the subtitle count drawn later in
                // this pass already reflects the new filters.
                RebuildVisibleRows();
            }
        }

        /// <summary>
        /// The underline follows the measured label width, at least 24 px, so it fits the text in
        /// whatever font the skin uses.
        /// </summary>
        private void DrawSidebarSectionTitle(string text, float y)
        {
            GUI.Label(new Rect(16, y, 190, 28), text, sidebarSectionTitleStyle);

            // Underline matches the measured label width.
            float labelWidth = Mathf.Ceil(sidebarSectionTitleStyle.CalcSize(new GUIContent(text)).x);
            GUI.color = new Color(0.72f, 0.75f, 0.80f, 0.95f);
            GUI.DrawTexture(new Rect(16, y + 25f, Mathf.Max(24f, labelWidth), 1.5f), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws one nav entry, highlighted when selected. Switching view resets the width cache,
        /// layout and scroll and sets sortingDirty, because each view has its own source list,
        /// column order and row set.
        /// </summary>
        private void DrawNavItem(int mode, string text, float y)
        {
            Rect r = new Rect(8, y, 204, 36);
            if (navMode == mode)
                GUI.DrawTexture(r, selectedTexture);

            if (GUI.Button(r, text, navMode == mode ? navSelectedStyle : navStyle))
            {
                // Manual widths follow visual order and only the Planets view puts Planet first,
                // so the first two are swapped only when entering or leaving that view. Example:
                // Star system 240, Planet 180 become Planet 180, Star system 240 in Planets.
                if (manualColumnWidths != null && manualColumnWidths.Length == 9 &&
                    (navMode == 2) != (mode == 2))
                {
                    float manualSwap = manualColumnWidths[0];
                    manualColumnWidths[0] = manualColumnWidths[1];
                    manualColumnWidths[1] = manualSwap;
                }

                navMode = mode;

                // Star System/Planet column order changes between All Star Systems
                // and Planets. Keep manual widths in each table's visual order,
                // then drop the width cache so that view recalculates and the
                // first two columns remain aligned under their headers.
                cachedColumnWidths = null;
                cachedColumnRowCount = -1;
                cachedColumnAreaWidth = -1;
                tableLayoutDirty = true;
                sortingDirty = true;
                scroll = Vector2.zero;
            }
        }

        /// <summary>
        /// The content area starts below the 90 px header, right of the sidebar, and ends above the
        /// 34 px status bar; the table fills the space below the title and subtitle.
        /// </summary>
        private void DrawMainContent()
        {
            float y = 90;
            float w = SidebarWidth;
            float h = windowRect.height - 34 - y;
            Rect area = new Rect(w, y, windowRect.width - w, h);

            GUI.DrawTexture(area, panelTexture);

            GUI.Label(new Rect(w + 18, 102, 500, 34), GetMainTitle(), titleStyle);
            GUI.Label(new Rect(w + 18, 138, 620, 24), GetMainSubtitle(), smallStyle);

            DrawTable(new Rect(w + 14, 168, area.width - 28, area.height - 180));
        }

        private string GetMainTitle()
        {
            if (navMode == 1) return "Stars";
            if (navMode == 2) return "Planets";
            return "All Star Systems";
        }

        /// <summary>
        /// Counts rows as of the last RebuildVisibleRows.
        /// </summary>
        private string GetMainSubtitle()
        {
            string query = string.IsNullOrEmpty(search) ? string.Empty : " matching search";
            return visibleRows.Count.ToString() + " items" + query;
        }

        /// <summary>
        /// Shows cached counts, then in Preview context the preview description followed by the
        /// status message, joined with "  |  " when both are present.
        /// </summary>
        private void DrawStatusBar()
        {
            Rect bar = new Rect(0, windowRect.height - 34, windowRect.width, 34);
            GUI.DrawTexture(bar, panelAltTexture);

            string text = lastRowCount.ToString() + " cached rows  |  " + cachedStarSystemCount.ToString() + " star systems";
            string extra = currentContext == ExplorerContext.Preview ? previewContextText : string.Empty;
            if (!string.IsNullOrEmpty(status))
                extra = string.IsNullOrEmpty(extra) ? status : extra + "  |  " + status;

            GUI.Label(new Rect(ResizeGrip, bar.y + 4f, 86f, 26f), "STATUS", statusStyle);
            GUI.Label(new Rect(98f, bar.y + 4f, 510f, 26f), text, statusStyle);
            if (!string.IsNullOrEmpty(extra))
                GUI.Label(new Rect(620f, bar.y + 4f, Mathf.Max(0f, windowRect.width - 632f), 26f), extra, statusStyle);
        }

        /// <summary>
        /// Draws the header and the virtualised body in a fixed order: rebuild visible rows if
        /// sorting is dirty, compute widths, handle divider drags, draw headers, then update the
        /// layout and draw the rows in view. The 18 px taken from the width leaves room for the
        /// vertical scrollbar.
        /// </summary>
        private void DrawTable(Rect area)
        {
            if (sortingDirty)
                RebuildVisibleRows();

            float[] widths = GetColumnWidths(area.width - 18f);

            bool planetMode = navMode == 2;
            // labels and keys are index-aligned with widths; index 8 is the action column, which
            // has neither a label nor a sort key.
            string[] labels = planetMode
                ? new string[] { "Planet", "Star system", "Type", "Ocean", "Solar", "Wind", "Distance", "Resources", string.Empty }
                : new string[] { "Star system", "Planet", "Type", "Ocean", "Solar", "Wind", "Distance", "Resources", string.Empty };
            string[] keys = planetMode
                ? new string[] { "Planet", "StarSystem", "Type", "Ocean", "Solar", "Wind", "Distance", "Resources", string.Empty }
                : new string[] { "StarSystem", "Planet", "Type", "Ocean", "Solar", "Wind", "Distance", "Resources", string.Empty };

            float headerHeight = 38f;
            float viewportWidth = Mathf.Max(1f, area.width - 18f);
            float contentWidth = Mathf.Max(viewportWidth, GetTotalColumnWidth(widths));

            GUI.DrawTexture(new Rect(area.x, area.y, area.width, headerHeight), panelAltTexture);

            // The header group is clipped to the viewport width and its content is shifted by
            // -scroll.x, so the headers scroll horizontally with the body.
            GUI.BeginGroup(new Rect(area.x, area.y, viewportWidth, headerHeight));
            Rect headerContent = new Rect(-scroll.x, 0f, contentWidth, headerHeight);

            // Handle drags before ordinary Button handling so a divider touch is
            // interpreted only as column-width dragging, not as a sort click.
            HandleColumnResizing(headerContent, headerHeight, widths);

            float hx = -scroll.x;
            for (int i = 0; i < labels.Length; i++)
            {
                if (i == 8)
                {
                    // Do not draw a button under the Action column. The row still
                    // reserves Locate/Rescan space and preserves its vertical lines.
                    GUI.Label(new Rect(hx, 0f, widths[i], headerHeight), string.Empty, headerStyle);
                    hx += widths[i];
                    continue;
                }

                DrawModernHeader(new Rect(hx, 0, widths[i], headerHeight), labels[i], keys[i]);
                hx += widths[i];
            }
            DrawColumnResizeHandleHints(headerContent, headerHeight, widths);
            GUI.EndGroup();

            // Recomputed because a divider drag in HandleColumnResizing writes into widths during
            // this pass.
            contentWidth = Mathf.Max(viewportWidth, GetTotalColumnWidth(widths));
            // Row heights depend on the Resources column width, so the layout is checked against
            // widths[7] on every pass.
            EnsureTableLayout(widths[7]);
            Rect scrollArea = new Rect(area.x, area.y + headerHeight, area.width, area.height - headerHeight);
            scroll = GUI.BeginScrollView(scrollArea, scroll, new Rect(0, 0, contentWidth, cachedTableContentHeight));

            // Draw only rows overlapping the viewport.
            int drawnRows = 0;
            // Clamped to 0 because no item starts above the top of the content.
            float visibleTop = Mathf.Max(0f, scroll.y - TableVirtualizationOverscan);
            float visibleBottom = scroll.y + scrollArea.height + TableVirtualizationOverscan;
            // Starts at the first item reaching visibleTop and stops at the first starting below
            // visibleBottom. Example: scroll.y 1000 in a 500 px viewport draws items between y 926
            // and 1574.
            for (int i = FindFirstVisibleTableLayoutItem(visibleTop); i < tableLayout.Count; i++)
            {
                TableLayoutItem item = tableLayout[i];
                if (item.Y > visibleBottom)
                    break;

                if (item.IsGroupHeader)
                {
                    bool priorCollapsed = item.Collapsed;
                    float y = item.Y;
                    // Headers are drawn at their layout Y; the ref y advance is discarded because
                    // positions come from the layout.
                    DrawStarGroupHeader(item.StarName, ref y, contentWidth, item.Collapsed, item.GroupCount);

                    // A click changed the layout. Stop before using stale range.
                    if (collapsedStarSystems.Contains(item.StarName) != priorCollapsed)
                    {
                        tableLayoutDirty = true;
                        break;
                    }

                    continue;
                }

                // Data rows beyond MaxVirtualizedRowsPerFrame are not drawn in this pass; group
                // headers do not count toward the cap.
                if (drawnRows >= MaxVirtualizedRowsPerFrame)
                    break;

                float currentY = item.Y;
                DrawModernRowAtY(item.Row, item.ResourceLines, ref currentY, item.Height, item.RowStripeIndex, widths, contentWidth);
                drawnRows++;
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Turns visibleRows into positioned items. In view 0 a group header is inserted whenever
        /// the star name changes, which relies on CompareRows keeping a star's rows together, and
        /// rows of collapsed groups are left out. Stripe indices count data rows only, so shading
        /// keeps alternating across headers.
        /// </summary>
        private void EnsureTableLayout(float resourceColumnWidth)
        {
            // Differences up to 0.5 px in the Resources width are ignored so rounding noise does
            // not trigger a rebuild.
            if (!tableLayoutDirty && Mathf.Abs(cachedLayoutResourceWidth - resourceColumnWidth) <= 0.5f)
                return;

            tableLayout.Clear();

            float y = 0f;
            int stripeIndex = 0;

            if (navMode == 0)
            {
                string currentGroup = null;
                bool currentGroupCollapsed = false;

                for (int i = 0; i < visibleRows.Count; i++)
                {
                    Row row = visibleRows[i];

                    if (!string.Equals(currentGroup, row.StarSystem, StringComparison.OrdinalIgnoreCase))
                    {
                        currentGroup = row.StarSystem;
                        currentGroupCollapsed = collapsedStarSystems.Contains(currentGroup);

                        // Counts come from RebuildVisibleRows; a missing entry leaves the count at
                        // 0.
                        visibleStarGroupCounts.TryGetValue(currentGroup ?? string.Empty, out int groupCount);

                        tableLayout.Add(TableLayoutItem.ForGroup(
                            y,
                            TableGroupHeaderHeight,
                            currentGroup,
                            currentGroupCollapsed,
                            groupCount));

                        y += TableGroupHeaderHeight;
                    }

                    if (currentGroupCollapsed)
                        continue;

                    float rowHeight = GetRowHeight(
                        row,
                        resourceColumnWidth,
                        out string[] resourceLines);

                    tableLayout.Add(TableLayoutItem.ForRow(
                        y,
                        rowHeight,
                        row,
                        stripeIndex++,
                        resourceLines));

                    y += rowHeight;
                }
            }
            else
            {
                for (int i = 0; i < visibleRows.Count; i++)
                {
                    Row row = visibleRows[i];
                    float rowHeight = GetRowHeight(
                        row,
                        resourceColumnWidth,
                        out string[] resourceLines);

                    tableLayout.Add(TableLayoutItem.ForRow(
                        y,
                        rowHeight,
                        row,
                        stripeIndex++,
                        resourceLines));

                    y += rowHeight;
                }
            }

            // Adds 4 px of bottom slack and never goes below 1, so the scroll view always has some
            // content height.
            cachedTableContentHeight = Mathf.Max(y + 4f, 1f);
            cachedLayoutResourceWidth = resourceColumnWidth;
            tableLayoutDirty = false;
        }

        /// <summary>
        /// Wraps the resource text to the column width minus 18 px, at least 40 px, and sizes the
        /// row from the line count. Example: 3 lines give max(37, 8 + 3×22) = 74; 1 line gives
        /// max(37, 30) = 37.
        /// </summary>
        private float GetRowHeight(Row row, float resourceColumnWidth, out string[] resourceLines)
        {
            resourceLines = WrapResourceLines(
                row == null ? string.Empty : row.Resources,
                Mathf.Max(40f, resourceColumnWidth - 18f));

            int wrapped = resourceLines == null || resourceLines.Length == 0
                ? 1
                : resourceLines.Length;

            return Mathf.Max(
                TableMinimumRowHeight,
                TableRowVerticalPadding + (wrapped * TableResourceLineHeight));
        }

        /// <summary>
        /// Relies on the layout being in increasing Y order. Example: items at Y 0, 30, 67 with
        /// heights 30, 37, 74 and visibleTop 50 return index 1, because 30 + 37 = 67 is not below
        /// 50.
        /// </summary>
        private int FindFirstVisibleTableLayoutItem(float visibleTop)
        {
            // Binary search the first item whose bottom edge is at or below
            // visibleTop. The loop then stops at the first item above visibleBottom.
            int low = 0;
            int high = tableLayout.Count;
            while (low < high)
            {
                int mid = low + ((high - low) >> 1);
                TableLayoutItem item = tableLayout[mid];
                if (item.Y + item.Height < visibleTop)
                    low = mid + 1;
                else
                    high = mid;
            }

            return low;
        }

        /// <summary>
        /// Returns cached widths when row count and rounded width match. Otherwise manual widths
        /// are clamped to the manual limits; without them each column is measured, clamped to the
        /// automatic limits, then grown or shrunk in priority order toward the available width.
        /// Index 8 is the action width.
        /// </summary>
        private float[] GetColumnWidths(float availableWidth)
        {
            int roundedWidth = Mathf.RoundToInt(availableWidth);
            if (cachedColumnWidths != null && cachedColumnRowCount == visibleRows.Count && cachedColumnAreaWidth == roundedWidth)
                return cachedColumnWidths;

            // InGame rows carry two buttons, Preview rows at most one and None rows none, so
            // InGame gets the wider column.
            float actionWidth = currentContext == ExplorerContext.InGame ? 178f : 88f;
            bool planetMode = navMode == 2;

            if (manualColumnWidths != null && manualColumnWidths.Length == 9)
            {
                float[] manualMinimums = GetManualColumnMinimumWidths(actionWidth);
                float[] manualMaximums = GetManualColumnMaximumWidths(actionWidth);
                if (planetMode)
                {
                    SwapFirstTwo(manualMinimums);
                    SwapFirstTwo(manualMaximums);
                }

                // The clamped copy is written back so a later drag starts from the clamped value
                // and slot 8 follows the current context's action width.
                float[] manual = (float[])manualColumnWidths.Clone();
                // Only columns 0–7 are clamped; the action column is assigned directly.
                for (int i = 0; i < 8; i++)
                    manual[i] = Mathf.Clamp(manual[i], manualMinimums[i], manualMaximums[i]);
                manual[8] = actionWidth;
                manualColumnWidths = (float[])manual.Clone();

                cachedColumnWidths = manual;
                cachedColumnRowCount = visibleRows.Count;
                cachedColumnAreaWidth = roundedWidth;
                return cachedColumnWidths;
            }

            float[] minimums = GetColumnMinimumWidths(actionWidth);
            float[] maximums = GetColumnMaximumWidths(actionWidth);

            if (planetMode)
            {
                // The sorted table shows Planet before Star System. Swap only
                // those two fixed slots while retaining the established grouped
                // table layout and its existing column order.
                SwapFirstTwo(minimums);
                SwapFirstTwo(maximums);
            }

            string[] labels = planetMode
                ? new string[] { "Planet", "Star system", "Type", "Ocean", "Solar", "Wind", "Distance", "Resources", string.Empty }
                : new string[] { "Star system", "Planet", "Type", "Ocean", "Solar", "Wind", "Distance", "Resources", string.Empty };

            float[] widths = new float[9];
            for (int i = 0; i < widths.Length; i++)
            {
                float preferred = i == 8
                    ? minimums[i]
                    : GetMeasuredColumnWidth(i, labels[i]);
                widths[i] = Mathf.Clamp(preferred, minimums[i], maximums[i]);
            }

            // Example of growing: a total of 1400 in 1500 px gives the 100 spare px to Resources
            // if it is below its maximum; only what Resources cannot take moves on to the next
            // column in the order.
            float total = GetTotalColumnWidth(widths);
            if (total < availableWidth)
            {
                // The viewport and header grow together. Prefer giving spare
                // horizontal space to star/planet names and resources first,
                // preventing Ocean from becoming the emergency elastic filler.
                float extra = availableWidth - total;
                // Spare space goes to Resources first, then the two name columns, then Distance,
                // each up to its maximum.
                int[] growOrder = { 7, 0, 1, 6 };
                for (int group = 0; group < growOrder.Length && extra > 0.5f; group++)
                {
                    int i = growOrder[group];
                    float capacity = maximums[i] - widths[i];
                    if (capacity <= 0.5f)
                        continue;

                    float assigned = Mathf.Min(capacity, extra);
                    widths[i] += assigned;
                    extra -= assigned;
                }

                // Space left after the grow order is added to columns 0–7 in steps of extra/7,
                // each capped at its maximum.
                if (extra > 0.5f)
                {
                    float filler = extra / 7f;
                    for (int i = 0; i < 8; i++)
                        widths[i] = Mathf.Min(maximums[i], widths[i] + filler);
                }
            }
            else if (total > availableWidth)
            {
                // Shrink the numerically compact columns before squeezing the
                // names needed for locating a target.
                float overflow = total - availableWidth;
                // Width is removed in this order down to each column's minimum; when every column
                // is at its minimum the table stays wider than the area and scrolls horizontally.
                int[] shrinkOrder = { 7, 1, 0, 6, 3, 2, 4, 5 };
                for (int group = 0; group < shrinkOrder.Length && overflow > 0.5f; group++)
                {
                    int i = shrinkOrder[group];
                    float capacity = widths[i] - minimums[i];
                    if (capacity <= 0.5f)
                        continue;

                    float assigned = Mathf.Min(capacity, overflow);
                    widths[i] -= assigned;
                    overflow -= assigned;
                }
            }

            cachedColumnWidths = widths;
            cachedColumnRowCount = visibleRows.Count;
            cachedColumnAreaWidth = roundedWidth;
            return widths;
        }

        private static void SwapFirstTwo(float[] values)
        {
            if (values == null || values.Length < 2)
                return;

            float swap = values[0];
            values[0] = values[1];
            values[1] = swap;
        }

        /// <summary>
        /// Automatic limits in star-first order (Star system, Planet, Type, Ocean, Solar, Wind,
        /// Distance, Resources, action); callers swap the first two for the Planets view.
        /// </summary>
        private static float[] GetColumnMinimumWidths(float actionWidth)
        {
            return new float[] { 150f, 145f, 90f, 92f, 76f, 76f, 92f, 320f, actionWidth };
        }

        private static float[] GetColumnMaximumWidths(float actionWidth)
        {
            return new float[] { 260f, 270f, 155f, 150f, 105f, 105f, 125f, 680f, actionWidth };
        }


        /// <summary>
        /// Same as the automatic minimums except Resources, which a divider drag may shrink to 180
        /// px.
        /// </summary>
        private static float[] GetManualColumnMinimumWidths(float actionWidth)
        {
            return new float[] { 150f, 145f, 90f, 92f, 76f, 76f, 92f, 180f, actionWidth };
        }

        private static float[] GetManualColumnMaximumWidths(float actionWidth)
        {
            // User-controlled divider drags may grow a text column beyond the
            // automatic measured maximum so longer star/planet names are not
            // clipped.
            return new float[] { 420f, 440f, 260f, 260f, 190f, 190f, 260f, 1600f, actionWidth };
        }

        /// <summary>
        /// Sums every width, the action column included; a null array gives 0.
        /// </summary>
        private static float GetTotalColumnWidth(float[] widths)
        {
            float total = 0f;
            if (widths != null)
                for (int i = 0; i < widths.Length; i++)
                    total += widths[i];
            return total;
        }

        /// <summary>
        /// Turns a left press within 6 px of a column's right edge, columns 0–7, into a drag that
        /// sets that width absolutely: start width plus mouse movement, clamped to manual limits.
        /// The first drag copies the current widths into manualColumnWidths, which switches
        /// GetColumnWidths to manual mode from then on.
        /// </summary>
        private void HandleColumnResizing(Rect area, float headerHeight, float[] widths)
        {
            Event e = Event.current;
            if (e == null || widths == null || widths.Length < 9)
                return;

            // Requested on every event so the id stays the same between the press and the later
            // drag and up events.
            int controlId = GUIUtility.GetControlID(ColumnResizeControlHint, FocusType.Passive);
            float x = area.x;

            if (e.type == EventType.MouseDown && e.button == 0)
            {
                for (int divider = 0; divider <= 7; divider++)
                {
                    x += widths[divider];
                    Rect dividerRect = new Rect(x - ColumnResizeHandleHalfWidth, area.y, ColumnResizeHandleHalfWidth * 2f, headerHeight);
                    if (!dividerRect.Contains(e.mousePosition))
                        continue;

                    if (manualColumnWidths == null || manualColumnWidths.Length != widths.Length)
                        manualColumnWidths = (float[])widths.Clone();

                    activeColumnDivider = divider;
                    columnResizeStartMouseX = e.mousePosition.x;
                    columnResizeStartLeftWidth = widths[divider];
                    GUIUtility.hotControl = controlId;
                    e.Use();
                    return;
                }
            }

            if (activeColumnDivider < 0 || GUIUtility.hotControl != controlId)
                return;

            if (e.type == EventType.MouseDrag)
            {
                int divider = activeColumnDivider;
                float actionWidth = currentContext == ExplorerContext.InGame ? 178f : 88f;
                float[] minimums = GetManualColumnMinimumWidths(actionWidth);
                float[] maximums = GetManualColumnMaximumWidths(actionWidth);
                if (navMode == 2)
                {
                    SwapFirstTwo(minimums);
                    SwapFirstTwo(maximums);
                }

                float delta = e.mousePosition.x - columnResizeStartMouseX;
                // Example: a 200 px column dragged 50 px right becomes 250, or its manual maximum
                // if lower; dragging 300 px left stops at its minimum.
                float assigned = Mathf.Clamp(columnResizeStartLeftWidth + delta, minimums[divider], maximums[divider]);

                manualColumnWidths[divider] = assigned;
                widths[divider] = assigned;
                // The cache is replaced with the dragged widths, and area width -1 makes the next
                // GetColumnWidths pass run the manual path again and clamp them.
                cachedColumnWidths = (float[])widths.Clone();
                cachedColumnRowCount = visibleRows.Count;
                cachedColumnAreaWidth = -1;
                // Only the Resources column affects wrapping, so only its divider forces a layout
                // rebuild.
                if (divider == 7)
                {
                    cachedLayoutResourceWidth = -1f;
                    tableLayoutDirty = true;
                }

                e.Use();
                return;
            }

            if (e.type == EventType.MouseUp && e.button == 0)
            {
                activeColumnDivider = -1;
                GUIUtility.hotControl = 0;
                e.Use();
            }
        }

        /// <summary>
        /// Draws each divider line with a small grip, brighter when hovered or being dragged; the x
        /// positions use the same running sum of widths as HandleColumnResizing.
        /// </summary>
        private void DrawColumnResizeHandleHints(Rect area, float headerHeight, float[] widths)
        {
            Event e = Event.current;
            if (e == null || widths == null)
                return;

            float x = area.x;
            for (int divider = 0; divider <= 7; divider++)
            {
                x += widths[divider];
                Rect dividerRect = new Rect(x - ColumnResizeHandleHalfWidth, area.y, ColumnResizeHandleHalfWidth * 2f, headerHeight);
                bool active = activeColumnDivider == divider || dividerRect.Contains(e.mousePosition);

                Color previous = GUI.color;
                GUI.color = active ? new Color(0.86f, 0.92f, 1f, 1f) : new Color(0.43f, 0.49f, 0.58f, 0.95f);
                GUI.DrawTexture(new Rect(x - 1f, area.y + 4f, 2f, headerHeight - 8f), Texture2D.whiteTexture);

                float symbolWidth = 8f;
                float symbolHeight = 18f;
                float symbolY = area.y + ((headerHeight - symbolHeight) * 0.5f);
                GUI.color = active ? new Color(0.66f, 0.76f, 0.91f, 1f) : new Color(0.28f, 0.33f, 0.4f, 1f);
                GUI.DrawTexture(new Rect(x - symbolWidth * 0.5f, symbolY, symbolWidth, symbolHeight), Texture2D.whiteTexture);
                GUI.color = active ? Color.white : new Color(0.7f, 0.76f, 0.84f, 0.95f);
                GUI.DrawTexture(new Rect(x - 1f, symbolY + 3f, 2f, symbolHeight - 6f), Texture2D.whiteTexture);
                GUI.color = previous;
            }
        }

        /// <summary>
        /// Widest of the header text and each visible cell in the column, plus 18 px padding. In
        /// the Planets view visual columns 0 and 1 read the Planet and Star system fields, so the
        /// index is swapped before reading. The loop covers every visible row, which the width
        /// cache keeps from repeating each frame.
        /// </summary>
        private float GetMeasuredColumnWidth(int column, string header)
        {
            float width = headerStyle != null ? headerStyle.CalcSize(new GUIContent(header)).x : 0f;
            if (cellStyle != null)
            {
                for (int i = 0; i < visibleRows.Count; i++)
                {
                    string value = GetColumnValue(visibleRows[i], navMode == 2
                        ? (column == 0 ? 1 : column == 1 ? 0 : column)
                        : column);
                    float valueWidth = cellStyle.CalcSize(new GUIContent(value ?? string.Empty)).x;
                    if (valueWidth > width)
                        width = valueWidth;
                }
            }

            return width + 18f;
        }

        /// <summary>
        /// Maps star-first column indices to row fields; index 8 or any other index gives an empty
        /// string.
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
            }

            return string.Empty;
        }

        /// <summary>
        /// Draws a full-width group bar; clicking the name area toggles the star in
        /// collapsedStarSystems, which DrawTable detects to rebuild the layout. Space is reserved
        /// at the right for buttons, 168 px InGame, 82 px Preview, none otherwise, and buttons
        /// appear only when the star object is known by name.
        /// </summary>
        private void DrawStarGroupHeader(string starName, ref float y, float totalWidth, bool collapsed, int count)
        {
            const float h = TableGroupHeaderHeight;
            GUI.DrawTexture(new Rect(0, y, totalWidth, h), selectedTexture);

            string prefix = collapsed ? ">" : "v";
            object starObject;
            starObjectsByName.TryGetValue(starName ?? string.Empty, out starObject);

            float actionReserve = currentContext == ExplorerContext.None
                ? 0f
                : currentContext == ExplorerContext.InGame ? 168f : 82f;
            // The toggle spans the bar minus the reserve, so it does not overlap the action
            // buttons.
            if (GUI.Button(new Rect(0, y, Mathf.Max(1f, totalWidth - actionReserve), h), prefix + "  " + starName + "   (" + count + ")", navSelectedStyle))
            {
                if (collapsed)
                    collapsedStarSystems.Remove(starName);
                else
                    collapsedStarSystems.Add(starName);
            }

            if (currentContext == ExplorerContext.Preview && starObject != null)
                DrawPreviewScanButton(new Rect(totalWidth - actionReserve + 3f, y + 3f, actionReserve - 6f, 24f), starObject, starName, true);
            else if (currentContext == ExplorerContext.InGame && starObject != null)
            {
                // Two equal buttons with a 4 px gap fill the reserve minus 3 px margins: (168 -
                // 10) / 2 = 79 px each.
                float buttonWidth = Mathf.Max(1f, (actionReserve - 6f - 4f) * 0.5f);
                float actionX = totalWidth - actionReserve + 3f;
                Rect locateRect = new Rect(actionX, y + 3f, buttonWidth, 24f);
                Rect rescanRect = new Rect(actionX + buttonWidth + 4f, y + 3f, buttonWidth, 24f);

                if (GUI.Button(locateRect, "Rescan", locateStyle))
                    RescanSystem(starName);

                if (GUI.Button(rescanRect, "Locate", locateStyle))
                    LocateStar(starName, starObject);
            }

            y += h;
        }

        /// <summary>
        /// Clicking the current sort column reverses direction; clicking another selects it
        /// ascending. Either way the table scrolls to the top and re-sorts on the next DrawTable.
        /// </summary>
        private void DrawModernHeader(Rect r, string text, string key)
        {
            string suffix = string.Equals(sortKey, key, StringComparison.Ordinal) ? (sortAscending ? "  ^" : "  v") : string.Empty;
            if (GUI.Button(r, text + suffix, headerStyle))
            {
                if (string.Equals(sortKey, key, StringComparison.Ordinal))
                    sortAscending = !sortAscending;
                else
                {
                    sortKey = key;
                    sortAscending = true;
                }

                scroll.y = 0;
                sortingDirty = true;
            }
        }

        /// <summary>
        /// Draws one row at its layout Y. Cells are rowHeight - 4 px tall, leaving a 4 px gap, and
        /// odd stripe indices get the alternate background. Buttons are centred vertically but at
        /// least 3 px down: a 74 px row has a 70 px cell, placing a 23 px button 23.5 px down.
        /// </summary>
        private void DrawModernRowAtY(Row row, string[] resourceLines, ref float y, float rowHeight, int index, float[] widths, float totalWidth)
        {
            float r = Mathf.Max(1f, rowHeight - 4f);

            if ((index & 1) == 1)
                GUI.DrawTexture(new Rect(0, y, totalWidth, r), panelAltTexture);

            float rowY = y;
            float cx = 0f;

            // In the Planets table, the Planet column comes before its Star system.
            if (navMode == 2)
            {
                DrawCell(new Rect(cx, rowY, widths[0], r), row.Planet);
                cx += widths[0];
                DrawCell(new Rect(cx, rowY, widths[1], r), row.StarSystem);
                cx += widths[1];
            }
            else
            {
                DrawCell(new Rect(cx, rowY, widths[0], r), row.StarSystem);
                cx += widths[0];
                DrawCell(new Rect(cx, rowY, widths[1], r), row.Planet);
                cx += widths[1];
            }

            DrawCell(new Rect(cx, rowY, widths[2], r), row.Type);
            cx += widths[2];

            DrawCell(new Rect(cx, rowY, widths[3], r), row.Ocean);
            cx += widths[3];
            DrawCell(new Rect(cx, rowY, widths[4], r), row.Solar);
            cx += widths[4];
            DrawCell(new Rect(cx, rowY, widths[5], r), row.Wind);
            cx += widths[5];
            DrawCell(new Rect(cx, rowY, widths[6], r), row.Distance);
            cx += widths[6];
            DrawResourceCell(new Rect(cx, rowY, widths[7], r), resourceLines);
            cx += widths[7];

            float buttonY = rowY + Mathf.Max(3f, (r - 23f) * 0.5f);
            Rect actionRect = new Rect(cx + 5f, buttonY, widths[8] - 10f, 23f);

            if (currentContext == ExplorerContext.Preview)
            {
                // A row without a planet is a star without planets, so the scan targets the star
                // and uses the star scan.
                object previewTarget = row.PlanetObject != null ? row.PlanetObject : row.StarObject;
                if (previewTarget != null)
                    DrawPreviewScanButton(actionRect, previewTarget, string.IsNullOrEmpty(row.Planet) ? row.StarSystem : row.Planet, row.PlanetObject == null);
            }
            else if (currentContext == ExplorerContext.InGame)
            {
                float buttonWidth = Mathf.Max(1f, (actionRect.width - 4f) * 0.5f);
                Rect locateRect = new Rect(actionRect.x, actionRect.y, buttonWidth, actionRect.height);
                Rect rescanRect = new Rect(actionRect.x + buttonWidth + 4f, actionRect.y, buttonWidth, actionRect.height);

                // Planet rows act on the planet; star-only rows act on the whole system.
                if (row.PlanetObject != null)
                {
                    if (GUI.Button(locateRect, "Rescan", locateStyle)) RescanPlanet(row);
                    if (GUI.Button(rescanRect, "Locate", locateStyle)) Locate(row);
                }
                else if (row.StarObject != null)
                {
                    if (GUI.Button(locateRect, "Rescan", locateStyle)) RescanSystem(row.StarSystem);
                    if (GUI.Button(rescanRect, "Locate", locateStyle)) LocateStar(row.StarSystem, row.StarObject);
                }
            }

            y += rowHeight;
        }

        private void DrawCell(Rect r, string text)
        {
            GUI.Label(r, text ?? "", cellStyle);
        }

        /// <summary>
        /// Draws the wrapped lines centred vertically inside a clipping group; try/finally keeps
        /// BeginGroup and EndGroup paired even if drawing throws.
        /// </summary>
        private void DrawResourceCell(Rect r, string[] lines)
        {
            string[] safeLines = lines == null || lines.Length == 0 ? new string[] { string.Empty } : lines;
            GUI.BeginGroup(r);
            try
            {
                float textHeight = safeLines.Length * TableResourceLineHeight;
                // Example: 3 lines (66 px) in a 70 px cell start 2 px down; when the lines are
                // taller than the cell they start at 0 and the overflow is clipped.
                float firstY = Mathf.Max(0f, (r.height - textHeight) * 0.5f);
                for (int i = 0; i < safeLines.Length; i++)
                {
                    GUI.Label(
                        new Rect(0f, firstY + (i * TableResourceLineHeight), r.width, TableResourceLineHeight),
                        safeLines[i] ?? string.Empty,
                        cellStyle);
                }
            }
            finally
            {
                GUI.EndGroup();
            }
        }

        /// <summary>
        /// Greedily packs the "  |  "-separated entries onto lines no wider than maxTextWidth as
        /// measured with cellStyle. Entries are never split, so one wider than the limit gets its
        /// own line and is clipped when drawn. Empty text, text without separators or a missing
        /// style stays a single line.
        /// </summary>
        private string[] WrapResourceLines(string value, float maxTextWidth)
        {
            string text = value ?? string.Empty;
            if (string.IsNullOrEmpty(text) || cellStyle == null)
                return new string[] { text };

            string[] parts = text.Split(new string[] { "  |  " }, StringSplitOptions.None);
            if (parts.Length <= 1)
                return new string[] { text };

            List<string> lines = new List<string>(Mathf.Max(1, parts.Length / 2));
            string current = string.Empty;

            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i] ?? string.Empty;
                string candidate = string.IsNullOrEmpty(current) ? part : current + "  |  " + part;

                // Example: with a 300 px limit and entries "Iron: 1.5M", "Copper: 820K", "Coal:
                // 2M", Coal starts a new line if adding it to the first two would measure over 300
                // px.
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
                lines.Add(current);

            return lines.ToArray();
        }

        /// <summary>
        /// Draws a dropdown button and returns the value to keep. A current value not among the
        /// options, such as a star filter from another galaxy, becomes the first option, "All" in
        /// both lists. A click toggles this dropdown's popup and resets its scroll; choices are
        /// applied in DrawSidebarDropdownPopup.
        /// </summary>
        private string DrawDropdown(Rect rect, string current, string[] options, int dropdownId)
        {
            if (options == null || options.Length == 0)
                return current;

            if (Array.IndexOf(options, current) < 0)
                current = options[0];

            if (GUI.Button(rect, current, filterButtonStyle))
            {
                openSidebarDropdown = openSidebarDropdown == dropdownId ? -1 : dropdownId;
                sidebarDropdownScroll = Vector2.zero;
            }

            GUI.Label(new Rect(rect.xMax - 27f, rect.y, 24f, rect.height), "v", filterDropdownArrowStyle);

            return current;
        }

        /// <summary>
        /// On a left press while a popup is open, closes it unless the press lands on its anchor
        /// button or on the popup; anchor presses are left to the button, which toggles the popup
        /// itself.
        /// </summary>
        private void HandleSidebarDropdownOutsideClick(Rect typeRect, Rect starRect)
        {
            if (openSidebarDropdown < 0)
                return;

            Event e = Event.current;
            if (e == null || e.type != EventType.MouseDown || e.button != 0)
                return;

            Rect anchor = GetSidebarDropdownAnchor(openSidebarDropdown, typeRect, starRect);
            string[] options = GetSidebarDropdownOptions(openSidebarDropdown);
            Rect popup = GetSidebarDropdownPopupRect(anchor, options == null ? 0 : options.Length);

            if (!anchor.Contains(e.mousePosition) && !popup.Contains(e.mousePosition))
                openSidebarDropdown = -1;
        }

        /// <summary>
        /// Draws the open popup as a bordered scroll list of 28 px rows. Choosing an item stores it
        /// through SetSidebarDropdownCurrent and closes the popup, and DrawSidebar's before/after
        /// comparison then rebuilds the rows. An empty option list closes the popup.
        /// </summary>
        private void DrawSidebarDropdownPopup(Rect typeRect, Rect starRect)
        {
            if (openSidebarDropdown < 0)
                return;

            string[] options = GetSidebarDropdownOptions(openSidebarDropdown);
            if (options == null || options.Length == 0)
            {
                openSidebarDropdown = -1;
                return;
            }

            Rect anchor = GetSidebarDropdownAnchor(openSidebarDropdown, typeRect, starRect);
            Rect popup = GetSidebarDropdownPopupRect(anchor, options.Length);

            GUI.DrawTexture(popup, panelTexture);
            GUI.color = new Color(0.34f, 0.38f, 0.46f, 1f);
            GUI.DrawTexture(new Rect(popup.x, popup.y, popup.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(popup.x, popup.yMax - 1f, popup.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(popup.x, popup.y, 1f, popup.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(popup.xMax - 1f, popup.y, 1f, popup.height), Texture2D.whiteTexture);
            GUI.color = Color.white;

            GUI.BeginGroup(popup);
            float innerHeight = Mathf.Max(28f, options.Length * 28f);
            Rect inner = new Rect(2f, 2f, popup.width - 4f, popup.height - 4f);
            bool scrollable = innerHeight > inner.height;
            // When the list scrolls, 18 px are left for the vertical scrollbar.
            float rowWidth = Mathf.Max(40f, inner.width - (scrollable ? 18f : 2f));
            sidebarDropdownScroll = GUI.BeginScrollView(
                inner,
                sidebarDropdownScroll,
                new Rect(0f, 0f, rowWidth, innerHeight),
                false,
                scrollable);

            string current = GetSidebarDropdownCurrent(openSidebarDropdown);
            Event e = Event.current;
            for (int i = 0; i < options.Length; i++)
            {
                Rect itemRect = new Rect(0f, i * 28f, rowWidth, 28f);
                bool selected = string.Equals(options[i], current, StringComparison.Ordinal);
                bool hover = e != null && itemRect.Contains(e.mousePosition);

                if (selected)
                    GUI.DrawTexture(itemRect, selectedTexture);
                else if (hover)
                {
                    // The hover tint communicates mouse focus only.
                    GUI.color = new Color(0.22f, 0.28f, 0.38f, 1f);
                    GUI.DrawTexture(itemRect, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }

                // An invisible button takes the click and the label is drawn over it afterwards,
                // so highlight, click area and text share one rect.
                if (GUI.Button(itemRect, GUIContent.none, GUIStyle.none))
                {
                    SetSidebarDropdownCurrent(openSidebarDropdown, options[i]);
                    openSidebarDropdown = -1;
                }

                GUI.Label(itemRect, options[i], filterDropdownItemStyle);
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
                filterPlanetType = value;
            else
                filterStarSystem = value;
        }

        /// <summary>
        /// Height is the list height plus 4, capped at 228 px (eight rows). It opens below the
        /// anchor if it fits above the status bar, else above if that stays below the 92 px header,
        /// else it is pinned low. Example: star filter (444–474), 700 px window, 10 options: 188 px
        /// below is too little, so it opens at 444 - 228 - 2 = 214.
        /// </summary>
        private Rect GetSidebarDropdownPopupRect(Rect anchor, int optionCount)
        {
            float desired = Mathf.Max(28f, optionCount * 28f);
            float popupHeight = Mathf.Min(228f, desired + 4f);
            float headerBottom = 92f;
            float spaceBelow = (windowRect.height - 38f) - anchor.yMax;
            float topAbove = anchor.y - popupHeight - 2f;
            float emergencyTop = Mathf.Max(headerBottom, windowRect.height - 38f - popupHeight);
            float y = spaceBelow >= popupHeight + 2f
                ? anchor.yMax + 2f
                : topAbove >= headerBottom
                    ? topAbove
                    : emergencyTop;
            return new Rect(anchor.x, y, anchor.width, popupHeight);
        }

        /// <summary>
        /// Distinct non-empty types sorted case-insensitively after "All". The Stars view lists
        /// star types; other views list the types in allRows, which include star rows of stars
        /// without planets.
        /// </summary>
        private string[] GetPlanetTypeOptions()
        {
            SortedSet<string> values = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            List<Row> source = navMode == 1 ? allStarRows : allRows;
            for (int i = 0; i < source.Count; i++)
            {
                string value = source[i].Type;
                if (!string.IsNullOrEmpty(value))
                    values.Add(value);
            }

            List<string> options = new List<string>() { "All" };
            options.AddRange(values);
            return options.ToArray();
        }

        /// <summary>
        /// Distinct star names from allRows after "All"; a star appears through its planet rows or
        /// through its own row when it has no planets.
        /// </summary>
        private string[] GetStarSystemOptions()
        {
            SortedSet<string> values = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < allRows.Count; i++)
            {
                string value = allRows[i].StarSystem;
                if (!string.IsNullOrEmpty(value))
                    values.Add(value);
            }

            List<string> options = new List<string>() { "All" };
            options.AddRange(values);
            return options.ToArray();
        }

        /// <summary>
        /// Rebuilds the row cache when forced, when none exists, when marked dirty, or when the
        /// galaxy or context differs from the cached one by reference. On success the flags are
        /// reset and sortingDirty refreshes the table; a failure shows in the status bar and leaves
        /// cacheBuilt and cacheDirty unchanged.
        /// </summary>
        private void EnsureCache(bool force = false)
        {
            if (building)
                return;

            object galaxy;
            ExplorerContext context;
            if (!TryGetActiveGalaxy(out galaxy, out context))
            {
                // With no galaxy the existing rows stay and only the status text changes;
                // RefreshActiveGalaxyContext is what clears them.
                status = "Waiting for game or Galaxy Select data...";
                return;
            }

            bool sourceChanged = context != currentContext || !ReferenceEquals(galaxy, cachedGalaxySource);
            if (!force && cacheBuilt && !cacheDirty && !sourceChanged)
                return;

            building = true;
            try
            {
                currentContext = context;
                BuildCache(galaxy, context);
                cachedGalaxySource = galaxy;
                cacheBuilt = true;
                cacheDirty = false;
                sortingDirty = true;
                status = string.Empty;
                if (context == ExplorerContext.Preview)
                    UpdatePreviewContextText(galaxy);
                else
                    previewContextText = string.Empty;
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
        /// Reads the galaxy's stars through reflection into rows. A first pass finds the birth star
        /// so the second pass can give each row its distance from it. A star with no planets, or no
        /// readable planet list, adds its star row to allRows so it still appears in the All Star
        /// Systems view.
        /// </summary>
        private void BuildCache(object galaxy, ExplorerContext context)
        {
            allRows.Clear();
            allStarRows.Clear();
            starObjectsByName.Clear();

            IEnumerable stars = GetMember(galaxy, "stars") as IEnumerable;
            // Throwing here lets EnsureCache report the failure in the status bar.
            if (stars == null)
                throw new InvalidOperationException("Active galaxy stars were not available.");

            // If no star has this id, birthStar stays null and every distance is 0.
            int birthStarId = GetInt(galaxy, "birthStarId");
            object birthStar = null;

            foreach (object star in stars)
            {
                if (star == null)
                    continue;

                if (GetInt(star, "id") == birthStarId)
                {
                    birthStar = star;
                    break;
                }
            }

            foreach (object star in stars)
            {
                if (star == null)
                    continue;

                string starName = GetString(star, "displayName", "name") ?? "Star";
                float distance = CalculateStarDistance(star, birthStar);
                Row starRow = BuildStarRow(star, starName, distance);
                allStarRows.Add(starRow);
                // Stars sharing a name overwrite earlier entries, so group-header buttons act on
                // the last one.
                starObjectsByName[starName] = star;

                IEnumerable planets = GetMember(star, "planets") as IEnumerable;
                if (planets == null)
                {
                    allRows.Add(starRow);
                    continue;
                }

                bool hasPlanet = false;
                foreach (object planet in planets)
                {
                    if (planet == null)
                        continue;

                    hasPlanet = true;
                    allRows.Add(BuildPlanetRow(star, starName, planet, context, distance));
                }

                if (!hasPlanet)
                    allRows.Add(starRow);
            }

            lastRowCount = allRows.Count;
            cachedStarSystemCount = allStarRows.Count;
        }

        /// <summary>
        /// Star rows have no planet; Type falls back to "Star", Solar shows the star's luminosity
        /// as a percentage, and the fixed Resources text "Star system" is what search and sort see.
        /// </summary>
        private Row BuildStarRow(object star, string starName, float distanceToBirth)
        {
            return new Row
            {
                StarSystem = starName,
                Planet = "",
                Type = EnumOrString(star, "type", "starType") ?? "Star",
                Ocean = "",
                Solar = FormatPercent(GetFloat(star, "luminosity", "solarEnergyLossRate")),
                Wind = "",
                Distance = FormatDistance(distanceToBirth),
                Resources = "Star system",
                StarObject = star,
                HasResources = false,
                ResourcesKnown = true
            };
        }

        /// <summary>
        /// In Preview context a planet is summarised only once its scanned flag is true and shows
        /// "Not scanned" until then; in game every planet is summarised. HasResources is false for
        /// "None" and for unscanned planets.
        /// </summary>
        private Row BuildPlanetRow(object star, string starName, object planet, ExplorerContext context, float distanceToBirth)
        {
            string planetName = GetString(planet, "displayName", "name") ?? "Planet";
            bool planetScanned = context != ExplorerContext.Preview || GetBool(planet, "scanned");
            string resources = planetScanned ? BuildResourceSummary(planet) : "Not scanned";

            Row row = new Row
            {
                StarSystem = starName,
                Planet = planetName,
                Type = EnumOrString(planet, "type", "planetType") ?? "Planet",
                Ocean = GetOceanName(planet),
                Solar = FormatPercent(GetFloat(planet, "luminosity", "solarEnergyLossRate", "sunlight")),
                Wind = FormatPercent(GetFloat(planet, "windStrength", "wind", "windPower")),
                Distance = FormatDistance(distanceToBirth),
                Resources = resources,
                StarObject = star,
                PlanetObject = planet,
                HasResources = planetScanned && !string.Equals(resources, "None", StringComparison.OrdinalIgnoreCase),
                ResourcesKnown = planetScanned
            };

            // When the planet has no positive solar value, the star's luminosity is shown instead.
            if (string.IsNullOrEmpty(row.Solar) || row.Solar == "-")
                row.Solar = FormatPercent(GetFloat(star, "luminosity"));

            return row;
        }

        /// <summary>
        /// Distance between a star and the birth star; 0 when either is missing, for the birth star
        /// itself, when neither position member can be read, or on any exception. position is used
        /// as read, while uPosition is scaled down.
        /// </summary>
        private static float CalculateStarDistance(object star, object birthStar)
        {
            if (star == null || birthStar == null)
                return 0f;

            try
            {
                object p1 = GetMemberUncached(star, "position");
                object p2 = GetMemberUncached(birthStar, "position");
                if (p1 != null && p2 != null)
                {
                    double dx = GetDouble(p1, "x") - GetDouble(p2, "x");
                    double dy = GetDouble(p1, "y") - GetDouble(p2, "y");
                    double dz = GetDouble(p1, "z") - GetDouble(p2, "z");
                    return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
                }

                object u1 = GetMemberUncached(star, "uPosition");
                object u2 = GetMemberUncached(birthStar, "uPosition");
                if (u1 != null && u2 != null)
                {
                    double dx = GetDouble(u1, "x") - GetDouble(u2, "x");
                    double dy = GetDouble(u1, "y") - GetDouble(u2, "y");
                    double dz = GetDouble(u1, "z") - GetDouble(u2, "z");
                    // uPosition uses 2.4e6 units per light year.
                    return (float)(Math.Sqrt(dx * dx + dy * dy + dz * dz) / 2.4e6);
                }
            }
            catch
            {
            }

            return 0f;
        }

        /// <summary>
        /// Uses an oceanType member when present; otherwise resolves waterItemId through
        /// ResolveItemName, where 0 or below means "None".
        /// </summary>
        private string GetOceanName(object planet)
        {
            string direct = EnumOrString(planet, "oceanType", "Ocean");
            if (!string.IsNullOrEmpty(direct))
                return direct;

            int waterId = GetInt(planet, "waterItemId");
            if (waterId <= 0)
                return "None";

            return ResolveItemName(waterId);
        }

        /// <summary>
        /// Resolves an item id to a name: a built-in English name first, then LDB.items.Select(id)
        /// found by reflection, then NormalizeEnglishItemName, and finally "Item " plus the id. The
        /// result, fallback included, is cached per id, so later lookups for that id never query
        /// LDB again.
        /// </summary>
        private string ResolveItemName(int itemId)
        {
            if (itemId <= 0)
                return "None";

            if (itemNameCache.TryGetValue(itemId, out string cached))
                return cached;

            string name = GetKnownEnglishItemName(itemId);
            if (string.IsNullOrEmpty(name))
            {
                try
                {
                    Type ldb = FindType("LDB");
                    object items = GetStaticMember(ldb, "items");
                    if (items != null)
                    {
                        // Takes the first one-parameter Select method found on the items object's
                        // type.
                        MethodInfo select = FindMethod(items.GetType(), "Select", 1);
                        object item = select != null ? select.Invoke(items, new object[] { itemId }) : null;
                        name = GetString(item, "Name", "name", "displayName");
                    }
                }
                catch
                {
                }
            }

            // Prefer English names for known items before falling back to
            // another language supplied by LDB.
            name = NormalizeEnglishItemName(itemId, name);

            if (string.IsNullOrEmpty(name))
                name = "Item " + itemId.ToString(CultureInfo.InvariantCulture);

            itemNameCache[itemId] = name;
            return name;
        }

        /// <summary>
        /// Fixed English names for five ids; any other id returns null so callers fall through to
        /// LDB.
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
        /// A known id always wins; otherwise a few exact, trimmed localised names are replaced by
        /// the English names listed, and any other name is returned unchanged. Callers pass id 0 to
        /// use only the name mapping.
        /// </summary>
        private static string NormalizeEnglishItemName(int itemId, string name)
        {
            string known = GetKnownEnglishItemName(itemId);
            if (!string.IsNullOrEmpty(known))
                return known;

            if (string.IsNullOrEmpty(name))
                return name;

            switch (name.Trim())
            {
                case "可燃冰": return "Fire Ice";
                case "氢": case "氢气": return "Hydrogen";
                case "重氢": return "Deuterium";
                case "水": return "Water";
                case "硫酸": return "Sulfuric Acid";
                default: return name;
            }
        }

        /// <summary>
        /// Vein amounts are summed per type from vein groups, or from the veinAmounts array when
        /// groups give nothing; then one entry per type in ResourceVeinTypes order, skipping empty
        /// types, followed by gases. Entries are joined with "  |  ", which WrapResourceLines
        /// splits on; nothing found gives "None". Example: "Iron: 1.5M  |  Coal: 820K".
        /// </summary>
        private string BuildResourceSummary(object planet)
        {
            Dictionary<int, double> counts = new Dictionary<int, double>();

            object amounts = GetMember(planet, "veinAmounts");
            object groups = GetMember(planet, "runtimeVeinGroups", "veinGroups");

            AccumulateVeinGroups(groups, counts);
            // The array is only a fallback, so amounts present in both sources are not counted
            // twice.
            if (counts.Count == 0)
                AccumulateVeinArray(amounts, counts, false);

            List<string> parts = new List<string>(18);

            // Types outside ResourceVeinTypes are counted but never listed.
            for (int i = 0; i < ResourceVeinTypes.Length; i++)
            {
                int type = ResourceVeinTypes[i];
                double value;
                if (!counts.TryGetValue(type, out value) || value <= 0)
                    continue;

                string name = ResourceNames[i];
                if (showVeinAmount)
                    parts.Add(name + ": " + FormatLarge(value));
                else
                    parts.Add(name);
            }

            string gas = GetGasSummary(planet);
            if (!string.IsNullOrEmpty(gas))
                parts.Add(gas);

            return parts.Count == 0 ? "None" : String.Join("  |  ", parts.ToArray());
        }

        /// <summary>
        /// Adds amounts from an array whose elements are either objects with type and amount
        /// members or bare numbers indexed by type. For a bare number the member reads give 0, so
        /// the value becomes the amount and the index the type: veinAmounts[1] = 1500000 adds 1.5M
        /// to type 1.
        /// </summary>
        private void AccumulateVeinArray(object value, Dictionary<int, double> counts, bool preferCount)
        {
            Array array = value as Array;
            if (array == null)
                return;

            for (int i = 0; i < array.Length; i++)
            {
                object item = array.GetValue(i);
                if (item == null)
                    continue;

                int type = GetInt(item, "type", "veinType", "id");
                double amount = GetDouble(item, "amount", "count", "miningCount", "totalAmount");

                if (amount <= 0)
                {
                    // Some builds store veinAmounts indexed by type. If this element is already numeric,
                    // treat it as the amount for its index.
                    if (IsNumeric(item))
                    {
                        try { amount = Convert.ToDouble(item, CultureInfo.InvariantCulture); }
                        catch { }
                    }
                }

                // The index is used as the type only for the first 32 elements; a later element
                // without a type keeps type 0 or below.
                if (type <= 0 && i < 32)
                    type = i;

                if (amount <= 0)
                    continue;

                AddCount(counts, type, amount);
            }
        }

        /// <summary>
        /// Adds amounts from enumerable vein groups; groups without a positive type and amount are
        /// skipped, and several groups of one type add up.
        /// </summary>
        private void AccumulateVeinGroups(object value, Dictionary<int, double> counts)
        {
            IEnumerable groups = value as IEnumerable;
            if (groups == null)
                return;

            foreach (object group in groups)
            {
                if (group == null)
                    continue;

                int type = GetInt(group, "type", "veinType", "id");
                double amount = GetDouble(group, "amount", "count", "miningCount", "totalAmount");

                if (type <= 0 || amount <= 0)
                    continue;

                AddCount(counts, type, amount);
            }
        }

        /// <summary>
        /// Lists gas outputs as "name: rate/s". Parallel item-id and speed arrays are paired up to
        /// the shorter length, skipping entries that fail conversion or are not positive. Without
        /// both arrays, gas items are read as objects with a name (or type or id) and a speed
        /// member.
        /// </summary>
        private string GetGasSummary(object planet)
        {
            object gasItems = GetMember(planet, "GasItems", "gasItems");
            object gasSpeeds = GetMember(planet, "GasSpeeds", "gasSpeeds");

            List<string> parts = new List<string>(4);

            Array items = gasItems as Array;
            Array speeds = gasSpeeds as Array;
            if (items != null && speeds != null)
            {
                int count = Math.Min(items.Length, speeds.Length);
                for (int i = 0; i < count; i++)
                {
                    int itemId;
                    try { itemId = Convert.ToInt32(items.GetValue(i), CultureInfo.InvariantCulture); }
                    catch { continue; }

                    double speed;
                    try { speed = Convert.ToDouble(speeds.GetValue(i), CultureInfo.InvariantCulture); }
                    catch { continue; }

                    if (itemId <= 0 || speed <= 0)
                        continue;

                    string gasName = ResolveItemName(itemId);
                    parts.Add(showVeinAmount ? gasName + ": " + FormatLarge(speed) + "/s" : gasName);
                }

                // When both arrays exist the object-based path is not tried, even if no entry
                // qualified.
                return parts.Count == 0 ? string.Empty : String.Join("  |  ", parts.ToArray());
            }

            IEnumerable values = gasItems as IEnumerable;
            if (values == null)
                return string.Empty;

            foreach (object g in values)
            {
                if (g == null)
                    continue;

                string name = GetString(g, "Name", "name", "displayName");
                if (string.IsNullOrEmpty(name))
                    name = EnumOrString(g, "type", "id");
                name = NormalizeEnglishItemName(0, name);

                double amount = GetDouble(g, "speed", "gasSpeed", "value", "amount");
                if (string.IsNullOrEmpty(name) || amount <= 0)
                    continue;

                parts.Add(showVeinAmount ? name + ": " + FormatLarge(amount) + "/s" : name);
            }

            return parts.Count == 0 ? string.Empty : String.Join("  |  ", parts.ToArray());
        }

        /// <summary>
        /// Filters the view's source list by view, type filter, star filter and search, counts the
        /// survivors per star for group headers, sorts them and invalidates widths and layout.
        /// Search is a trimmed, case-insensitive substring match on star, planet, type, ocean and
        /// resources; solar, wind and distance are not searched.
        /// </summary>
        private void RebuildVisibleRows()
        {
            visibleRows.Clear();
            visibleStarGroupCounts.Clear();
            string query = (search ?? string.Empty).Trim();
            bool hasQuery = query.Length > 0;
            StringComparison comp = StringComparison.OrdinalIgnoreCase;

            List<Row> source = navMode == 1 ? allStarRows : allRows;

            foreach (Row r in source)
            {
                // The Stars view keeps only star rows and Planets only planet rows, so star rows
                // of planetless stars appear in view 0 but not in Planets.
                if (navMode == 1 && r.PlanetObject != null)
                    continue;

                if (navMode == 2 && r.PlanetObject == null)
                    continue;

                if (!string.Equals(filterPlanetType, "All", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(r.Type, filterPlanetType, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!string.Equals(filterStarSystem, "All", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(r.StarSystem, filterStarSystem, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (hasQuery &&
                    r.StarSystem.IndexOf(query, comp) < 0 &&
                    r.Planet.IndexOf(query, comp) < 0 &&
                    r.Type.IndexOf(query, comp) < 0 &&
                    r.Ocean.IndexOf(query, comp) < 0 &&
                    r.Resources.IndexOf(query, comp) < 0)
                    continue;

                visibleRows.Add(r);
                int currentCount;
                if (visibleStarGroupCounts.TryGetValue(r.StarSystem ?? string.Empty, out currentCount))
                    visibleStarGroupCounts[r.StarSystem ?? string.Empty] = currentCount + 1;
                else
                    visibleStarGroupCounts[r.StarSystem ?? string.Empty] = 1;
            }

            visibleRows.Sort(CompareRows);
            cachedColumnWidths = null;
            cachedColumnRowCount = -1;
            cachedColumnAreaWidth = -1;
            tableLayoutDirty = true;
            sortingDirty = false;
        }

        /// <summary>
        /// In view 0 rows are ordered by star name first, keeping each star's rows adjacent as
        /// EnsureTableLayout needs; the star order follows the sort direction only when sorting by
        /// star system. Within a star, that sort orders planets by name, while other keys use
        /// CompareRowsKey. Ties fall back to star then planet name, both ascending.
        /// </summary>
        private int CompareRows(Row a, Row b)
        {
            // Always keep a star system's planets contiguous. Sorting star names
            // inside a group preserves the established Star → Planet workflow.
            if (navMode == 0)
            {
                // Example: sorting by Type descending in view 0 still lists stars A to Z, with
                // each star's rows in descending type order.
                int starDirection = string.Equals(sortKey, "StarSystem", StringComparison.Ordinal)
                    ? (sortAscending ? 1 : -1)
                    : 1;
                int groupCompare = string.Compare(a.StarSystem, b.StarSystem, StringComparison.OrdinalIgnoreCase);
                if (groupCompare != 0)
                    return groupCompare * starDirection;

                if (string.Equals(sortKey, "StarSystem", StringComparison.Ordinal))
                    return string.Compare(a.Planet, b.Planet, StringComparison.OrdinalIgnoreCase);
            }

            int primary = CompareRowsKey(a, b, sortKey, sortAscending);
            if (primary != 0)
                return primary;

            int starCompare = string.Compare(a.StarSystem, b.StarSystem, StringComparison.OrdinalIgnoreCase);
            if (starCompare != 0)
                return starCompare;

            return string.Compare(a.Planet, b.Planet, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares one column, negated for descending. Solar, Wind and Distance compare numbers
        /// parsed from their display text, so "-" counts as 0; other columns compare text ignoring
        /// case, and unknown keys compare star names.
        /// </summary>
        private int CompareRowsKey(Row a, Row b, string key, bool ascending)
        {
            int c;
            switch (key)
            {
                case "Planet":
                    c = string.Compare(a.Planet, b.Planet, StringComparison.OrdinalIgnoreCase);
                    break;
                case "Type":
                    c = string.Compare(a.Type, b.Type, StringComparison.OrdinalIgnoreCase);
                    break;
                case "Ocean":
                    c = string.Compare(a.Ocean, b.Ocean, StringComparison.OrdinalIgnoreCase);
                    break;
                case "Solar":
                    c = CompareNumeric(a.Solar, b.Solar);
                    break;
                case "Wind":
                    c = CompareNumeric(a.Wind, b.Wind);
                    break;
                case "Distance":
                    c = CompareNumeric(a.Distance, b.Distance);
                    break;
                case "Resources":
                    c = string.Compare(a.Resources, b.Resources, StringComparison.OrdinalIgnoreCase);
                    break;
                default:
                    c = string.Compare(a.StarSystem, b.StarSystem, StringComparison.OrdinalIgnoreCase);
                    break;
            }

            return ascending ? c : -c;
        }

        /// <summary>
        /// Points the player's navigation indicator at a planet by astro id, taken from PlanetData
        /// when the object is one and otherwise read by member name; a missing id or player shows
        /// an unavailable message.
        /// </summary>
        private void Locate(Row row)
        {
            if (row == null || row.PlanetObject == null)
                return;

            try
            {
                PlanetData factoryPlanet = row.PlanetObject as PlanetData;
                int astroId = factoryPlanet != null
                    ? factoryPlanet.id
                    : GetInt(row.PlanetObject, "id", "astroId", "planetId");
                Player player = GameMain.mainPlayer;
                PlayerNavigation navigation = player == null ? null : player.navigation;

                if (astroId <= 0 || navigation == null)
                {
                    status = "Locate unavailable for " + row.Planet;
                    return;
                }

                navigation.indicatorAstroId = astroId;
                status = "Located: " + row.Planet;
            }
            catch (Exception ex)
            {
                status = "Locate failed: " + ex.Message;
                Logger.LogDebug("Star System Explorer locate failed: " + ex);
            }
        }

        /// <summary>
        /// Points the indicator at a star in game only: astroId members first, otherwise star id ×
        /// 100, so star 7 gives 700.
        /// </summary>
        private void LocateStar(string starName, object starObject)
        {
            if (currentContext != ExplorerContext.InGame || starObject == null)
                return;

            try
            {
                int astroId = GetInt(starObject, "astroId", "astroIdBase");
                if (astroId <= 0)
                {
                    int starId = GetInt(starObject, "id", "starId");
                    if (starId > 0)
                        astroId = starId * 100;
                }

                Player player = GameMain.mainPlayer;
                PlayerNavigation navigation = player == null ? null : player.navigation;
                if (astroId <= 0 || navigation == null)
                {
                    status = "Locate unavailable for " + starName;
                    return;
                }

                navigation.indicatorAstroId = astroId;
                status = "Located star: " + starName;
            }
            catch (Exception ex)
            {
                status = "Star locate failed: " + ex.Message;
                Logger.LogDebug("Star System Explorer star locate failed: " + ex);
            }
        }

        /// <summary>
        /// In game, asks the planet's loaded factory to recalculate vein groups, rebuilds the row's
        /// resource text and invalidates the table; a planet without a loaded factory only has its
        /// summary rebuilt from current data.
        /// </summary>
        private void RescanPlanet(Row row)
        {
            if (currentContext != ExplorerContext.InGame || row == null || row.PlanetObject == null)
                return;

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
        /// Recalculates vein groups for the named star's planets that have a loaded factory, then
        /// rebuilds the resource text of every planet row under that star name. The reported count
        /// is planets visited, including those without a factory.
        /// </summary>
        private void RescanSystem(string starName)
        {
            if (currentContext != ExplorerContext.InGame || string.IsNullOrEmpty(starName))
                return;

            try
            {
                object starObject;
                int scanned = 0;
                if (starObjectsByName.TryGetValue(starName, out starObject) && starObject != null)
                {
                    IEnumerable planets = GetMember(starObject, "planets") as IEnumerable;
                    if (planets != null)
                    {
                        foreach (object planet in planets)
                        {
                            if (planet == null)
                                continue;
                            RefreshLivePlanetFactory(planet);
                            scanned++;
                        }
                    }
                }

                for (int i = 0; i < allRows.Count; i++)
                {
                    Row row = allRows[i];
                    if (row != null && row.PlanetObject != null &&
                        string.Equals(row.StarSystem, starName, StringComparison.OrdinalIgnoreCase))
                        RefreshRowResourceSummary(row);
                }

                InvalidateResourceView();
                status = "Rescanned system: " + starName + " (" + scanned.ToString(CultureInfo.InvariantCulture) + " planets)";
            }
            catch (Exception ex)
            {
                status = "System rescan failed: " + ex.Message;
                Logger.LogDebug("Star System Explorer system rescan failed: " + ex);
            }
        }

        /// <summary>
        /// Only a PlanetData with a non-null factory is recalculated; any other object is left
        /// alone.
        /// </summary>
        private static void RefreshLivePlanetFactory(object planetObject)
        {
            PlanetData factoryPlanet = planetObject as PlanetData;
            if (factoryPlanet != null && factoryPlanet.factory != null)
                factoryPlanet.factory.RecalculateAllVeinGroups();
        }

        private void RefreshRowResourceSummary(Row row)
        {
            if (row == null || row.PlanetObject == null)
                return;

            row.Resources = BuildResourceSummary(row.PlanetObject);
            row.ResourcesKnown = true;
            row.HasResources = !string.Equals(row.Resources, "None", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Forces a re-sort, width recompute and layout rebuild after row text changed, since
        /// widths and row heights depend on the text.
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
        /// Finds the galaxy to show by reflection. An active galaxy-select screen whose preview
        /// galaxy has stars wins; otherwise a running game's galaxy is used. Exceptions are logged
        /// at debug level and reported as no galaxy.
        /// </summary>
        private bool TryGetActiveGalaxy(out object galaxy, out ExplorerContext context)
        {
            galaxy = null;
            context = ExplorerContext.None;

            try
            {
                object instance = GetStaticMember(FindType("UIRoot"), "instance", "_instance", "Instance");
                object galaxySelect = GetMember(instance, "galaxySelect");
                if (galaxySelect != null && GetBool(galaxySelect, "active"))
                {
                    object starmap = GetMember(galaxySelect, "starmap");
                    object preview = GetMember(starmap, "galaxyData", "_galaxyData");
                    if (preview != null && GetMember(preview, "stars") != null)
                    {
                        galaxy = preview;
                        context = ExplorerContext.Preview;
                        return true;
                    }
                }

                Type gameMainType = Type.GetType("GameMain, Assembly-CSharp");
                object running = GetStaticMember(gameMainType, "isRunning");
                // A missing isRunning member gives null, and the live galaxy is then skipped.
                if (running != null && Convert.ToBoolean(running, CultureInfo.InvariantCulture))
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
        /// Called from Update twice a second: clears everything when no galaxy is found, marks the
        /// cache stale when the source changed, and rebuilds when needed.
        /// </summary>
        private void RefreshActiveGalaxyContext()
        {
            object galaxy;
            ExplorerContext context;
            if (!TryGetActiveGalaxy(out galaxy, out context))
            {
                // Clears only if something was showing, so repeated checks without a galaxy do
                // little work.
                if (currentContext != ExplorerContext.None || cacheBuilt)
                    ClearActiveGalaxyCache();
                return;
            }

            // Compared by reference, so a newly created galaxy object counts as a new source.
            bool sourceChanged = context != currentContext || !ReferenceEquals(galaxy, cachedGalaxySource);
            if (sourceChanged)
            {
                cacheDirty = true;
                cacheBuilt = false;
                previewPendingScans.Clear();
                scroll = Vector2.zero;
            }

            if (sourceChanged || cacheDirty || !cacheBuilt)
                EnsureCache();
        }

        /// <summary>
        /// Returns to the no-galaxy state, emptying rows, lookups and counts and marking everything
        /// dirty; filters and collapsed stars are kept.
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
        /// Builds text such as "PREVIEW | Vanilla | Seed 1234 | Birth: X"; the seed is left out
        /// when it is 0 and the birth entry when no star row matches birthStarId.
        /// </summary>
        private void UpdatePreviewContextText(object galaxy)
        {
            string generator = IsGalacticScaleLoaded() ? "Galactic Scale" : "Vanilla";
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

            previewContextText = "PREVIEW | " + generator;
            if (seed != 0)
                previewContextText += " | Seed " + seed.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(birthName))
                previewContextText += " | Birth: " + birthName;
        }

        /// <summary>
        /// Looks for the soft dependency's GUID in the BepInEx chainloader's plugin dictionary by
        /// reflection; any failure counts as not loaded.
        /// </summary>
        private static bool IsGalacticScaleLoaded()
        {
            try
            {
                Type chainloaderType = Type.GetType("BepInEx.Bootstrap.Chainloader, BepInEx");
                object pluginInfos = GetStaticMember(chainloaderType, new string[] { "PluginInfos" });
                IDictionary dictionary = pluginInfos as IDictionary;
                return dictionary != null && dictionary.Contains("dsp.galactic-scale.2");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shows Scan, Scanning or Scanned; the button is disabled while pending or once scanned,
        /// and the earlier GUI.enabled is restored so an outer disabled state still holds.
        /// </summary>
        private void DrawPreviewScanButton(Rect rect, object target, string targetName, bool isStar)
        {
            bool scanned = GetBool(target, "scanned");
            bool pending = previewPendingScans.Contains(target);
            string text = scanned ? "Scanned" : pending ? "Scanning" : "Scan";
            bool previousEnabled = GUI.enabled;
            GUI.enabled = previousEnabled && !scanned && !pending;
            if (GUI.Button(rect, text, locateStyle))
                StartPreviewScan(target, targetName, isStar);
            GUI.enabled = previousEnabled;
        }

        /// <summary>
        /// Starts a preview scan by invoking a parameterless method by name, one for stars and one
        /// for planets, then records the target as pending so PollPreviewScans can refresh rows
        /// when its scanned flag turns true. An already scanned target only refreshes the rows.
        /// </summary>
        private void StartPreviewScan(object target, string targetName, bool isStar)
        {
            if (currentContext != ExplorerContext.Preview || target == null)
                return;

            if (GetBool(target, "scanned"))
            {
                RefreshPreviewResourceRows();
                status = "Already scanned: " + targetName;
                return;
            }

            try
            {
                string methodName = isStar ? "RunScanningThread" : "RunScanThread";
                MethodInfo method = target.GetType().GetMethod(methodName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                if (method == null)
                {
                    status = "Preview scan unavailable for " + targetName;
                    return;
                }

                method.Invoke(target, null);
                if (!previewPendingScans.Contains(target))
                    previewPendingScans.Add(target);
                status = (isStar ? "Scanning system: " : "Scanning planet: ") + targetName;
            }
            catch (Exception ex)
            {
                status = "Preview scan failed: " + ex.Message;
                Logger.LogDebug("Preview scan failed: " + ex);
            }
        }

        /// <summary>
        /// Finds pending targets whose scanned flag is now true and removes them, walking backwards
        /// so RemoveAt does not skip entries, then refreshes resource rows once. The status names
        /// the target when one finished and gives a count when several did.
        /// </summary>
        private void PollPreviewScans()
        {
            if (previewPendingScans.Count == 0)
                return;

            int finished = 0;
            string lastName = string.Empty;
            for (int i = previewPendingScans.Count - 1; i >= 0; i--)
            {
                object target = previewPendingScans[i];
                if (target == null)
                    continue;

                bool scanned = GetBool(target, "scanned");
                if (!scanned)
                    continue;

                lastName = GetString(target, "displayName", "name") ?? "preview target";
                previewPendingScans.RemoveAt(i);
                finished++;
            }

            if (finished > 0)
            {
                RefreshPreviewResourceRows();
                status = finished == 1
                    ? "Scan complete: " + lastName
                    : finished.ToString(CultureInfo.InvariantCulture) + " preview scans complete";
            }
        }

        /// <summary>
        /// Rebuilds resource text for scanned planets and flags the table only when some row really
        /// changed, so polling does not cause needless re-sorts.
        /// </summary>
        private void RefreshPreviewResourceRows()
        {
            bool changed = false;
            for (int i = 0; i < allRows.Count; i++)
            {
                Row row = allRows[i];
                if (row.PlanetObject == null || !GetBool(row.PlanetObject, "scanned"))
                    continue;

                string resources = BuildResourceSummary(row.PlanetObject);
                bool hasResources = !string.Equals(resources, "None", StringComparison.OrdinalIgnoreCase);
                if (!row.ResourcesKnown || !string.Equals(row.Resources, resources, StringComparison.Ordinal) || row.HasResources != hasResources)
                {
                    row.ResourcesKnown = true;
                    row.Resources = resources;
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
        /// Tries the game assembly by qualified name, then each loaded assembly, returning the
        /// first match or null; assemblies that throw are skipped.
        /// </summary>
        private static Type FindType(string name)
        {
            Type exact = Type.GetType(name + ", Assembly-CSharp");
            if (exact != null)
                return exact;

            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type t = asm.GetType(name, false);
                    if (t != null)
                        return t;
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

                if (method == null)
                    return null;

                return method.MakeGenericMethod(type).Invoke(null, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first method with the given name and parameter count, of any visibility,
        /// instance or static.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            return type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameterCount);
        }

        private static void InvokeIfExists(object target, string name)
        {
            if (target == null)
                return;

            MethodInfo m = target.GetType().GetMethod(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                Type.EmptyTypes,
                null);

            if (m != null)
                m.Invoke(target, null);
        }

        /// <summary>
        /// Single-name overload of the static lookup below.
        /// </summary>
        private object GetStaticMember(Type type, string name)
        {
            return GetStaticMember(type, new string[] { name });
        }

        /// <summary>
        /// Returns the value of the first name that exists as a static field, then property, of any
        /// visibility; a null type or no match gives null, and a member that throws moves on to the
        /// next name.
        /// </summary>
        private static object GetStaticMember(Type type, params string[] names)
        {
            if (type == null)
                return null;

            foreach (string name in names)
            {
                try
                {
                    FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (field != null)
                        return field.GetValue(null);

                    PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (property != null)
                        return property.GetValue(null, null);
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Cached instance reader: the first call for a type collects fields and non-indexed
        /// properties into a case-insensitive map, a property replacing a field whose name differs
        /// only in case. Names are tried in order; the first existing member returns its value,
        /// even null, and one that throws falls through to the next name.
        /// </summary>
        private object GetMember(object target, params string[] names)
        {
            if (target == null)
                return null;

            Type type = target.GetType();
            Dictionary<string, MemberInfo> typeMembers;
            if (!typeMemberCache.TryGetValue(type, out typeMembers))
            {
                typeMembers = new Dictionary<string, MemberInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    typeMembers[field.Name] = field;
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (property.GetIndexParameters().Length == 0)
                        typeMembers[property.Name] = property;
                typeMemberCache[type] = typeMembers;
            }

            foreach (string name in names)
            {
                MemberInfo cached;
                if (!typeMembers.TryGetValue(name, out cached)) continue;
                try
                {
                    FieldInfo field = cached as FieldInfo;
                    if (field != null) return field.GetValue(target);
                    PropertyInfo property = cached as PropertyInfo;
                    if (property != null) return property.GetValue(target, null);
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// This and the typed readers below use exact-case uncached lookups and return their
        /// defaults (null, false, 0) when no member is found or conversion fails.
        /// </summary>
        private static string GetString(object target, params string[] names)
        {
            object value = GetMemberUncached(target, names);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// For each name, an instance field is tried first, then a non-indexed property, of any
        /// visibility and exact case.
        /// </summary>
        private static object GetMemberUncached(object target, params string[] names)
        {
            if (target == null)
                return null;

            Type type = target.GetType();
            foreach (string name in names)
            {
                try
                {
                    FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null)
                        return field.GetValue(target);

                    PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (property != null && property.GetIndexParameters().Length == 0)
                        return property.GetValue(target, null);
                }
                catch
                {
                }
            }

            return null;
        }

        private static bool GetBool(object target, params string[] names)
        {
            object value = GetMemberUncached(target, names);
            if (value == null)
                return false;

            try { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); }
            catch { return false; }
        }

        private static int GetInt(object target, params string[] names)
        {
            object value = GetMemberUncached(target, names);
            if (value == null)
                return 0;

            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        private static float GetFloat(object target, params string[] names)
        {
            object value = GetMemberUncached(target, names);
            if (value == null)
                return 0f;

            try { return Convert.ToSingle(value, CultureInfo.InvariantCulture); }
            catch { return 0f; }
        }

        private static double GetDouble(object target, params string[] names)
        {
            object value = GetMemberUncached(target, names);
            if (value == null)
                return 0d;

            try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch { return 0d; }
        }

        /// <summary>
        /// Uses ToString, so enum values come back as their names.
        /// </summary>
        private static string EnumOrString(object target, params string[] names)
        {
            object value = GetMemberUncached(target, names);
            return value == null ? null : value.ToString();
        }

        /// <summary>
        /// True only for built-in numeric primitives and decimal; used to treat bare array elements
        /// as amounts.
        /// </summary>
        private static bool IsNumeric(object value)
        {
            if (value == null)
                return false;

            Type t = value.GetType();
            return t == typeof(byte) || t == typeof(sbyte) || t == typeof(short) || t == typeof(ushort) ||
                   t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong) ||
                   t == typeof(float) || t == typeof(double) || t == typeof(decimal);
        }

        /// <summary>
        /// A new type starts from 0, so repeated types add up.
        /// </summary>
        private static void AddCount(Dictionary<int, double> map, int type, double value)
        {
            double existing;
            map.TryGetValue(type, out existing);
            map[type] = existing + value;
        }

        /// <summary>
        /// Treats the value as a fraction: 0.853 gives "85.3%"; zero or negative gives "-".
        /// </summary>
        private static string FormatPercent(float value)
        {
            if (value <= 0)
                return "-";

            value *= 100f;

            return value.ToString("0.##", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Magnitudes under 0.0001 print as "0", others with up to two decimals: 12.3456 gives
        /// "12.35".
        /// </summary>
        private static string FormatDistance(float value)
        {
            if (Math.Abs(value) < 0.0001f)
                return "0";

            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Abbreviates with B, M or K and up to two decimals: 1234567 gives "1.23M", 999 gives
        /// "999".
        /// </summary>
        private static string FormatLarge(double value)
        {
            if (value >= 1000000000d)
                return (value / 1000000000d).ToString("0.##", CultureInfo.InvariantCulture) + "B";
            if (value >= 1000000d)
                return (value / 1000000d).ToString("0.##", CultureInfo.InvariantCulture) + "M";
            if (value >= 1000d)
                return (value / 1000d).ToString("0.##", CultureInfo.InvariantCulture) + "K";

            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static int CompareNumeric(string a, string b)
        {
            double av = ParseDisplayNumber(a);
            double bv = ParseDisplayNumber(b);
            return av.CompareTo(bv);
        }

        /// <summary>
        /// Turns display text back into a number for sorting, dropping a trailing % or ly; text
        /// that does not parse, such as "-", gives 0.
        /// </summary>
        private static double ParseDisplayNumber(string value)
        {
            if (string.IsNullOrEmpty(value))
                return 0;

            string s = value.Trim();
            if (s.EndsWith("%", StringComparison.Ordinal))
                s = s.Substring(0, s.Length - 1).Trim();
            if (s.EndsWith("ly", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - 2).Trim();

            double parsed;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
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
                        if (string.Equals(name, preferred, StringComparison.OrdinalIgnoreCase))
                            return Enum.Parse(type, name);
                    }

                    return Enum.ToObject(type, fallback);
                }

                if (type == typeof(int))
                    return fallback;
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Centres a rect of the given size, clamped to at least 900×600 and at most 30 px less
        /// than the screen, unless the screen is smaller than the minimum.
        /// </summary>
        private static Rect CenterRect(float width, float height)
        {
            width = Mathf.Clamp(width, MinWindowWidth, Mathf.Max(MinWindowWidth, Screen.width - 30f));
            height = Mathf.Clamp(height, 600f, Mathf.Max(600f, Screen.height - 30f));
            return new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        }

        /// <summary>
        /// Keeps the rect 10 px inside every screen edge, shrinking it to screen size minus 20 when
        /// larger; minimum sizes are not applied here.
        /// </summary>
        private static Rect ClampRect(Rect r)
        {
            float width = Mathf.Min(r.width, Screen.width - 20f);
            float height = Mathf.Min(r.height, Screen.height - 20f);
            float x = Mathf.Clamp(r.x, 10f, Mathf.Max(10f, Screen.width - width - 10f));
            float y = Mathf.Clamp(r.y, 10f, Mathf.Max(10f, Screen.height - height - 10f));
            return new Rect(x, y, width, height);
        }

        /// <summary>
        /// ResourceNames[i] labels vein type ResourceVeinTypes[i], so both arrays must keep the
        /// same length and order; this is also the order of entries in the resource text.
        /// </summary>
        private static readonly string[] ResourceNames = new string[]
        {
            "Iron", "Copper", "Silicon", "Titanium", "Stone", "Coal", "Crude Oil", "Fire Ice",
            "Kimberlite", "Fractal Silicon", "Organic Crystal", "Optical Grating Crystal",
            "Spiniform Stalagmite Crystal", "Unipolar Magnet"
        };

        private static readonly int[] ResourceVeinTypes = new int[]
        {
            1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14
        };

        /// <summary>
        /// Reads a name through the cached GetMember, using the fallback when no listed member
        /// exists or its value is null.
        /// </summary>
        private string ReadCurrentExplorerName(object source, string fallback, string[] members)
        {
            object value = GetMember(source, members);
            return value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture)
                : fallback;
        }

        /// <summary>
        /// Updates names from live objects without a rebuild. Stars are matched by object identity;
        /// for each renamed star the collapsed set and an active star filter move to the new name,
        /// starObjectsByName is rebuilt and its rows take the new name. Any change invalidates the
        /// view. Example: collapsed "Alpha" renamed "Beta" stays collapsed, and a filter on "Alpha"
        /// becomes "Beta".
        /// </summary>
        private void RefreshCachedNames()
        {
            if (!cacheBuilt || building)
                return;

            // Star names are the keys used by collapsed groups and the star
            // filter. Preserve both when a generator or save mutation renames them.
            string[] nameMembers = { "displayName", "name" };
            Dictionary<object, string> starRenames = null;
            Dictionary<object, string> updatedStarNames = null;
            bool changed = false;
            for (int i = 0; i < allStarRows.Count; i++)
            {
                Row row = allStarRows[i];
                if (row == null || row.StarObject == null) continue;
                string current = ReadCurrentExplorerName(row.StarObject, "Star", nameMembers);
                if (string.Equals(row.StarSystem, current, StringComparison.Ordinal)) continue;
                if (starRenames == null)
                {
                    starRenames = new Dictionary<object, string>();
                    updatedStarNames = new Dictionary<object, string>();
                }
                starRenames[row.StarObject] = row.StarSystem;
                updatedStarNames[row.StarObject] = current;
                row.StarSystem = current;
                changed = true;
            }

            if (starRenames != null)
            {
                string activeStarFilter = filterStarSystem;
                // Works on a copy so the old names can still be checked in collapsedStarSystems
                // while the new set is built.
                HashSet<string> renamedCollapsedStars = new HashSet<string>(collapsedStarSystems, collapsedStarSystems.Comparer);
                for (int i = 0; i < allStarRows.Count; i++)
                {
                    Row row = allStarRows[i];
                    string oldName;
                    if (row == null || row.StarObject == null || !starRenames.TryGetValue(row.StarObject, out oldName)) continue;
                    renamedCollapsedStars.Remove(oldName);
                    if (!string.Equals(activeStarFilter, "All", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(activeStarFilter, oldName, StringComparison.OrdinalIgnoreCase))
                        filterStarSystem = row.StarSystem;
                }

                // Rebuilt from the star rows so the old names disappear.
                starObjectsByName.Clear();
                for (int i = 0; i < allStarRows.Count; i++)
                {
                    Row row = allStarRows[i];
                    if (row == null || row.StarObject == null) continue;
                    string oldName;
                    if (starRenames.TryGetValue(row.StarObject, out oldName))
                    {
                        if (collapsedStarSystems.Contains(oldName)) renamedCollapsedStars.Add(row.StarSystem);
                    }
                    starObjectsByName[row.StarSystem] = row.StarObject;
                }
                collapsedStarSystems = renamedCollapsedStars;
            }

            // Brings star rows of planetless stars and planet rows up to the new star names, then
            // refreshes planet names.
            for (int i = 0; i < allRows.Count; i++)
            {
                Row row = allRows[i];
                if (row == null) continue;
                string starName;
                if (updatedStarNames != null && row.StarObject != null && updatedStarNames.TryGetValue(row.StarObject, out starName) &&
                    !string.Equals(row.StarSystem, starName, StringComparison.Ordinal))
                {
                    row.StarSystem = starName;
                    changed = true;
                }
                if (row.PlanetObject == null) continue;
                string planetName = ReadCurrentExplorerName(row.PlanetObject, "Planet", nameMembers);
                if (!string.Equals(row.Planet, planetName, StringComparison.Ordinal))
                {
                    row.Planet = planetName;
                    changed = true;
                }
            }
            if (changed) InvalidateResourceView();
        }

        /// <summary>
        /// One table line: display strings for each column plus the source star and, for planet
        /// rows only, the planet object. ResourcesKnown is false for unscanned preview planets.
        /// </summary>
        private sealed class Row
        {
            public string StarSystem = "";
            public string Planet = "";
            public string Type = "";
            public string Ocean = "";
            public string Solar = "";
            public string Wind = "";
            public string Distance = "";
            public string Resources = "";
            public object StarObject;
            public object PlanetObject;
            public bool HasResources;
            public bool ResourcesKnown;
        }

        /// <summary>
        /// One positioned layout entry: either a group header with star name, collapsed state and
        /// count, or a data row with its stripe index and wrapped resource lines; headers use
        /// stripe index -1.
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
    }

}
