/*
 * Lays the children of a ScrollRect's content out in one column or row, sizes each child, and
 * resizes the content to hold them. Update checks each frame whether the child list, the summed
 * child sizes or the dirty flag changed, and only then redoes the layout. Content that fits the
 * viewport is aligned Begin, Middle or End, and the scrollbar can be hidden. Content that
 * overflows takes any focus stored by DelayedFocusOnItem. Awake must run first, since it caches
 * the components the other methods use.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Linq;

/// <summary>
/// Also runs in the editor, so the layout updates while a scene is edited. The required ScrollRect
/// is what Awake reads.
/// </summary>
[ExecuteInEditMode]
[RequireComponent(typeof(ScrollRect))]
public class ScrollRectLayout : UIBehaviour, ILayoutController, ILayoutGroup
{
    protected enum ExtendDirection
    {
        Horizontal,
        Vertical
    }

    /// <summary>
    /// Fix uses fixeSize along the axis, Ratio derives that length from the cross size and
    /// ratioSize, and Default keeps the child's own length. Whichever is chosen, the cross size
    /// fills the viewport minus padding.
    /// </summary>
    protected enum ChildSize
    {
        Fix,
        Ratio,
        Default
    }

    /// <summary>
    /// Applied only when the content is no longer than the viewport. Begin, Middle and End also set
    /// the scrollbar to 0, 0.5 and 1.
    /// </summary>
    public enum ContentAlignment
    {
        Begin,
        Middle,
        End
    }

    /// <summary>
    /// FocusOnItem puts the child's leading edge at the viewport's start, its centre at the centre,
    /// or its trailing edge at the end.
    /// </summary>
    public enum FocusPosition
    {
        Begin,
        Middle,
        End
    }

    /// <summary>
    /// The axis children are stacked along. Awake turns off ScrollRect scrolling on the other axis.
    /// </summary>
    [SerializeField]
    protected ExtendDirection extendDirection;

    public ContentAlignment contentAlignment;

    /// <summary>
    /// The gap between neighbouring children only, never before the first or after the last.
    /// </summary>
    public float spacing;

    /// <summary>
    /// The leading padding sets where the first child starts and the trailing one is added after
    /// the last. The cross-axis pair is subtracted from each child's cross size.
    /// </summary>
    public RectOffset padding;

    [SerializeField]
    protected ChildSize childSize = ChildSize.Ratio;

    [SerializeField]
    protected float fixeSize = 40f;

    /// <summary>
    /// Vertical: height = width / ratioSize. Horizontal: width = height × ratioSize. Example: a
    /// 300-wide viewport with 10 left and 10 right padding gives 280-wide children; ratioSize 2
    /// makes them 140 high.
    /// </summary>
    [SerializeField]
    protected float ratioSize = 1f;

    /// <summary>
    /// Used only in horizontal mode. A non-zero value shifts children up (positive) or down
    /// (negative) so the middle ones move furthest.
    /// </summary>
    [SerializeField]
    protected float horizontalArcOffset = 0f;

    [SerializeField]
    protected bool hideShowScrollBar = true;

    /// <summary>
    /// The scrollbar for the extend axis, cached in Awake. It can be null, and the scrollbar
    /// helpers then do nothing.
    /// </summary>
    private Scrollbar scrollBar;

    private ScrollRect scrollRect;

    private RectTransform rectTransform;

    /// <summary>
    /// Children in sibling order as of the last layout. Update compares the live content against
    /// this list.
    /// </summary>
    List<RectTransform> children = new List<RectTransform> ();

    /// <summary>
    /// Forces a layout on the next Update. It is set initially, in Awake, when the child list
    /// changes and when this rect's dimensions change.
    /// </summary>
    private bool dirty = true;

    /// <summary>
    /// Sum of every child's width plus height seen by the last Update. A change in it also triggers
    /// a layout when the child list is the same.
    /// </summary>
    private float contentTotalSize;

    /// <summary>
    /// Holds at most one pending focus under the key "focus"; a newer request replaces the older.
    /// </summary>
    private Dictionary<string, KeyValuePair<int, FocusPosition>> _lastDelayedFocus = new Dictionary<string, KeyValuePair<int, FocusPosition>>();

    protected override void Awake ()
    {
        base.Awake ();
        dirty = true;

        scrollRect = GetComponent<ScrollRect> ();
        // The inspector's scroll setting is kept only for the extend axis; the other axis is
        // always switched off.
        scrollRect.vertical = extendDirection == ExtendDirection.Vertical ? scrollRect.vertical : false;
        scrollRect.horizontal = extendDirection == ExtendDirection.Horizontal ? scrollRect.horizontal : false;

        rectTransform = GetComponent<RectTransform> ();

        // The content is anchored and pivoted at its top-left, so child positions below are
        // measured from the top-left, with y going negative downwards.
        scrollRect.content.anchorMin = new Vector2 (0, 1);
        scrollRect.content.anchorMax = new Vector2 (0, 1);
        scrollRect.content.pivot = new Vector2 (0, 1);
        scrollRect.content.anchoredPosition = Vector2.zero;
        scrollRect.content.sizeDelta = rectTransform.sizeDelta;

        // Read after the axis is known, so it picks the scrollbar that matches extendDirection.
        scrollBar = extendDirection == ExtendDirection.Horizontal ? scrollRect.horizontalScrollbar : scrollRect.verticalScrollbar;
    }

    /// <summary>
    /// The ILayoutController callbacks do nothing; all placement happens in Update.
    /// </summary>
    public void SetLayoutHorizontal (){}

    public void SetLayoutVertical (){}

    protected virtual void Update ()
    {
        // With no content assigned there is nothing to lay out.
        if (scrollRect.content == null)
        {
            return;
        }
        bool changed = false;
        int childNum = scrollRect.content.childCount;
        // A different child count already means a change, and the index comparison below is then
        // skipped.
        if (childNum != children.Count)
        {
            changed = true;
        }
        float total = 0;
        for (int i = 0; i < childNum; i++)
        {
            RectTransform child = scrollRect.content.GetChild (i) as RectTransform;
            // Only the sum is kept, as a cheap signal that some child was resized.
            total += child.sizeDelta.y + child.sizeDelta.x;
            if (!changed)
            {
                // Compares references by index, so reordering siblings counts as a change even
                // with the same count.
                if (scrollRect.content.GetChild (i) != children [i])
                {
                    changed = true;
                }
            }
        }
        bool sizeDirty = false;

        if(contentTotalSize != total)
        {
            contentTotalSize = total;
            sizeDirty = true;
        }

        if (changed)
        {
            // Rebuilt from scratch in current sibling order, which is the order children are laid
            // out in.
            children.Clear ();
            for (int i = 0; i < childNum; i++)
            {
                RectTransform child = scrollRect.content.GetChild (i) as RectTransform;
                children.Add (child);
            }
            dirty = true;
        }
        if (dirty || sizeDirty)
        {
            dirty = false;
            // Stops scroll inertia so the old velocity does not carry into the new layout.
            scrollRect.StopMovement ();
            //update layout
            if (extendDirection == ExtendDirection.Vertical)
            {
                // Vertical: y starts at -padding.top and decreases per child. Example: top and
                // bottom padding 10, spacing 5, two Fix children of 40: tops at -10 and -55, end
                // at -95, then -105 after bottom padding, so the content is 105 high.
                float curPosition = -padding.top;
                // Total horizontal padding, subtracted from the viewport width to get every
                // child's width.
                float childWidth = padding.left + padding.right;
                for (int i = 0; i < children.Count; i++)
                {
                    if (i != 0)
                    {
                        curPosition -= spacing;
                    }
                    RectTransform child = children [i];
                    Vector2 childSize = Vector2.zero;
                    switch (this.childSize)
                    {
                        case ChildSize.Fix:
                            childSize = new Vector2 (rectTransform.rect.width - childWidth, fixeSize);
                            break;
                        case ChildSize.Ratio:
                            childSize = new Vector2 (rectTransform.rect.width - childWidth, (rectTransform.rect.width - childWidth) / ratioSize);
                            break;
                        case ChildSize.Default:
                        default:
                            // Default keeps the child's current height and only sets its width.
                            childSize = new Vector2 (rectTransform.rect.width - childWidth, child.sizeDelta.y);
                            break;
                    }
                    Vector2 childPosition = new Vector2 (padding.left, curPosition);

                    // The position is taken before this step, so it marks the child's top edge.
                    curPosition -= childSize.y;

                    // Every child is reset to a top-left anchor and pivot with unit scale,
                    // whatever it had before, so anchoredPosition is its top-left corner.
                    child.anchorMin = new Vector2 (0, 1);
                    child.anchorMax = new Vector2 (0, 1);
                    child.pivot = new Vector2 (0, 1);
                    child.anchoredPosition = childPosition;
                    child.sizeDelta = childSize;
                    child.localScale = Vector3.one;
                }
                curPosition -= padding.bottom;
                // -curPosition is the total height including both paddings. The width matches the
                // viewport.
                scrollRect.content.sizeDelta = new Vector2 (rectTransform.rect.width, -curPosition);

                // Overflow is decided from the content's new rect, so the scrollbar and alignment
                // follow the layout just made.
                bool hasScrollBar = scrollRect.content.rect.height > rectTransform.rect.height;

                if (hideShowScrollBar)
                {
                    SetScrollBarVisible (hasScrollBar);
                }

                if (!hasScrollBar)
                {
                    // Captures the content's edge offsets before the pivot and position change
                    // below; they are written back after the switch.
                    Vector3 minOffset = scrollRect.content.offsetMin;
                    Vector3 maxOffset = scrollRect.content.offsetMax;
                    switch (contentAlignment)
                    {
                        case ContentAlignment.Begin:
                            SetScrollBarValue (0);
                            scrollRect.content.anchoredPosition = Vector2.zero;
                            scrollRect.content.pivot = new Vector2 (0, 1);
                            break;
                        case ContentAlignment.Middle:
                            SetScrollBarValue (0.5f);
                            // Example: viewport 300 high, content 105 high gives an anchored y of
                            // -(300 - 105) / 2 = -97.5.
                            scrollRect.content.anchoredPosition = new Vector2 (0, -(rectTransform.rect.height - scrollRect.content.rect.height) / 2f);
                            scrollRect.content.pivot = new Vector2 (0, 0.5f);
                            break;
                        case ContentAlignment.End:
                            SetScrollBarValue (1);
                            // Example: with the same sizes the anchored y is -195, the whole free
                            // space.
                            scrollRect.content.anchoredPosition = new Vector2 (0, -(rectTransform.rect.height - scrollRect.content.rect.height));
                            scrollRect.content.pivot = new Vector2 (0, 0);
                            break;
                    }
                    scrollRect.content.offsetMin = minOffset;
                    scrollRect.content.offsetMax = maxOffset;
                }
                else
                {
                    // A stored focus is applied only in a layout pass where the content overflows,
                    // and is removed once used. Otherwise it stays until such a pass.
                    if(_lastDelayedFocus.ContainsKey("focus"))
                    {
                        FocusOnItem(_lastDelayedFocus["focus"].Key, _lastDelayedFocus["focus"].Value);
                        _lastDelayedFocus.Remove("focus");
                    }
                }
            } 
            else 
            {
                // Horizontal: x starts at padding.left and grows to the right. Every child's top
                // sits at -padding.top before any arc shift.
                float curPosition = padding.left;
                float childHeight = padding.top + padding.bottom;
                for (int i = 0; i < children.Count; i++)
                {
                    if (i != 0)
                    {
                        curPosition += spacing;
                    }
                    RectTransform child = children [i];
                    Vector2 size = Vector2.zero;
                    switch (childSize)
                    {
                        case ChildSize.Fix:
                            size = new Vector2 (fixeSize, rectTransform.rect.height - childHeight);
                            break;
                        case ChildSize.Ratio:
                            // Example: viewport height 100 with 10 top and 10 bottom padding gives
                            // 80-high children; ratioSize 1.5 makes them 120 wide.
                            size = new Vector2 ((rectTransform.rect.height - childHeight) * ratioSize, rectTransform.rect.height - childHeight);
                            break;
                        case ChildSize.Default:
                        default:
                            size = new Vector2 (child.sizeDelta.x, rectTransform.rect.height - childHeight);
                            break;
                    }

                    var childPosition = new Vector2 (curPosition, -padding.top);
                    // Both branches of each sign test add horizontalArcOffset × k to y. Only k
                    // changes with the child's place in the row.
                    if (horizontalArcOffset > 0.0f || horizontalArcOffset < 0.0f)
                    {
                        //Center index
                        if (children.Count % 2 == 0)
                        {
                            //Children count is even number
                            float middleIndex = (children.Count/2) -1;
                            // Even count: middleIndex = count/2 - 1, and the two middle children
                            // share the peak. Example: 4 children with offset 10 get 0, 10, 10, 0.
                            if(i == middleIndex || (i > middleIndex && i -1 == middleIndex))
                            {
                                //Set the y position directly
                                if (horizontalArcOffset > 0.0f)
                                {
                                    childPosition.y += horizontalArcOffset * middleIndex;
                                } 
                                else 
                                {
                                    childPosition.y -= -horizontalArcOffset * middleIndex;
                                }
                            }
                            else if(i < middleIndex)
                            {
                                if (horizontalArcOffset > 0.0f)
                                {
                                    childPosition.y += horizontalArcOffset * i;
                                } 
                                else 
                                {
                                    childPosition.y -= -horizontalArcOffset * i;
                                }
                            }
                            else
                            {
                                if (horizontalArcOffset > 0.0f)
                                {
                                    // Right of the middle pair, k = count - 1 - i, so the last
                                    // child gets 0.
                                    childPosition.y += horizontalArcOffset * (((children.Count / 2) - (i + 1)) + (children.Count / 2));
                                } 
                                else 
                                {
                                    childPosition.y -= -horizontalArcOffset * (((children.Count / 2) - (i + 1)) + (children.Count / 2));
                                }
                            }
                             
                        }
                        else
                        {
                            //Children count is odd number
                            if(i <= children.Count/2)
                            { 
                                // Odd count: k rises with i up to the middle child. Example: 5
                                // children with offset 10 get 0, 10, 20, 10, 0.
                                if (horizontalArcOffset > 0.0f)
                                {
                                    childPosition.y += horizontalArcOffset * i;
                                } 
                                else 
                                {
                                    childPosition.y -= -horizontalArcOffset * i;
                                }
                            }
                            else
                            {
                                if (horizontalArcOffset > 0.0f)
                                {
                                    // Past the middle, k = 2 × (count/2) - i, which falls back
                                    // toward 0 at the last child.
                                    childPosition.y += horizontalArcOffset * ((children.Count/2) - i + (children.Count/2));
                                } 
                                else 
                                {
                                    childPosition.y -= -horizontalArcOffset * ((children.Count/2) - i + (children.Count/2));
                                }
                            }
                        }
                    }

                    // The width is added after the position is taken, so childPosition is the
                    // child's left edge.
                    curPosition += size.x;
                    child.anchorMin = new Vector2 (0, 1);
                    child.anchorMax = new Vector2 (0, 1);
                    child.pivot = new Vector2 (0, 1);
                    child.anchoredPosition = childPosition;
                    child.sizeDelta = size;
                    child.localScale = Vector3.one;
                }
                curPosition += padding.right;
                // curPosition now includes both horizontal paddings and is the content width. The
                // height matches the viewport.
                scrollRect.content.sizeDelta = new Vector2 (curPosition, rectTransform.rect.height);

                bool hasScrollBar = scrollRect.content.rect.width > rectTransform.rect.width;

                if (hideShowScrollBar)
                {
                    SetScrollBarVisible (hasScrollBar);
                }

                if (!hasScrollBar)
                {
                    Vector3 minOffset = scrollRect.content.offsetMin;
                    Vector3 maxOffset = scrollRect.content.offsetMax;
                    switch (contentAlignment)
                    {
                        case ContentAlignment.Begin:
                            SetScrollBarValue (0);
                            scrollRect.content.anchoredPosition = Vector2.zero;
                            scrollRect.content.pivot = new Vector2 (0, 1);
                            break;
                        case ContentAlignment.Middle:
                            SetScrollBarValue (0.5f);
                            // Example: viewport 400 wide, content 250 wide gives an anchored x of
                            // 75.
                            scrollRect.content.anchoredPosition = new Vector2 ((rectTransform.rect.width - scrollRect.content.rect.width) / 2f, 0);
                            scrollRect.content.pivot = new Vector2 (0.5f, 1);
                            break;
                        case ContentAlignment.End:
                            SetScrollBarValue (1);
                            // Example: with the same sizes the anchored x is 150.
                            scrollRect.content.anchoredPosition = new Vector2 (rectTransform.rect.width - scrollRect.content.rect.width, 0);
                            scrollRect.content.pivot = new Vector2 (1, 1);
                            break;
                    }
                    scrollRect.content.offsetMin = minOffset;
                    scrollRect.content.offsetMax = maxOffset;
                }
                else
                {
                    if(_lastDelayedFocus.ContainsKey("focus"))
                    {
                        FocusOnItem(_lastDelayedFocus["focus"].Key, _lastDelayedFocus["focus"].Value);
                        _lastDelayedFocus.Remove("focus");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Hides only the track and handle Image components. The scrollbar object stays active and
    /// keeps its value.
    /// </summary>
    protected void SetScrollBarVisible (bool visible)
    {
        if (scrollBar != null)
        {
            var image = scrollBar.GetComponent<Image> ();
            if (image != null)
            {
                image.enabled = visible;
            }

            if (scrollBar.handleRect != null)
            {
                Image handleImg = scrollBar.handleRect.GetComponent<Image> ();
                if (handleImg != null)
                {
                    handleImg.enabled = visible;
                }
            }
        }
    }

    protected void SetScrollBarValue (float value)
    {
        if (scrollBar != null)
        {	
            scrollBar.value = value;
        }
    }

    /// <summary>
    /// Moving the child under the content changes the sibling list, so the next Update detects it
    /// and redoes the layout.
    /// </summary>
    public void AddChildAt (int index, GameObject child)
    {
        child.transform.parent = scrollRect.content;
        child.transform.SetSiblingIndex (index);
    }

    /// <summary>
    /// Nothing moves now. Update applies the request the next time it redoes the layout and the
    /// content overflows.
    /// </summary>
    public void DelayedFocusOnItem (int index, FocusPosition pos)
    {
        _lastDelayedFocus["focus"] = new KeyValuePair<int, FocusPosition>(index, pos);
    }

    public void FocusOnItem (int index, FocusPosition pos)
    {
        // Valid targets are 0..Count-1. Index Count is accepted only with Begin, meaning the spot
        // after the last child. Anything else returns silently.
        if (index > children.Count || index < 0 || (index == children.Count && pos != FocusPosition.Begin))
        {
            return;
        }
        // GetComponentInParent searches the ScrollRect's own GameObject first, so this is the
        // ScrollRect's own RectTransform.
        RectTransform graph = scrollRect.GetComponentInParent<RectTransform> ();
        float limit = 0;
        if (extendDirection == ExtendDirection.Vertical)
        {
            float childPosition = 0;
            // The offset is the sum of the heights of the children before index; spacing and
            // padding are not added.
            for (int i = 0; i < index; i++)
            {
                childPosition += children [i].sizeDelta.y;
            }
            // Values are the distance of the content's top edge above the viewport's bottom.
            // Viewport height means scrolled to the start, content height means scrolled to the
            // end. Example: viewport 300, preceding children 200, Begin gives 500.
            switch (pos)
            {
                case FocusPosition.Begin:
                    childPosition = childPosition + graph.rect.height;
                    limit = scrollRect.content.rect.height;
                    break;
                case FocusPosition.Middle:
                    childPosition = childPosition + children [index].sizeDelta.y / 2f - graph.rect.height / 2f + graph.rect.height;
                    limit = scrollRect.content.rect.height;
                    break;
                case FocusPosition.End:
                    // Reduces to offset + child height, which puts the child's bottom edge on the
                    // viewport's bottom.
                    childPosition = childPosition - (graph.rect.height - children [index].sizeDelta.y) + graph.rect.height;
                    limit = scrollRect.content.rect.height;
                    break;
            }
            // In-range results are applied; anything at or below the viewport height snaps to the
            // start, and anything else to the end.
            if (pos == FocusPosition.End && childPosition < limit && childPosition > graph.rect.height)
            {
                SetContentAxis (graph, 1, childPosition);
            }
            else if ((pos == FocusPosition.Begin || pos == FocusPosition.Middle) && (childPosition > graph.rect.height && childPosition <= limit))
            {
                SetContentAxis (graph, 1, childPosition);
            }
            else if (childPosition <= graph.rect.height)
            {
                SetContentAxis (graph, 1, graph.rect.height);
            }
            else
            {
                SetContentAxis (graph, 1, limit);
            }
        }
        else
        {
            // The same sum along x; spacing and padding are not added here either.
            float childPosition = 0;
            for (int i = 0; i < index; i++)
            {
                childPosition += children [i].sizeDelta.x;
            }
            // Values are the content's left-edge x from the viewport's left. 0 is the start, and
            // viewport width minus content width is the far end. Example: viewport 400, preceding
            // 500, child 100, Middle gives -(500 + 50 - 200) = -350.
            switch (pos)
            {
                case FocusPosition.Begin:
                    childPosition *= -1;
                    limit = -scrollRect.content.rect.width + graph.rect.width;
                    break;
                case FocusPosition.Middle:
                    childPosition = -(childPosition + children [index].sizeDelta.x / 2f - graph.rect.width / 2f);
                    limit = -scrollRect.content.rect.width + graph.rect.width;
                    break;
                case FocusPosition.End:
                    childPosition = -(childPosition - (graph.rect.width - children [index].sizeDelta.x));
                    // End uses 0 as its limit, so any negative End value is applied as computed,
                    // and 0 or more snaps to the start.
                    limit = 0;
                    break;
            }
            if (pos == FocusPosition.End && childPosition < limit)
            {
                SetContentAxis (graph, 0, childPosition);
            }
            else if ((pos == FocusPosition.Middle || pos == FocusPosition.Begin) && (childPosition < 0 && childPosition > limit))
            {
                SetContentAxis (graph, 0, childPosition);
            }
            else if (childPosition >= 0)
            {
                SetContentAxis (graph, 0, 0);
            }
            else
            {
                SetContentAxis (graph, 0, limit);
            }
        }
    }

    /// <summary>
    /// Places the content's pivot on one axis at value, measured from the bottom-left corner of
    /// graph in its local space; the other axis is kept.
    /// </summary>
    private void SetContentAxis (RectTransform graph, int axis, float value)
    {
        Vector3 local = graph.InverseTransformPoint (scrollRect.content.position);
        // Indexing the vector by axis (0 = x, 1 = y) lets one method serve both directions; z is
        // left unchanged.
        local [axis] = (axis == 0 ? graph.rect.xMin : graph.rect.yMin) + value;
        scrollRect.content.position = graph.TransformPoint (local);
    }

    protected override void OnRectTransformDimensionsChange ()
    {
        base.OnRectTransformDimensionsChange ();
        // A resized viewport changes every child's cross size, so the next Update lays everything
        // out again.
        dirty = true;
    }
}
