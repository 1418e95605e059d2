using System;
using System.Diagnostics;
using DorneTiaExtensionContainer.Communication.Data;

namespace DorneTiaExtensionContainer.Communication
{
    /// <summary>
    /// Describes a typed value.
    /// </summary>
    internal sealed class ClientTypedValue
    {
        #region Fields

        /// <summary>
        /// The typed value.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly TypedValueData _typedValueData;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the data.
        /// </summary>
        public TypedValueData TypedValueData => _typedValueData;

        /// <summary>
        /// Gets the value.
        /// </summary>
        public object Value => _typedValueData.value;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientTypedValue"/> class.
        /// </summary>
        /// <param name="data">The provider of the data.</param>
        internal ClientTypedValue(TypedValueData data)
        {
            // The data is taken as is, so its type name has already been through NameConverter.
            _typedValueData = data;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientTypedValue"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="type">The type; use <see langword="null"/> if the type shall be retrieved from the actual instance <paramref name="value"/>.</param>
        /// <param name="validate"><see langword="true"/> if the compatibility between the byte order of the actual instance <paramref name="value"/> and the type <paramref name="type"/> shall be checked; otherwise, <see langword="false"/>.</param>
        internal ClientTypedValue(object value, Type type, bool validate)
        {
            // A null type throws here, because TypedValueData requires one.
            _typedValueData = new TypedValueData(value, type, validate);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates and returns a new instance of the class <see cref="ClientTypedValue"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="type">The type; use <see langword="null"/> if the type shall be retrieved from the actual instance <paramref name="value"/>.</param>
        /// <returns>A new instance of the class <see cref="ClientTypedValue"/>.</returns>
        public static ClientTypedValue Create(object value, Type type)
        {
            // A null value is allowed when a type is given, so a typed null can be sent. Only both
            // being null is rejected.
            if (value is null && type is null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // Validation runs only for an explicit type, because an inferred type always matches
            // the value. For example, Create(5, typeof(long)) throws, since Int64 is not
            // assignable from Int32. Create(5, null) records Int32.
            return new ClientTypedValue(value, type is null ? value.GetType() : type, type != null);
        }

        /// <summary>
        /// Creates and returns a new instance of the class <see cref="ClientTypedValue"/>.
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="value">The value.</param>
        /// <param name="retriever">The method that retrieves the type of the parameter <paramref name="value"/>.</param>
        /// <returns>A new instance of the class <see cref="ClientTypedValue"/>.</returns>
        public static ClientTypedValue Create<T>(T value, Func<T, Type> retriever)
        {
            if (retriever == null)
            {
                throw new ArgumentNullException(nameof(retriever));
            }

            // If the retriever returns null, the type is inferred from the value, as in the
            // overload above.
            return ClientTypedValue.Create(value, retriever.Invoke(value));
        }

        /// <summary>
        /// Creates and returns a new instance of the class <see cref="ClientTypedValue"/>.
        /// </summary>
        /// <typeparam name="T">The type of the instance.</typeparam>
        /// <param name="value">The instance of the type <typeparamref name="T"/>.</param>
        /// <returns>A new instance of the class <see cref="ClientTypedValue"/>.</returns>
        public static ClientTypedValue Create<T>(T value)
        {
            // Null is rejected even though typeof(T) alone would be enough to describe the type.
            if (value is null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // The static type T is recorded, not the runtime type, and nothing is validated. For
            // example, Create<object>("x") records Object.
            return new ClientTypedValue(value, typeof(T), false);
        }

        /// <summary>
        /// Creates and returns a new instance of the class <see cref="ClientTypedValue"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>A new instance of the class <see cref="ClientTypedValue"/>.</returns>
        public static ClientTypedValue Create(string value)
        {
            // Null is sent as an empty string, so the value always has the string type.
            return new ClientTypedValue(value ?? string.Empty, typeof(string), false);
        }

        #endregion
    }
}
