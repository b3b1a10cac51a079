/*
 * Tries an automatic insertion callback first, and if it returns a leftover item, puts that
 * leftover into the first empty slot of the list.
 */
using System;
using System.Collections.Generic;

namespace DalroVel.Shared;

public static class ValidationInventoryPlacement
{
    /// <summary>Returns null when automatic insertion succeeded or a free manual slot accepted the item; otherwise returns the leftover item.</summary>
    public static T? AddWithManualFallback<T>(IList<T?> slots, T item, Func<T, T?> automaticInsert) where T : class
    {
        var leftover = automaticInsert(item);
        if (leftover is null)
            return null;
        // Only a null slot takes the leftover, and any stacking is left to automaticInsert.
        // Example: with slots [a, null, null] the leftover lands at index 1.
        for (int index = 0; index < slots.Count; index++)
        {
            if (slots[index] is not null)
                continue;
            slots[index] = leftover;
            return null;
        }

        return leftover;
    }
}
