using System;

namespace DorneTiaExtensionContainer.Communication.Converters
{
    /// <summary>
    /// Provides a converter that transforms a given name to its path version in TwinCAT.
    /// </summary>
    internal static class NameConverter
    {
        /// <summary>
        /// Gets or sets the conversion method.
        /// </summary>
        public static Converter<string, string> Converter { get; set; }
    }
}
