/*
 * Declares a serializable exception for the sync client whose constructors all pass straight to
 * System.Exception, adding no state of its own.
 */
#region

using System;
using System.Security;
using System.Runtime.Serialization;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

#endregion

namespace QuaneRen.MP2003.SyncService.DataSyncClient
{
	#region DataSyncClientException

	/// <summary>
	/// Base class for DataSyncClient exceptions.
	/// </summary>
	[Serializable()]
	public class DataSyncClientException : Exception
	{
		/// <summary>
		/// Deserialization constructor: the base class restores the message and inner exception
		/// from si, and without this constructor deserializing the type fails despite its
		/// Serializable attribute.
		/// </summary>
		public DataSyncClientException(SerializationInfo si, StreamingContext ctx) : base(si, ctx)
		{
		}

		public DataSyncClientException() : base() {}
		public DataSyncClientException(string message) : base(message) {}
		public DataSyncClientException(string message, Exception innerException) : base(message, innerException) {}
	}

	#endregion
}
