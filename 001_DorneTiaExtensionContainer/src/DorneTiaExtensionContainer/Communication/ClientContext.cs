using System.Diagnostics;
using DorneTiaExtensionContainer.Communication.Data;

namespace DorneTiaExtensionContainer.Communication
{
    /// <summary>
    /// Describes a context.
    /// </summary>
    internal sealed class ClientContext
    {
        #region Fields

        /// <summary>
        /// The context information.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ContextData _contextData;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the data.
        /// </summary>
        public ContextData ContextData => _contextData;

        /// <summary>
        /// Gets the session information.
        /// </summary>
        public ClientSession Session => new ClientSession(_contextData.session);

        /// <summary>
        /// Gets the request type.
        /// </summary>
        public int RequestType => _contextData.requestType;

        /// <summary>
        /// Gets the domain.
        /// </summary>
        public string Domain => _contextData.domain;

        /// <summary>
        /// Gets the hash.
        /// </summary>
        public uint Hash => _contextData.hash;

        /// <summary>
        /// Gets the subscription ID.
        /// </summary>
        public uint SubscriptionId => _contextData.subscriptionId;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientContext"/> class.
        /// </summary>
        /// <param name="data">The provider of the context parameters.</param>
        internal ClientContext(ContextData data)
        {
            // ContextData is a struct copy. Session builds a new ClientSession wrapper on every
            // read.
            _contextData = data;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientContext"/> class.
        /// </summary>
        /// <param name="session">The information about the session.</param>
        /// <param name="requestType">The type of the request.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="hash">The hash.</param>
        /// <param name="subscriptionId">The subscription ID.</param>
        public ClientContext(ClientSession session, int requestType, string domain, uint hash, uint subscriptionId)
        {
            // Only session is checked. The domain may be null, and the numeric fields accept any
            // value, including zero.
            if (session is null)
            {
                throw new System.ArgumentNullException(nameof(session));
            }

            // The session's data is copied by value, so this context keeps a snapshot of it.
            _contextData = new ContextData()
            {
                session = session.SessionData,
                requestType = requestType,
                domain = domain,
                hash = hash,
                subscriptionId = subscriptionId
            };
        }

        #endregion
    }
}
