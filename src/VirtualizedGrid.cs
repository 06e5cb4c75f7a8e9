/*
 * Builds its own ScrollRect, masked viewport and scrollbar in Initialize, which must run exactly
 * once before anything else. The caller supplies a factory that makes a tile and a binder that
 * fills a tile for an item index. All placement and binding happens in UpdateLayout, which runs on
 * count changes, Refresh, scroll events, enable, viewport size changes polled each frame, and
 * Reveal. Reveal combines QueueNavigation.RevealRow with that pass to scroll an item into view and
 * return the tile that shows it.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CommandQueue;

// Creates a small, fixed pool of UI rows for possibly very many items. Only rows intersecting the
// viewport are bound, and scrolling rebinds that fixed pool.
internal sealed class VirtualizedGrid : MonoBehaviour
{
    /// <summary>
    /// Tiles are kept in slot order, and slot s shows item firstRow * columns + s.
    /// </summary>
    private readonly List<RectTransform> tiles = [];
    private RectTransform viewport;
    private RectTransform content;
    private ScrollRect scroll;
    private Func<RectTransform, RectTransform> createTile;
    private Action<RectTransform, int> bindTile;
    private int columns;
    private int visibleRows;
    private int count;
    /// <summary>
    /// firstRow is -1 until the first layout, and FirstVisibleIndex treats that as row 0. The -1
    /// sizes make the first Update poll count as a change.
    /// </summary>
    private int firstRow = -1;
    private float lastWidth = -1;
    private float lastHeight = -1;
    private bool initialized;
    /// <summary>
    /// Blocks nested UpdateLayout calls while a pass runs; a nested call simply returns.
    /// </summary>
    private bool updating;

    internal void Initialize(
        RectTransform parent,
        int columnCount,
        int rowsVisible,
        Func<RectTransform, RectTransform> tileFactory,
        Action<RectTransform, int> binder)
    {
        if (initialized) throw new InvalidOperationException("Grid is already initialized.");
        if (!parent || columnCount < 1 || rowsVisible < 1 || tileFactory is null || binder is null)
            throw new ArgumentException("A parent, positive dimensions, factory and binder are required.");

        columns = columnCount;
        visibleRows = rowsVisible;
        createTile = tileFactory;
        bindTile = binder;

        RectTransform root = (RectTransform)transform;
        root.SetParent(parent, false);
        Stretch(root);

        scroll = gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 30f;

        viewport = NewRect("Viewport", root);
        Stretch(viewport);
        // Keep the scrollbar in a fixed gutter outside the clipped rows.
        viewport.offsetMax = new Vector2(-16f, 0f);
        var viewportImage = viewport.gameObject.AddComponent<Image>();
        viewportImage.color = Color.white;
        var mask = viewport.gameObject.AddComponent<Mask>();
        mask.showMaskGraphic = false;

        content = NewRect("Content", viewport);
        // Content is pinned to the top edge and grows downward, so anchoredPosition.y is the
        // scroll offset, with 0 at the top.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = Vector2.zero;

        var bar = NewRect("Scrollbar", root);
        bar.anchorMin = new Vector2(1f, 0f);
        bar.anchorMax = new Vector2(1f, 1f);
        bar.pivot = new Vector2(1f, .5f);
        bar.sizeDelta = new Vector2(12f, 0f);
        bar.anchoredPosition = Vector2.zero;
        var barImage = bar.gameObject.AddComponent<Image>();
        barImage.color = new Color(.08f, .12f, .13f, .8f);

        var slidingArea = NewRect("Sliding Area", bar);
        Stretch(slidingArea);
        slidingArea.offsetMin = new Vector2(2f, 2f);
        slidingArea.offsetMax = new Vector2(-2f, -2f);
        var handle = NewRect("Handle", slidingArea);
        Stretch(handle);
        var handleImage = handle.gameObject.AddComponent<Image>();
        handleImage.color = new Color(.45f, .84f, .86f, 1f);

        var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
        // The scrollbar takes no part in keyboard/controller navigation.
        scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
        scrollbar.targetGraphic = handleImage;
        scrollbar.handleRect = handle;
        scrollbar.direction = Scrollbar.Direction.BottomToTop;

        scroll.viewport = viewport;
        scroll.content = content;
        scroll.verticalScrollbar = scrollbar;
        scroll.onValueChanged.AddListener(OnScroll);

        initialized = true;
        // The viewport may still have zero size at this point; UpdateLayout then returns, and the
        // Update poll lays out once a size appears.
        UpdateLayout(force: true);
    }

    internal void SetCount(int value, bool resetScroll = false)
    {
        // Negative counts are treated as zero, and a reset puts the content back at the top.
        count = Mathf.Max(0, value);
        if (resetScroll)
        {
            scroll.StopMovement();
            content.anchoredPosition = Vector2.zero;
        }
        UpdateLayout(force: true);
    }

    internal void Refresh() => UpdateLayout(force: true);
    /// <summary>
    /// The index of the item in slot 0, which is 0 before any layout.
    /// </summary>
    internal int FirstVisibleIndex => Math.Max(firstRow, 0) * columns;

    internal Vector3 ColumnCenter(int index)
    {
        // The result is the center of the item's column in world space, at the viewport's local y
        // of 0. With width 320 and 8 columns, index 10 is in column 2 at xMin + 100 local.
        float x = viewport.rect.xMin + ((index % columns) + 0.5f) * viewport.rect.width / columns;
        return viewport.TransformPoint(new Vector3(x, 0f, 0f));
    }

    internal RectTransform Reveal(int index)
    {
        // Returns null for an out-of-range index or while the viewport has no height.
        if (!initialized || index < 0 || index >= count || viewport.rect.height <= 0f) return null;
        float rowHeight = viewport.rect.height / visibleRows;
        Vector2 position = content.anchoredPosition;
        // Starting at offset 0, a 200-high viewport with 4 rows has rows 50 high. Revealing row 5
        // yields max(2*50, min(0, 250)) = 100, just enough to make row 5 the bottom visible row. A
        // row that is already visible leaves the offset as it is.
        float offset = QueueNavigation.RevealRow(
            position.y, rowHeight, visibleRows, index / columns);
        bool adjusted = !Mathf.Approximately(offset, position.y);
        // Stopping inertia keeps the scroll from carrying the content away from the row just
        // revealed.
        if (scroll.velocity != Vector2.zero) scroll.StopMovement();
        if (adjusted) content.anchoredPosition = new Vector2(position.x, offset);
        // The event also refreshes, but invoking it here makes the focused pooled widget
        // rebind before its caller asks for its mapped grid position.
        UpdateLayout(adjusted);

        // The slot holding the item within the pool, or null if the item falls outside the pool.
        int slot = index - FirstVisibleIndex;
        return slot >= 0 && slot < tiles.Count ? tiles[slot] : null;
    }

    private void OnEnable()
    {
        if (initialized) UpdateLayout(force: true);
    }

    private void Update()
    {
        // Poll only this layout's rect size so the pool recounts rows when it changes.
        if (initialized && (viewport.rect.width != lastWidth || viewport.rect.height != lastHeight))
            UpdateLayout(force: true);
    }

    private void OnScroll(Vector2 ignored) => UpdateLayout(force: false);

    private void UpdateLayout(bool force)
    {
        if (!initialized || updating) return;
        updating = true;
        try
        {
            float width = viewport.rect.width;
            float height = viewport.rect.height;
            // A zero-size viewport skips the pass without recording sizes, so the Update poll
            // retries on every frame until a size appears.
            if (width <= 0f || height <= 0f) return;

            bool resized = width != lastWidth || height != lastHeight;
            lastWidth = width;
            lastHeight = height;

            float rowHeight = height / visibleRows;
            // Ceiling division, so 17 items in 8 columns give 3 rows.
            int rows = count / columns + (count % columns == 0 ? 0 : 1);
            // Content is at least as tall as the viewport, so a short list cannot scroll, and the
            // clamp below keeps the offset within range.
            float contentHeight = Mathf.Max(height, rows * rowHeight);
            content.sizeDelta = new Vector2(0f, contentHeight);

            Vector2 position = content.anchoredPosition;
            position.y = Mathf.Clamp(position.y, 0f, Mathf.Max(0f, contentHeight - height));
            content.anchoredPosition = position;

            int newFirstRow = Mathf.FloorToInt(position.y / rowHeight);
            // Scrolling within the same first row skips rebinding. Only a change of first row, a
            // resize or a forced call rebinds the tiles.
            if (!force && !resized && newFirstRow == firstRow) return;
            firstRow = newFirstRow;

            // +1 gives a little overdraw while dragging the scroll handle.
            int poolSize = columns * (visibleRows + 1);
            // The pool grows once to columns * (visibleRows + 1) tiles, for example 40 with 8
            // columns and 4 rows, and is never trimmed.
            while (tiles.Count < poolSize)
            {
                var tile = createTile(content);
                if (!tile) throw new InvalidOperationException("Tile factory returned no RectTransform.");
                // Reparents the tile in case the factory did not attach it under content.
                tile.SetParent(content, false);
                tiles.Add(tile);
            }

            for (int slot = 0; slot < tiles.Count; slot++)
            {
                int index = firstRow * columns + slot;
                RectTransform tile = tiles[slot];
                // Slots past the last item are hidden rather than destroyed, so they can be
                // reused.
                bool active = index < count;
                tile.gameObject.SetActive(active);
                if (!active) continue;

                int column = index % columns;
                int row = index / columns;
                tile.anchorMin = tile.anchorMax = new Vector2(0f, 1f);
                tile.pivot = new Vector2(0f, 1f);
                tile.sizeDelta = new Vector2(width / columns, rowHeight);
                // Tiles are placed at their absolute row in content space, so scrolling the
                // content moves them. y is negative because rows grow downward from the top
                // anchor.
                tile.anchoredPosition = new Vector2(column * width / columns, -row * rowHeight);
                // The binder runs after the tile is sized and placed.
                bindTile(tile, index);
            }
        }
        finally
        {
            updating = false;
        }
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // Each new object takes its parent's layer so it stays on the same layer as the rest of
        // the UI.
        go.layer = parent.gameObject.layer;
        var rect = go.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }
}
