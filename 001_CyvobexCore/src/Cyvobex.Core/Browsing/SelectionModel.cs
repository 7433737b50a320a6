/*
 * Keeps a multi-item selection, a focus cursor and a range anchor over an ordered item list.
 * SetItems rebuilds items and the indexOf lookup together and must run first, because every
 * operation checks membership and positions through indexOf. Each public mutation computes its
 * target set and passes it to Apply. Apply diffs that target against the current selection and
 * reports each real addition or removal through onChanged. Only after that does the operation
 * update Focused and Anchor and raise Changed, once per operation.
 */
using System.Linq;

namespace Cyvobex.Core.Browsing;

/// <summary>
/// 文件管理器的选择模型。
///
/// 两个概念彻底分开：
///   · Selected：一组项目，Ctrl / Shift / 全选 / 反选 / 框选都只作用于它
///   · Focused：单个光标项目，由点击与方向键改变
/// </summary>
public sealed class SelectionModel<T> where T : class
{
    /// <summary>
    /// Per-item callback (item, nowSelected), invoked only when an item's state actually flips,
    /// separately from the aggregate Changed event.
    /// </summary>
    private readonly System.Action<T, bool>? onChanged;
    private readonly System.Collections.Generic.HashSet<T> selected = new();

    private System.Collections.Generic.IReadOnlyList<T> items = System.Array.Empty<T>();
    /// <summary>
    /// Maps each item to its position; if an item appears twice in the list, the later index
    /// overwrites the earlier one.
    /// </summary>
    private System.Collections.Generic.Dictionary<T, int> indexOf = new();

    public SelectionModel(System.Action<T, bool>? onChanged = null)
    {
        this.onChanged = onChanged;
    }

    /// <summary>选择或焦点任一变化都会触发；按钮启用态因此总是与实际选择同帧一致。</summary>
    public event System.Action? Changed;

    public System.Collections.Generic.IReadOnlyList<T> Items => items;

    public int Count => selected.Count;

    public T? Focused { get; private set; }

    public T? Anchor { get; private set; }

    public bool IsSelected(T item) => selected.Contains(item);

    /// <summary>
    /// Returns -1 for null and for items outside the current list.
    /// </summary>
    public int IndexOf(T item) => item != null && indexOf.TryGetValue(item, out int i) ? i : -1;

    public System.Collections.Generic.List<T> SelectedInOrder()
    {
        System.Collections.Generic.List<T> list = selected.ToList();
        list.Sort((a, b) => IndexOf(a).CompareTo(IndexOf(b)));

        return list;
    }

    /// <summary>
    /// 换装项目集（重扫 / 重排 / 筛选）。选中按内部对象保留；焦点若不在集合中则
    /// 跳到已选里排第一的，再不行才空着。
    /// </summary>
    public void SetItems(System.Collections.Generic.IReadOnlyList<T> newItems)
    {
        items = newItems;
        indexOf = new System.Collections.Generic.Dictionary<T, int>(newItems.Count);

        for (int i = 0; i < newItems.Count; i++)
        {
            indexOf[newItems[i]] = i;
        }

        // Materialized first, because removing from selected while the Where query still
        // enumerates it would throw.
        System.Collections.Generic.List<T> dropped = selected.Where(s => !indexOf.ContainsKey(s)).ToList();
        // The previous focus and anchor are captured so the code can tell whether SetItems moved
        // either of them.
        T? focused = Focused, anchor = Anchor;

        // 被剔除的选中项必须经 onChanged 上报（true → false），
        // 让上层模型的派生状态（文件夹 stamp、可用操作）随选中变化重算。
        // 时序：先刷新 indexOf/items，再上报剔除项，保证观察者读到的是一致状态。
        foreach (T d in dropped)
        {
            selected.Remove(d);
            onChanged?.Invoke(d, false);
        }

        if (Focused != null && !indexOf.ContainsKey(Focused))
        {
            // The focus falls back to the first selected item in the new order, or to null if
            // nothing remains selected.
            Focused = SelectedInOrder().FirstOrDefault();
        }

        if (Anchor != null && !indexOf.ContainsKey(Anchor))
        {
            Anchor = Focused;
        }

        // A reorder that keeps every selected item, the focus and the anchor raises nothing.
        if (dropped.Count > 0 || Focused != focused || Anchor != anchor)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// 列表区鼠标点击：
    ///   普通点击 = 单选，Anchor 跟随落点；Ctrl+点击 = 切换单项并移锚；
    ///   Shift+点击 = 锚到落点的连续选择（Ctrl 同按时并入现有选择）。未命中则忽略。
    /// </summary>
    public void Click(T item, bool ctrl, bool shift)
    {
        if (!indexOf.ContainsKey(item))
        {
            return;
        }

        if (shift)
        {
            // A stale or missing anchor collapses the range to the clicked item alone.
            T anchor = Anchor != null && indexOf.ContainsKey(Anchor) ? Anchor : item;
            // With the anchor at 2, clicking 5 selects 2..5; clicking 0 selects 0..2.
            var range = Range(IndexOf(anchor), IndexOf(item));

            Apply(ctrl ? selected.Union(range) : range);
            Anchor = anchor;
            Focused = item;
        }
        else if (ctrl)
        {
            // The selection is copied so Apply can diff the new set against the current one.
            var next = new System.Collections.Generic.HashSet<T>(selected);

            if (!next.Remove(item))
            {
                next.Add(item);
            }

            Apply(next);
            Anchor = item;
            Focused = item;
        }
        else
        {
            Apply(new[] { item });
            Anchor = item;
            Focused = item;
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// 方向键移动光标到 index（越界钳到两端）：Shift = 锚到目标的连续选择（Ctrl 同按时并入现有选择）；
    /// 仅 Ctrl = 只移光标；否则单选目标并移锚。
    /// </summary>
    public void MoveTo(int index, bool shift, bool ctrl)
    {
        if (items.Count == 0)
        {
            return;
        }

        // With 10 items, an index of 12 becomes 9 and an index of -1 becomes 0.
        index = System.Math.Clamp(index, 0, items.Count - 1);
        T target = items[index];

        if (shift)
        {
            // Fallback chain: a valid anchor, else the focus, else the target. An anchor without
            // an index makes Range select only the target.
            T anchor = Anchor != null && indexOf.ContainsKey(Anchor) ? Anchor : Focused ?? target;
            var range = Range(IndexOf(anchor), index);

            Apply(ctrl ? selected.Union(range) : range);
            Anchor = anchor;
        }
        else if (!ctrl)
        {
            // Ctrl without Shift skips both branches, so only the focus moves below.
            Apply(new[] { target });
            Anchor = target;
        }

        Focused = target;
        Changed?.Invoke();
    }

    /// <summary>空格：光标对应项取反。</summary>
    public void ToggleFocused()
    {
        if (Focused == null)
        {
            return;
        }

        var next = new System.Collections.Generic.HashSet<T>(selected);

        if (!next.Remove(Focused))
        {
            next.Add(Focused);
        }

        Apply(next);
        Anchor = Focused;
        Changed?.Invoke();
    }

    public void SelectAll()
    {
        Apply(items);
        // An existing focus is kept; the list may be empty, which leaves Focused null.
        Focused ??= items.FirstOrDefault();
        Anchor ??= Focused;
        Changed?.Invoke();
    }

    public void InvertSelection()
    {
        // The lazy Where reads selected safely, because Apply builds its target set before it
        // mutates anything.
        Apply(items.Where(i => !selected.Contains(i)));
        Changed?.Invoke();
    }

    public void Clear()
    {
        // Returning early avoids raising Changed when nothing changes.
        if (selected.Count == 0)
        {
            return;
        }

        Apply(System.Array.Empty<T>());
        Changed?.Invoke();
    }

    /// <summary>
    /// 限定子集的替换选择（点项）：选中 exactly = toSelect ∩ items，
    /// 焦点 = focus（若在项目集中），否则为选中里排第一的；锚 = 焦点；其余全清。
    /// </summary>
    public void Select(System.Collections.Generic.IEnumerable<T> toSelect, T? focus = null)
    {
        // Items not in the current list are dropped, so they are never selected.
        var list = toSelect.Where(indexOf.ContainsKey).ToList();
        Apply(list);
        list.Sort((a, b) => IndexOf(a).CompareTo(IndexOf(b)));

        Focused = focus != null && indexOf.ContainsKey(focus)
            ? focus
            : list.FirstOrDefault();

        Anchor = Focused;
        Changed?.Invoke();
    }

    /// <summary>点缩略图选单项：选中 = {item}，焦点 = 锚 = item。</summary>
    public void Focus(T item) => Select(new[] { item }, item);

    /// <summary>
    /// 框选/按键区：「框选盖基础选择」——本次运动前是什么选中状态
    /// （基础选择）就保留什么，框内项在基础选择上逐项切换，不是清空重选。
    /// Ctrl+拖 = 基础取自当前选中（框内项切换）；普通拖 = 基础为空（等价清空后再选框内）。
    /// 框内最后一项取焦点，锚仅在为空时设定（跨滚动续拖不飘）。
    /// </summary>
    public void SetBox(System.Collections.Generic.IEnumerable<T> boxed, System.Collections.Generic.IReadOnlyCollection<T> baseSelection)
    {
        // Boxed items toggle against the base; for example, base {A,B} with B and C boxed gives
        // {A,C}.
        var next = new System.Collections.Generic.HashSet<T>(baseSelection);
        T? last = null;

        foreach (T item in boxed)
        {
            if (!next.Remove(item))
            {
                next.Add(item);
            }

            last = item;
        }

        Apply(next);

        if (last != null)
        {
            Focused = last;
            Anchor ??= last;
        }

        Changed?.Invoke();
    }

    public System.Collections.Generic.IReadOnlyCollection<T> Snapshot() => selected.ToList();

    private System.Collections.Generic.IEnumerable<T> Range(int a, int b)
    {
        // A negative anchor index collapses the range to the single item at b.
        if (a < 0)
        {
            a = b;
        }

        int lo = System.Math.Min(a, b);
        int hi = System.Math.Max(a, b);

        for (int i = lo; i <= hi; i++)
        {
            yield return items[i];
        }
    }

    /// <summary>按目标集合求差量并回调，批量场景下由调用方决定是否一并刷新。</summary>
    private void Apply(System.Collections.Generic.IEnumerable<T> next)
    {
        // A HashSet argument is used as-is; any other sequence is materialized before selected
        // changes.
        var target = next as System.Collections.Generic.HashSet<T> ?? new System.Collections.Generic.HashSet<T>(next);

        foreach (T removed in selected.Where(s => !target.Contains(s)).ToList())
        {
            selected.Remove(removed);
            onChanged?.Invoke(removed, false);
        }

        foreach (T added in target)
        {
            // Add returns true only for items that were newly added, so unchanged items produce no
            // callback.
            if (selected.Add(added))
            {
                onChanged?.Invoke(added, true);
            }
        }
    }
}
