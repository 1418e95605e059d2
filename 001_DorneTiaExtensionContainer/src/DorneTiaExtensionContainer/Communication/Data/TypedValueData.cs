using System;
using DorneTiaExtensionContainer.Communication.Converters;

namespace DorneTiaExtensionContainer.Communication.Data
{
    /// <summary>
    /// Describes a typed value.
    /// </summary>
    internal struct TypedValueData
    {
        /// <summary>
        /// Describes the expected type of the value.
        /// </summary>
        public string type;

        /// <summary>
        /// The value.
        /// </summary>
        public object value;

        /// <summary>
        /// Initializes a new instance of the <see cref="TypedValueData"/> structure using the specified arguments.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="type">The type; use <see langword="null"/> if the type shall be retrieved from the actual instance <paramref name="value"/>.</param>
        /// <param name="validate"><see langword="true"/> if the compatibility between the byte order of the actual instance <paramref name="value"/> and the type <paramref name="type"/> shall be checked; otherwise, <see langword="false"/>.</param>
        public TypedValueData(object value, Type type, bool validate)
        {
            // Validate the parameters
            if (type is null)
            {
                // A type is always required. Callers that infer it must resolve it from the value
                // before calling.
                throw new ArgumentNullException(nameof(type));
            }

            // Validate the compatibility of the value and the type
            if (value != null & validate)
            {
                // A null value skips the check, because it has no runtime type. A typed null is
                // therefore accepted for any type.
                Type actualValueType = value.GetType();
                // For example, type Object with a String value passes, while type String with an
                // Int32 value throws.
                if (type != actualValueType && !type.IsAssignableFrom(actualValueType))
                {
                    throw new ArgumentException
                    (
                        $"The specified type '{type}' cannot be assigned to an instance of the type " +
                        (actualValueType is null
                            ? $"of the specified value because it is null."
                            : $"'{actualValueType}' of the specified value."),
                        nameof(type)
                    );
                }
            }

            // Update the members of the new instance
            string originalType = type.Name;
            // Only Type.Name is stored, without the namespace. For example, System.Int32 becomes
            // "Int32" and List<int> becomes "List`1", before any converter runs.
            this.type = NameConverter.Converter is null ? originalType : NameConverter.Converter(originalType);
            this.value = value;
        }
    }
}
