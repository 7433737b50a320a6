namespace Cyvobex.Core.Browsing;

/// <summary>
/// Browsing history for the file grid — a back/forward stack.
///
/// <para><c>Visit</c> records a navigation (re-visiting the current location is ignored); going
/// back or forward moves <see cref="Current"/> and shifts the abandoned location onto the other
/// stack. Pure data structure (no I/O).</para>
/// </summary>
public sealed class NavigationHistory<T> where T : class
{
    private readonly int capacity;
    private readonly IEqualityComparer<T> comparer;
    private readonly List<T> back = [];
    private readonly List<T> forward = [];

    /// <param name="capacity">Maximum back-stack depth.</param>
    public NavigationHistory(int capacity = 100, IEqualityComparer<T>? comparer = null)
    {
        // Capacity is not validated. A capacity of 0 or less keeps the back stack empty, because
        // every push is evicted at once.
        this.capacity = capacity;
        this.comparer = comparer ?? EqualityComparer<T>.Default;
    }

    /// <summary>Where the grid currently is; <c>null</c> before the first visit.</summary>
    public T? Current { get; private set; }

    public bool CanGoBack => back.Count > 0;
    public bool CanGoForward => forward.Count > 0;

    public IReadOnlyList<T> BackItems => back;    // oldest first
    public IReadOnlyList<T> ForwardItems => forward; // nearest last

    /// <summary>Record a navigation to <paramref name="location"/>; returns <c>false</c> (no change) when it is already current.</summary>
    public bool Visit(T location)
    {
        // A repeated visit returns false and leaves the forward stack intact.
        if (Current is not null && comparer.Equals(Current, location))
        {
            return false;
        }

        if (Current is not null)
        {
            back.Add(Current);
            // Evicts the oldest entry at index 0; with capacity 100, the 101st push drops the
            // first location recorded.
            if (back.Count > capacity)
            {
                back.RemoveAt(0);
            }
        }

        // A fresh navigation abandons the forward branch.
        forward.Clear();
        Current = location;
        return true;
    }

    /// <summary>Step back; returns the new current, or <c>default</c> when the back stack is empty.</summary>
    public T? GoBack()
    {
        if (back.Count == 0)
        {
            return default;
        }

        // The last element is the most recent, since the back stack is kept oldest first.
        T target = back[^1];
        back.RemoveAt(back.Count - 1);
        if (Current is not null)
        {
            forward.Add(Current);
        }

        Current = target;
        return target;
    }

    /// <summary>Step forward; returns the new current, or <c>default</c> when the forward stack is empty.</summary>
    public T? GoForward()
    {
        if (forward.Count == 0)
        {
            return default;
        }

        T target = forward[^1];
        forward.RemoveAt(forward.Count - 1);
        if (Current is not null)
        {
            // No trim is needed here: forward only holds entries taken off back, so back plus
            // forward never exceeds the cap set by Visit.
            back.Add(Current);
        }

        Current = target;
        return target;
    }

    /// <summary>
    /// Replace the current location without touching either stack.
    /// </summary>
    public void ReplaceCurrent(T location) => Current = location;
}
