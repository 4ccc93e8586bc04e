/*
 * Tracks which slide index is shown, moving only among slides flagged available and wrapping past
 * the end. The flags are copied once, so later changes to the list are not seen.
 */
namespace Conflux.Launcher;

public sealed class SlideCycle
{
    private readonly bool[] available;

    public SlideCycle(IReadOnlyList<bool> slideAvailable)
    {
        available = slideAvailable.ToArray();
        // Starts at the first available slide, or -1 when none is available, in which case Next
        // keeps returning -1.
        Current = Array.IndexOf(available, true);
    }

    public int Current { get; private set; }
    public int AvailableCount => available.Count(a => a);

    public int Next()
    {
        if (Current < 0) return -1;
        for (var index = 1; index <= available.Length; index++)
        {
            // With flags {true, false, false, true} and Current 3, index 1 wraps to candidate 0;
            // if only the current slide is available, the loop ends on it.
            var candidate = (Current + index) % available.Length;
            if (available[candidate]) return Current = candidate;
        }
        return Current;
    }

    public int Jump(int index)
    {
        if (index >= 0 && index < available.Length && available[index]) Current = index;
        return Current;
    }
}
