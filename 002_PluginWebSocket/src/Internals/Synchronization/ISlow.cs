namespace Internals.Synchronization {

    /// <summary>
    ///  Provides lazy initialization of a value.
    /// </summary>
    internal interface ISlow<T> {

        /// <summary>
        ///  Gets the value of this <see cref="Slow{T}"/> instance.
        /// </summary>
        T Value {
            get;
        }
    }
}
