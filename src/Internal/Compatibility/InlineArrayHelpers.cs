/*
 * Views a fixed-size buffer struct as its element type, either as a read-only span of a
 * caller-given length or as one element reference, with no bounds checks.
 */
#nullable enable

using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace BrinoRex.Core.Internal.Compatibility;

/// <summary>
/// Helpers for viewing inline-array buffers as spans and element references.
/// </summary>
internal static class InlineArrayHelpers
{
    internal static ReadOnlySpan<TElement> InlineArrayAsReadOnlySpan<TBuffer, TElement>(in TBuffer buffer, int length)
    {
        // Treats the buffer's start as its first element, so length must not exceed the buffer's
        // element count.
        ref var head = ref Unsafe.As<TBuffer, TElement>(ref Unsafe.AsRef(in buffer));
        return MemoryMarshal.CreateReadOnlySpan(ref head, length);
    }

    internal static ref TElement InlineArrayElementRef<TBuffer, TElement>(ref TBuffer buffer, int index)
    {
        ref var head = ref Unsafe.As<TBuffer, TElement>(ref buffer);
        // Callers keep the index in range, for example 0 to 3 for four elements.
        return ref Unsafe.Add(ref head, index);
    }
}
