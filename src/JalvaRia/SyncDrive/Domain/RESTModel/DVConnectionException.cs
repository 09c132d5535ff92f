using System;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
	/// <summary>
	/// Marks a DigitalVault connection exception
	/// </summary>
	public class DVConnectionException : DVException
	{
        /// <summary>
        /// Holds the failure kind given at construction. It can be changed later through the public
        /// Code setter.
        /// </summary>
        private ErrorCode _code;
        /// <summary>
        /// HTTP Error Codes
        /// </summary>
        public enum ErrorCode : int
        {
            /// <summary>
            /// No values are given explicitly, so the members run 0 through 7 in declaration order.
            /// Inserting or reordering members changes the number of every member after it, which
            /// matters wherever codes are stored or compared as integers.
            /// </summary>
            ServerUnreachable,
            BadRequest,
            BadGateway,
            Conflict,
            FailedToConnect,
            ProxyAuthRequired,
            PartialContent,
            TariffSelection
        }

		/// <summary>
		/// Returns an instance of DigitalVaultConnectionException with specific HTTP error code
		/// </summary>
		/// <param name="code"></param>		
		/// <param name="message">User friendly exception message.</param>
		public DVConnectionException(ErrorCode code, string message) : base(message)
		{
            // The code is kept alongside the message, so callers can branch on the failure kind
            // without parsing the message text.
            _code = code;
		}

		/// <summary>
		/// Returns an instance of DVConnectionException.
		/// </summary>
		/// <param name="code"></param>
		/// <param name="message">User friendly exception message.</param>
		/// <param name="ex"></param>
		public DVConnectionException(ErrorCode code, string message, Exception ex) : base(message, ex)
		{
            // This overload also passes the inner exception to the base, keeping the original
            // failure available to callers.
            _code = code;
		}        

        /// <summary>
        /// Gets the http response code of a connection exception
        /// </summary>
        public ErrorCode Code
        {
            get { return _code; }
            set { _code = value; }
        }
	}
}
