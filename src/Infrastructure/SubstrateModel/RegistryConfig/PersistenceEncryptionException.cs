using System;

namespace Infrastructure.SubstrateModel.RegistryConfig
{
    /// <summary>
    /// Thrown after decryption of a per-user registry value fails. By that point every encrypted
    /// key has already been deleted.
    /// </summary>
    public class PersistenceEncryptionException : Exception
    {
        #region Exception Data Type

        /// <summary>
        /// Identifies which stored value failed to decrypt, so the caller knows what the user must
        /// re-enter.
        /// </summary>
        public enum ExceptionType
        {
            /// <summary>
            /// Explicit values anchor the numbering: UserName is 0 and each member after it counts
            /// up by one.
            /// </summary>
            Undef = -1,
            UserName = 0,
            ProxyCredentials,
            AppTokens,
            ConfigCache,
            UsageCache
        }

        #endregion

        #region Properties

        private ExceptionType _type;

        public ExceptionType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        #endregion

        #region Constructors

        public PersistenceEncryptionException(ExceptionType type)
        {
            this.Type = type;
        }

        public PersistenceEncryptionException(ExceptionType type, string message)
            : base(message)
        {
            this.Type = type;
        }

        public PersistenceEncryptionException(ExceptionType type, string message, Exception ex)
            : base(message, ex)
        {
            this.Type = type;
        }

        #endregion

    }
}
