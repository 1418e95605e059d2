namespace DorneTiaExtensionContainer.Communication.Data
{
    /// <summary>
    /// Describes a command.
    /// </summary>
    internal struct CommandData
    {
        /// <summary>
        /// The command is accessible through the host of the instance type <see cref="type"/>.
        /// </summary>
        public string type;

        /// <summary>
        /// The command is executed by invoking the method - including its return type and parameter signature - <see cref="method"/>.
        /// </summary>
        public string method;

        /// <summary>
        /// The arguments of the method - including their types - <see cref="method"/>.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, TypedValueData> arguments;

        /// <summary>
        /// The return value of the method - including its type - <see cref="method"/>..
        /// </summary>
        public TypedValueData? returnValue;
    }
}
