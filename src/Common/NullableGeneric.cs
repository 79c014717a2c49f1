/*
 * Wraps a value of any type with a HasValue flag, so reference and value types alike can be marked
 * as set or unset; default, exposed as Null, is unset, and Value then throws.
 */
using System;

namespace Cyneno.SideloaderMint.Common;

internal readonly struct NullableGeneric<T>
{
    private readonly T _value;

    public bool HasValue { get; }

    public T Value
    {
        get
        {
            if (!HasValue)
            {
                throw new InvalidOperationException("NullableGeneric has no value.");
            }

            return _value;
        }
    }

    public NullableGeneric(T value)
    {
        _value = value;
        HasValue = true;
    }

    public static NullableGeneric<T> Null => default;

    public override string ToString() => HasValue ? _value?.ToString() ?? "null" : "null";

    /// <summary>
    /// Any T converts to a set value, even a null reference: (string)null gives HasValue true, and
    /// ToString prints null.
    /// </summary>
    public static implicit operator NullableGeneric<T>(T value) => new(value);
}
