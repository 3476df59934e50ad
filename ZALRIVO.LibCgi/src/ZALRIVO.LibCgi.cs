/*
 * Both constructors hand their arguments unchanged to the base Exception.
 */
using System;

namespace ZALRIVO.LibCgi
{
	public class ResponseException : Exception
	{
		
		public ResponseException(string msg) : base(msg)
		{}
	

		/// <summary>
		/// The cause becomes InnerException.
		/// </summary>
		public ResponseException(string msg, Exception e) : base(msg,e)
		{}
		
	}
}
