namespace Internals.Synchronization.Properties {
    using System;

    /// <summary>
    /// Extends IDisposable, so holders must dispose it when they are done.
    /// </summary>
    interface IThreadSafeProperty<T> : IDisposable {
        bool OnlySafeValue { get; }
        T SafeValue { get; set; }
        T UnsafeValue { get; set; }
    }
}
