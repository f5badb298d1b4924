using System;
using System.IO;
using System.Threading;
using Brimeto.Core;

namespace Core.Networking
{
	// The data of one request or response as CTcpDuplexClient reads it off the wire, one fragment
	// at a time, keyed by its request ID. The reader thread appends each fragment and pulses the
	// object after the final one; a caller blocked in Wait then takes the stream, or the result
	// when the message was a result code or the connection went away.
	//
	// A pulse that comes before the Wait is kept, since a response can arrive before anyone
	// waits for it.
	public class CDataFragment
	{
		public long				m_nCommand;
		public Guid				m_nRequestID;
		public MemoryStream		m_oStream;
		public Result			m_oResult;
		public DateTime			m_dLastWriteTime;	// For expiring fragments nobody collects.

		protected ManualResetEvent m_oDataReady = new ManualResetEvent(false);

		public CDataFragment(long nCommand, Guid nRequestID)
		{
			m_nCommand			= nCommand;
			m_nRequestID		= nRequestID;
			m_dLastWriteTime	= DateTime.Now;
		}

		// Appends the data of one fragment read off the wire.
		public void Write(MemoryStream oStream, bool bFinalFragment)
		{
			if (m_oStream == null)
				m_oStream = new MemoryStream();

			oStream.WriteTo(m_oStream);
			m_dLastWriteTime = DateTime.Now;
		}

		// Blocks until the object is pulsed or the timeout (ms) passes; false on timeout.
		public bool Wait(int nTimeout)
		{
			return m_oDataReady.WaitOne(nTimeout);
		}

		// Releases the caller waiting for this request.
		public void Pulse()
		{
			m_oDataReady.Set();
		}

		// Wipes the data so the object can be reused. The stream already handed out is left open.
		public void Reset()
		{
			m_oStream			= null;
			m_oResult			= null;
			m_dLastWriteTime	= DateTime.Now;
			m_oDataReady.Reset();
		}

		// True when the message carried a failed result code, or the connection was lost.
		public bool IsErrorFragment()
		{
			return m_oResult != null && m_oResult.Failed();
		}

		// Parses a result code message (int32 code, then the message as a BinaryWriter string,
		// empty meaning none; the format of CTcpClient.WriteResultCode) into m_oResult.
		public Result ConvertStreamToResultCode()
		{
			try
			{
				m_oStream.Seek(0, SeekOrigin.Begin);

				BinaryReader oReader	= new BinaryReader(m_oStream);
				Result oResult			= new Result();

				oResult.m_nError = oReader.ReadInt32();
				oResult.m_sError = oReader.ReadString();

				if (oResult.m_sError.Length == 0)
					oResult.m_sError = null;

				m_oResult = oResult;
				m_oStream.Seek(0, SeekOrigin.Begin);

				return Result.Success;
			}
			catch (System.Exception oException)
			{
				return Result.FromException(oException);
			}
		}
	}
}
