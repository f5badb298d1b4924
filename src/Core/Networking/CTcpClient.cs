using System;
using System.IO;
using System.Net.Sockets;
using Brimeto.Core;

namespace Core.Networking
{

	// Implements a smarter/better/more usable version of a tcp client.
	// Designed to have the same exact API across
	// compact framework, c#, and java. Also supports efficient transmission of
	// large amounts of data.
	//
	// This class supports very large data sizes (as long as the memory hog is
	// offloaded to a CTemporaryFile). It uses the
	// ReceiveTimeout/SendTimeout options for minimal cross platform differences.
	// This class is useful for systems that need their own message protocol
	// and don't want to use a web service.
	//
	// The protocol format uses the following wire format:
	//
	// Offset  Type
	// 0       int32: Message Type
	// 4       int64: Command ID
	// 12      int64: Payload Size
	// 20      ...: payload
	//
	//
	public class CTcpClient
	{
		/// <summary>
		/// Set by Connect or Attach and cleared by Close. The two streams below come from this
		/// client and are not cleared by Close.
		/// </summary>
		protected TcpClient m_oTcpClient;
		public Stream m_oStreamIn;	
		public Stream m_oStreamOut;

		protected enum MESSAGETYPE
		{
			Unknown = 0,
			ResultCode = 1,
			UserMessage = 2,
			KeepAlive = 3,
		};

		/// <summary>
		/// Milliseconds, as used by Stream.ReadTimeout and WriteTimeout, so 30000 is 30 seconds.
		/// The value is kept here so that a timeout set before Connect is applied once the stream
		/// exists.
		/// </summary>
		protected int m_nReceiveTimeout = 30000;		
		protected int m_nSendTimeout = 30000;
        /// <summary>
        /// Payloads smaller than this (262144 bytes) are read into memory, and larger ones go to a
        /// CTemporaryFile.
        /// </summary>
        protected int MAX_MEMORYSTREAM_SIZE = (256 * 1024);

		// Constructs a default client
		public CTcpClient()
		{
		}

		// Connects to the server.
		public virtual Result Connect(string sAddress, int nPort)
		{
			try
			{
				m_oTcpClient = new TcpClient();
				m_oTcpClient.Connect(sAddress, nPort);
				m_oStreamIn = m_oTcpClient.GetStream();
                m_oStreamOut = m_oTcpClient.GetStream();
				// These use the fields directly. The property setters only reach the streams once
				// the streams exist.
				m_oStreamIn.ReadTimeout		= m_nReceiveTimeout;
				m_oStreamOut.WriteTimeout	= m_nSendTimeout;

				return Result.Success;
			}
			catch (System.Exception oException)
			{
				return Result.FromException(oException);
			}
		}

        // Converts an already open socket into a CTcpClient. This will be a fast way to
        // go back and forth between the manual TcpListener/AcceptTcpClient classes and
        // periodic polling with socket.Poll/socket.Accept
        public virtual Result Attach(System.Net.Sockets.Socket oSocket, int nSendTimeout, int RecvTimeout)
		{
			try
			{
				m_oTcpClient		= new TcpClient();
				// The TcpClient takes over the caller's socket, so Close on this object closes
				// that socket too.
				m_oTcpClient.Client	= oSocket;
				m_oStreamIn			= m_oTcpClient.GetStream();
                m_oStreamOut        = m_oTcpClient.GetStream();

				// This goes through the properties so the values are both stored and applied to
				// the streams just created.
				ReceiveTimeout	= RecvTimeout;
                SendTimeout     = nSendTimeout;

				return Result.Success;
			}
			catch (System.Exception oException)
			{
				return Result.FromException(oException);
			}
		}

		// Writes arbitrary data to the wire. Try to minimize the number of write calls
        // as every write separately is less efficient due to the packetizing overhead.
        public virtual Result Write(byte[] oData, int nSize)
        {
			try
			{
                m_oStreamOut.Write(oData, 0, nSize);
				return Result.Success;
			}
			catch (System.Exception oException)
			{
				_CloseIfFatalException(oException);
				return Result.FromException(oException);
			}
		}

		// Forces all buffered data to be written over the socket.
        public virtual Result Flush()
        {
			try
			{
                m_oStreamOut.Flush();
                return Result.Success;
			}
			catch (System.Exception oException)
			{
				return Result.FromException(oException);
			}
		}

		/// <summary>
		/// Any failure other than a thread abort or interrupt closes the connection, because after
		/// a partial read or write the 20-byte header framing can no longer be trusted. An
		/// interrupted thread leaves the socket open.
		/// </summary>
		protected virtual void _CloseIfFatalException(System.Exception oException)
		{
			if (oException is System.Threading.ThreadAbortException)
				return;

			if (oException is System.Threading.ThreadInterruptedException)
				return;

			Close();					
		}

		// Reads a specific size amount of data. Will loop (blockingly) until the
        // amount of data requested has been read. If the other side crashes/terminates,
        // the call will fail.
		public virtual Result Read(byte[] oData, int nSize)
		{
			try
			{
				// An nSize of zero or less skips the loop and succeeds without reading.
				if (nSize > oData.Length)
					return new Result(-1, "Buffer is smaller than the size requested");

				int nOffset			= 0;
				while (nSize > 0)
				{
					// Stream.Read may return fewer bytes than asked for, so keep filling the rest
					// of the buffer. For example, a request for 8 bytes may arrive as 3 and then
					// 5.
					int nBytesRead = m_oStreamIn.Read(oData, nOffset, nSize);
					// Zero bytes means the peer closed its side. The connection itself is not
					// closed here.
					if (nBytesRead == 0)
						return new Result(-1, "Connection reset");

					nSize -= nBytesRead;
					nOffset	 += nBytesRead;

				}

				return Result.Success;
			}
			catch (System.Exception oException)
			{
				_CloseIfFatalException(oException);
				return Result.FromException(oException);
			}
		}

		// Sends a generic, user defined message. This is a general function that is very useful
        // for basic transmission of streams of data.
		public virtual Result WriteMessage(long nCommand, Stream oStream)
		{
			return _WriteMessage(MESSAGETYPE.UserMessage, nCommand, oStream);
		}

		// A special variant of WriteMessage that does not take a command.
        public virtual Result WriteMessage(Stream oStream)
        {
			return _WriteMessage(MESSAGETYPE.UserMessage, -1, oStream);
		}

		// The main writemessage routine. It will add on the relevant wrapping information.
		//
		// The message will be written in this order:
		// nMessageType - 4 bytes
		// nCommand		- 8 bytes
		// nPayloadSize	- 8 bytes
		// oStream		- nPayloadSize bytes
		protected virtual Result _WriteMessage(MESSAGETYPE nMessageType, long nCommand, Stream oStream)
		{
			try
			{
				// BitConverter uses the machine's byte order, so both ends must share it. The
				// header is 4 + 8 + 8 = 20 bytes.
				Result oResult = Write(BitConverter.GetBytes((int)nMessageType), 4);
				if (oResult.Failed()) return oResult;

				oResult = Write(BitConverter.GetBytes(nCommand), 8);
				if (oResult.Failed()) return oResult;

				// The size comes from Length, so the stream must be seekable. The Seek below sends
				// the whole stream whatever its current position.
				long nPayloadSize = oStream.Length;
				oResult = Write(BitConverter.GetBytes(nPayloadSize), 8);
				if (oResult.Failed()) return oResult;

				oStream.Seek(0, SeekOrigin.Begin);

				oResult	= _WriteToSocket(nPayloadSize, oStream);

				return oResult;
			}
			catch (System.Exception oException)
			{
				return Result.FromException(oException);
			}
		}

		// Sends a result code over the wire. Used by the rpc server. Can also be used manually if desired.
		public virtual Result WriteResultCode(Result oError)
		{
			try
			{
				MemoryStream oStream	= new MemoryStream();
				BinaryWriter oWriter	= new BinaryWriter(oStream);

				// The int goes out as 4 bytes, then the string with a length prefix. A null
				// message is sent as an empty string, and _DeserializeErrorMessage maps empty back
				// to null.
				oWriter.Write(oError.m_nError);

				if (oError.m_sError == null)
					oWriter.Write(string.Empty);
				else
					oWriter.Write(oError.m_sError);

				// Flush before _WriteMessage takes the stream's Length.
				oWriter.Flush();

				return _WriteMessage(MESSAGETYPE.ResultCode, -1, oStream);
			}
			catch (System.Exception oException)
			{
				return Result.FromException(oException);
			}
		}

		// Utility routine to parse an error message into a result object
        private Result _DeserializeErrorMessage(Stream oStream)
		{
			try
			{
				BinaryReader oReader	= new BinaryReader(oStream);
				Result oError			= new Result();

				oError.m_nError = oReader.ReadInt32();
				oError.m_sError = oReader.ReadString();

				// An empty string on the wire stands for a null message.
				if (oError.m_sError.Length == 0)
					oError.m_sError = null;

				return oError;
			}
			catch (Exception oException)
			{
				return Result.FromException(oException);
			}
		}

        // Copies a stream to the network. 
        protected virtual Result _WriteToSocket(long nBytesToSend, Stream oStream)
        {
            try
            {
                // Copies in chunks of at most 8192 bytes. For example, 20000 bytes go out as 8192,
                // 8192 and 3616.
                byte[] auData = new byte[8192];

                while (nBytesToSend > 0)
                {
                    // The count is the smaller of the remaining size and the buffer length, so the
                    // cast to int cannot overflow.
                    int nBytesRead  = oStream.Read(auData, 0, (int)Math.Min(nBytesToSend, auData.Length));
                    Result oWrite   = Write(auData, nBytesRead);
                    if (oWrite.Failed())
                        return oWrite;

                    nBytesToSend -= nBytesRead;
                }

				return Result.Success;
            }
            catch (System.Exception oException)
            {
				return Result.FromException(oException);
            }
        }
        
		// Reads a general-purpose, user defined message off the wire.
		// The data will always be read into a stream of some sort. For large amounts of data,
        // see the CTemporaryFile class which can be used as a source handle.
		public virtual Result ReadMessage(out long nCommand, out Stream oStream)
		{
			try
			{
				byte[] aTemp = new byte[8];

				// Command protocol:
				// message type
				// command ID
				// data length
				// data
				Result oResult = Read(aTemp, 4);
				if (oResult.Failed())
				{
					nCommand= -1;
					oStream	= null;
					return oResult;
				}

				// The same 8-byte scratch buffer is reused for all three header fields. Only its
				// first 4 bytes hold the type.
				int nMessageType = BitConverter.ToInt32(aTemp, 0);

				oResult		= Read(aTemp, 8);
				if (oResult.Failed())
				{
					nCommand = -1;
					oStream	= null;
					return oResult;
				}

				nCommand	= BitConverter.ToInt64(aTemp, 0);


				oResult		= Read(aTemp, 8);
				if (oResult.Failed())
				{
					nCommand = -1;
					oStream = null;
					return oResult;
				}

				long nPayloadSize = BitConverter.ToInt64(aTemp, 0);

				// The payload size is taken from the wire as it stands. A negative value makes the
				// MemoryStream constructor throw, and that is returned as a failure.
				oResult = _CreateMessageStream(nPayloadSize, out oStream);
				if (oResult.Failed())
				{
					nCommand = -1;
					oStream = null;
					return oResult;
				}

				oResult = _ReadToStream(nPayloadSize, oStream);
				if (oResult.Failed())
				{
					nCommand = -1;
					oStream = null;
					return oResult;
				}

				// For a result-code message, the return value is the remote Result rather than
				// Success. oStream is then left positioned after the decoded fields.
				if (nMessageType == (int)MESSAGETYPE.ResultCode)
					return _DeserializeErrorMessage(oStream);

				return Result.Success;
			}

			catch (System.Exception oException)
			{
				nCommand= -1;
				oStream = null;

				return Result.FromException(oException);
			}
		}

		// A simpler version of ReadMessage
        public virtual Result ReadMessage(out Stream oStream)
        {
            long nCommand = -1;
            return ReadMessage(out nCommand, out oStream);
        }

        // Convenience routine; useful for waiting until data arrives.
        public virtual Result ReadMessage()
        {
            long nCommand = -1;
            Stream oStream = null;
            return ReadMessage(out nCommand, out oStream);
        }

        // Copies data from the network to a temporary stream.
        protected virtual Result _ReadToStream(long nDataSize, Stream oStream)
        {
            try
            {
                byte[] aTemp        = new byte[8192];
                while (nDataSize > 0)
                {
                    // Read either fills the whole chunk or fails, so the full chunk length is
                    // subtracted and written.
                    int nBytesToWrite   = (int)Math.Min(nDataSize, aTemp.Length);
                    Result oWrite       = Read(aTemp, nBytesToWrite);
                    if (oWrite.Failed())
                        return oWrite;

                    nDataSize -= nBytesToWrite;

                    oStream.Write(aTemp, 0, nBytesToWrite);
                }

                // Rewind so the caller reads the payload from its first byte.
                oStream.Seek(0, SeekOrigin.Begin);

                return Result.Success;
            }
            catch (System.Exception oException)
            {
                return Result.FromException(oException);
            }
        }

		// Allocates a stream of the requested size in the most efficient way possible.
		public virtual Result _CreateMessageStream(long nSize, out Stream oStream)
		{
			try
			{
                // For example, 100000 bytes gives a MemoryStream with that capacity and 300000
                // bytes gives a temporary file. A size of zero gives an empty MemoryStream.
                if (nSize < MAX_MEMORYSTREAM_SIZE)
				{
					oStream = new MemoryStream((int)nSize);
					return Result.Success;
				}

				return CTemporaryFile.Create(out oStream);
			}
			catch (System.Exception oException)
			{
				oStream = null;
				return Result.FromException(oException);
			}
		}

		// Closes down the client socket. Do not use the object after being closed.
		public virtual void Close()
		{
			try
			{
				// m_oTcpClient is set to null on success, so a second Close does nothing.
				if (m_oTcpClient != null)
				{
					// Because socket.Close() is arguably a lot more like "Dispose()", we also
					// need to remember to shutdown the socket.
					if (m_oTcpClient.Client.Connected)
						m_oTcpClient.Client.Shutdown(System.Net.Sockets.SocketShutdown.Both);

					// Shutdown is skipped when not connected, because Socket.Shutdown throws on an
					// unconnected socket.
					m_oTcpClient.Client.Close();
					m_oTcpClient.Close();
					m_oTcpClient = null;
				}
			}
			catch (System.Exception oClose)
			{
				// Failures are only printed, so Close can be called from catch blocks and timer
				// callbacks without throwing.
				System.Diagnostics.Debug.Print("CTcpClient::Close failed: " + oClose);
			}
		}

		// Settings for write attempts that don't terminate
		public virtual int SendTimeout
		{
			get
			{
				return m_nSendTimeout;
			}

			set
			{
				m_nSendTimeout = value;

				// Before Connect or Attach, only the stored value changes. It is applied when the
				// stream is created.
				if (m_oStreamOut != null)
				{
					m_oStreamOut.WriteTimeout = value;
				}	
			}
		}

		// Settings for read attempts that don't terminate
		public virtual int ReceiveTimeout
		{
			get
			{
				return m_nReceiveTimeout;
			}

			set
			{
				m_nReceiveTimeout = value;

				if (m_oStreamIn != null)
				{
					m_oStreamIn.ReadTimeout = value;
				}
			}
		}
	}
}
