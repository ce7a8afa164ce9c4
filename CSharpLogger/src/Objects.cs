/*
 * Casts an object to a type, and throws InvalidOperationException naming both the expected and the
 * actual type on a mismatch.
 */
using System;

namespace CSharpLogger;

internal static class Objects
{
    public static T VerifyType<T>(this object @object) => @object is T value
        ? value
        : throw new InvalidOperationException($"Expected object of type {typeof(T).Name} but was {@object.GetType().Name}");
}
