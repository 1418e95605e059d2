using System;
using System.Collections.Generic;
using System.Diagnostics;
using DorneTiaExtensionContainer.Communication.Data;

namespace DorneTiaExtensionContainer.Communication
{
    /// <summary>
    /// Describes a command.
    /// </summary>
    internal sealed class ClientCommand
    {
        #region Constants

        /// <summary>
        /// Defines the name of the <i>host</i> parameter of the method <see cref="ClientCommand.Method"/>
        /// that has to be created when querying the TwinCAT engine.
        /// </summary>
        public const string ParameterNameHost = "host";

        /// <summary>
        /// Defines the name of the <i>context</i> parameter of the method <see cref="ClientCommand.Method"/>
        /// that has to be created when querying the TwinCAT engine.
        /// </summary>
        public const string ParameterNameContext = "context";

        #endregion

        #region Fields

        /// <summary>
        /// The command information.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CommandData _commandData;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the data.
        /// </summary>
        public CommandData CommandData => _commandData;

        /// <summary>
        /// Gets the type.
        /// </summary>
        public string Type => _commandData.type;

        /// <summary>
        /// Gets the method.
        /// </summary>
        public string Method => _commandData.method;

        /// <summary>
        /// Gets or sets the arguments.
        /// </summary>
        public IDictionary<string, ClientTypedValue> Arguments
        {
            // Each get builds a new dictionary of new wrappers. Edits to the returned dictionary
            // do not reach the command, so changes must be assigned back through the setter.
            get
            {
                IDictionary<string, TypedValueData> originalArguments = _commandData.arguments;
                // Null means no arguments were ever set, which is different from an empty
                // dictionary.
                if (originalArguments is null)
                {
                    return null;
                }

                Dictionary<string, ClientTypedValue> modifiedArguments = new Dictionary<string, ClientTypedValue>(originalArguments.Count);
                foreach (KeyValuePair<string, TypedValueData> argument in originalArguments)
                {
                    modifiedArguments.Add(argument.Key, new ClientTypedValue(argument.Value));
                }

                return modifiedArguments;
            }
            set
            {
                if (value is null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                // The field is assigned only after the loop finishes. If a later entry throws, the
                // command keeps its previous arguments unchanged.
                Dictionary<string, TypedValueData> originalArguments = new Dictionary<string, TypedValueData>();
                foreach (KeyValuePair<string, ClientTypedValue> argument in value)
                {
                    string argumentName = argument.Key;
                    // The "context" entry is always dropped here. The comparison is ordinal and
                    // case-sensitive, so a key of "Context" is kept.
                    if (string.Equals(argumentName, ParameterNameContext))
                    {
                        continue;
                    }

                    ClientTypedValue argumentValue = argument.Value;
                    if (argumentValue is null)
                    {
                        // The exception's parameter name is the offending argument's key, not
                        // "value".
                        throw new ArgumentNullException(argumentName);
                    }

                    originalArguments.Add(argumentName, argumentValue.TypedValueData);
                }

                // This replaces the whole arguments dictionary rather than merging into it.
                _commandData.arguments = originalArguments;
            }
        }

        /// <summary>
        /// Gets or sets the return value.
        /// </summary>
        public ClientTypedValue ReturnValue
        {
            get
            {
                TypedValueData? originalReturnValue = _commandData.returnValue;

                // Null when the command carries no return value.
                return originalReturnValue.HasValue ? new ClientTypedValue(originalReturnValue.Value) : null;
            }
            set
            {
                if (value is null)
                {
                    // Assigning null clears any stored return value.
                    _commandData.returnValue = null;
                    return;
                }

                _commandData.returnValue = value.TypedValueData;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientCommand"/> class.
        /// </summary>
        /// <param name="data">The provider of the command parameters.</param>
        internal ClientCommand(CommandData data)
        {
            // CommandData is a struct, so this instance holds its own copy. Only the arguments
            // dictionary reference is shared with the source.
            _commandData = data;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientCommand"/> class.
        /// </summary>
        /// <param name="type">The command is accessible through the host of the instance type <paramref name="type"/>.</param>
        /// <param name="method">The command is executed by invoking the method - including its return type and parameter signature - <paramref name="method"/>.</param>
        /// <param name="arguments">The arguments of the method - including their types - <paramref name="arguments"/>.</param>
        public ClientCommand(string type, string method, IDictionary<string, ClientTypedValue> arguments)
        {
            // An empty type or method is rejected too, with ArgumentNullException rather than
            // ArgumentException.
            if (string.IsNullOrEmpty(type))
            {
                throw new ArgumentNullException(nameof(type));
            }

            if (string.IsNullOrEmpty(method))
            {
                throw new ArgumentNullException(nameof(method));
            }

            _commandData = new CommandData()
            {
                type = type,
                method = method
            };

            // A null dictionary leaves arguments null. Unlike the setter, this loop does not
            // filter a "context" key.
            if (arguments != null)
            {
                Dictionary<string, TypedValueData> originalArguments = new Dictionary<string, TypedValueData>(arguments.Count);
                foreach (KeyValuePair<string, ClientTypedValue> argument in arguments)
                {
                    ClientTypedValue argumentValue = argument.Value;
                    if (argumentValue is null)
                    {
                        throw new ArgumentNullException(argument.Key);
                    }

                    originalArguments.Add(argument.Key, argumentValue.TypedValueData);
                }

                _commandData.arguments = originalArguments;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets a string that represents the current instance.
        /// </summary>
        /// <returns>A string that represents the current instance.</returns>
        public override string ToString()
        {
            // For example, type "A" and method "B" give "A.B".
            return Type + '.' + Method;
        }

        #endregion
    }
}
