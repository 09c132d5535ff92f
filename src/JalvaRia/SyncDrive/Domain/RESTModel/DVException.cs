/*
 * Declares a family of exception types rooted in DVException, itself a System.Exception, so
 * callers can catch the base to handle every case or a subclass to handle one. Each constructor
 * only forwards its message and optional inner exception to the base, and no type adds fields or
 * behavior.
 */
using System;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
	public class DVException	:	Exception				
	{
		public DVException () : base() {}
		public DVException (string message) : base (message) {}
		/// <summary>
		/// The two-argument form keeps the underlying exception as InnerException, so the original
		/// cause and its stack trace stay available.
		/// </summary>
		public DVException (string message, Exception ex) : base (message, ex) {}
	}

	/// <summary>
	/// Like its siblings, it carries no extra state; only the type tells a catch block which case
	/// occurred.
	/// </summary>
	public class DVAuthenticationException	:	DVException
	{
		public DVAuthenticationException (string message) : base (message) {}
		public DVAuthenticationException (string message, Exception ex) : base (message, ex) {}
	}

	public class DVAllRetryAttemptsFailedException	:	DVException						
	{
		public DVAllRetryAttemptsFailedException (string message) : base (message) {}
		public DVAllRetryAttemptsFailedException (string message, Exception ex) : base (message, ex) {}
	}

	public class DVInternalServerErrorException	:	DVException						
	{
		public DVInternalServerErrorException (string message) : base (message) {}
		public DVInternalServerErrorException (string message, Exception ex) : base (message, ex) {}
	}

	public class DVResourceGoneException	:	DVException						
	{
		public DVResourceGoneException (string message) : base (message) {}
		public DVResourceGoneException (string message, Exception ex) : base (message, ex) {}
	}

	public class DVResourceNotFoundException	:	DVException						
	{
		public DVResourceNotFoundException (string message) : base (message) {}
		public DVResourceNotFoundException (string message, Exception ex) : base (message, ex) {}
	}

	public class DVSuspendedAccountException	:	DVException		
	{
		public DVSuspendedAccountException (string message) : base (message) {}
		public DVSuspendedAccountException (string message, Exception ex) : base (message, ex) {}
	}

	/// <summary>
	/// Besides the base type, only this one has a parameterless constructor, so it can be thrown
	/// without a message.
	/// </summary>
	public class DVTimeoutException	:	DVException						
	{
		public DVTimeoutException () : base () {}
		public DVTimeoutException (string message) : base (message) {}
		public DVTimeoutException (string message, Exception ex) : base (message, ex) {}
	}
}
