/*
 * Exception raised for SNMP read failures, such as an empty state table, with the standard
 * constructors including the serialization one.
 */
using System;
using System.Runtime.Serialization;

namespace WelmeRen
{
	[Serializable]
	public class SnmpException : System.Exception
	{
		public SnmpException() { }
		public SnmpException( string message ) : base (message) { }
		public SnmpException( string message, Exception previousException ) : base( message, previousException ) { }
		protected SnmpException( SerializationInfo info, StreamingContext context ) : base( info, context ) { }
	}
}
