/*
 * Throws ObjectDisposedException carrying the given type's full name; a null type yields
 * ArgumentNullException instead.
 */
namespace Internals.Disposal
{
    using System;

    internal static class DisposeHelper
    {
        public static void ThrowObjectDisposedException(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            throw new ObjectDisposedException(type.FullName);
        }
    }
}
