/*
 * Casts an object to T, or throws naming the expected and actual types.
 */
namespace DorbeFen;

public static class Objects
{
    public static T VerifyType<T>(this object @object) => @object is T value
        ? value
        : throw new InvalidOperationException($"Expected object of type {typeof(T).Name} but was {@object.GetType().Name}");
}
