using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Brimeto.Core;

namespace Core.Networking
{
	// A duplex client is similar to a regular client except that it has a background
	// thread that reads data from the server. This allows for "event" type requests
    // coming from the server (such as a messaging site). It also allows for the response
    // of a request to be sent to the client directly, without waiting for the request
    // in the first place (therefore allowing for the client to not need to block on responses).
	//
    // The external interface to the class are those of CTcpClient, except for an additional
    // method to send an asynchronous message to the server, plus an option event handler to
    // fire when a read completes. Note that either a thread (via RecvMessage)
    // OR an event handler can be set to fire off, but not both.
    //
	// When connecting, the client must always initiate a TCP connection using CTcpClient::Connect.
	//
	// The application that uses the CTcpDuplexClient object MUST call CTcpClient::Close when done,
	// even if a disconnect event has been received from the reader thread.
	public partial class CTcpDuplexClient : CTcpClient
	{
        /// <summary>
        /// Carried in the command field of a KeepAlive fragment. A Request is answered with a
        /// Response using the same request ID, and a received Response is dropped by the reader.
        /// </summary>
        public enum KEEPALIVETYPE
        {
            Request     = 1000001,
            Response    = 1000002,
        };

        /// <summary>
        /// The reader loop checks this once per fragment. Clearing it stops the loop only after the
        /// current read returns.
        /// </summary>
        public bool                                         m_bReaderActive;
		protected System.Threading.Thread             		m_oReaderThread;    // Where the background read loop runs
        /// <summary>
        /// Outgoing bytes collect here, already passed through _Encrypt, and are sent by Flush.
        /// Guarded by m_oWriteLock.
        /// </summary>
        protected MemoryStream                              m_oWriteBuffer      = new MemoryStream(16 * 1024);
        protected object                                    m_oWriteLock        = new object();
        /// <summary>
        /// Keyed by request ID. It holds fragments being reassembled and placeholders from
        /// RecvMessage calls waiting for a response. Lock this table before any single fragment.
        /// </summary>
        protected Dictionary<Guid, CDataFragment>           m_oFragmentsRead    = new Dictionary<Guid, CDataFragment>();
        /// <summary>
        /// Entries idle longer than this are dropped. Because the sweep runs every 60000 ms, an
        /// entry can survive up to about 180 seconds.
        /// </summary>
        protected int                                       m_nFragmentExpirationTime           = 120000; // 2 minutes by default.
        protected int                                       m_nFragmentExpirationTimerInterval  = 60000;
        protected System.Threading.Timer                    m_oFragmentExpirationTimer; // How often we check the received message buffer for stale/old data.

        /// <summary>
        /// The first keep alive goes out 20 seconds after Connect, then one every 20 seconds.
        /// </summary>
        protected int                                       m_nKeepAliveTimerInterval = 20000;
        protected System.Threading.Timer                    m_oKeepAliveTimer; // How often we send a keep alive message.

		// Constructs a default client
		public CTcpDuplexClient()
            : base()
        {
		}

        public override Result Connect(String sAddress, int nPort)
        {
            try
            {
                // Reconnecting
                Close();

                Result oResult = base.Connect(sAddress, nPort);
                if (oResult.Failed()) return oResult;

                // Timer callbacks run on thread pool threads alongside user calls. Their writes
                // are serialized only by m_oWriteLock.
                m_oFragmentExpirationTimer  = new System.Threading.Timer(_TimerProcExpiredFragment, null, m_nFragmentExpirationTimerInterval, m_nFragmentExpirationTimerInterval);
                m_oKeepAliveTimer           = new System.Threading.Timer(_TimerProcKeepAlive, null, m_nKeepAliveTimerInterval, m_nKeepAliveTimerInterval);

                // Started last. RecvMessage depends on this thread to deliver responses.
                oResult = StartReaderThread();
                if (oResult.Failed()) return oResult;

                return Result.Success;
            }
            catch (Exception oConnect)
            {
                return Result.FromException(oConnect);
            }
        }

		// Closes down the connection to the server.
		public override void Close()
		{
            try
            {
                // The timers are stopped first so no new keep alive starts while the socket
                // closes. A callback already running may still finish.
                if (m_oFragmentExpirationTimer != null)
                {
                    m_oFragmentExpirationTimer.Dispose();
                    m_oFragmentExpirationTimer = null;
                }
            }
            catch (System.Exception oClose)
            {
                System.Diagnostics.Debug.Print("CTcpDuplexClient::Close failed: " + oClose);
            }

            try
            {
                if (m_oKeepAliveTimer != null)
                {
                    m_oKeepAliveTimer.Dispose();
                    m_oKeepAliveTimer = null;
                }
            }
            catch (System.Exception oClose)
            {
                System.Diagnostics.Debug.Print("CTcpDuplexClient::Close failed: " + oClose);
            }

            // The reader thread and m_bReaderActive are left as they are.
            base.Close();

            // Drops bytes not yet flushed. Close can be reached from a failed Flush while the same
            // thread holds m_oWriteLock inside _WriteFragment. Monitor locks are reentrant, so
            // this does not block.
            lock (m_oWriteLock)
            {
                m_oWriteBuffer.SetLength(0);
                m_oWriteBuffer.Seek(0, SeekOrigin.Begin);
            }
        }

        // Sends a generic, user-defined request to the server asynchronously. The reader thread
		// will read the response and process it as needed.
		//
		// nCommand		- integer user defined command number
		// oStream		- entire data of the command buffer.
		// nRequestID	- a RequestID that will be filled in by this class.
		//
		// If you send more requests than receives, the reader thread and the sender thread
		// will deadlock.
        public virtual Result SendRequest(long nCommand, Stream oStream, out Guid nRequestID)
        {
            try
            {
                // The total is fixed from Length before sending. Each fragment carries at most
                // 2048 bytes of it.
                long nRemainingSize = oStream.Length;
                oStream.Seek(0, SeekOrigin.Begin);

                // Each request gets a new ID, and the response must carry the same ID for
                // RecvMessage to find it.
                nRequestID = Guid.NewGuid();

                // A do-while, so an empty stream still sends one final fragment of size 0. For
                // example, 5000 bytes go out as 2048, 2048 and 904, and only the last is marked
                // final.
                do
                {
                    Result oWrite = _WriteFragment(MESSAGETYPE.UserMessage, nCommand, nRequestID, oStream, ref nRemainingSize);
                    if (oWrite.Failed()) 
						return oWrite;
                }
                while (nRemainingSize > 0);

                return Result.Success;
            }
            catch (Exception oException)
            {
                nRequestID = Guid.Empty;
                return Result.FromException(oException);
            }
        }

		// Blocks (with a timeout) until a response to the given request has been read.
        public virtual Result RecvMessage(Guid nRequestID, int nRequestTimeout, out long nCommand, out Stream oStream)
        {
            try
            {
                // We don't allow recv's and event handlers to be set/mixed (it would make decoding really messy)
                if (EventFinalFragmentRead != null)
                {
                    nCommand    = -1;
                    oStream     = null;

                    return new Result(WINERROR.ERROR_ALREADY_EXITS, "An async handler has been registered.");
                }

                CDataFragment oFragment = null;

                // Retrieve a previously queued request for this, if there is one.
                lock (m_oFragmentsRead)
                {
                    // Either the reader already stored a response under this ID, or a placeholder
                    // is added for the reader to fill.
                    m_oFragmentsRead.TryGetValue(nRequestID, out oFragment);

                    if (oFragment == null)
                    {
                        // We can also receive the response quicker than the request, so create it early if needed.
                        oFragment = new CDataFragment(long.MinValue, nRequestID);
                        m_oFragmentsRead[nRequestID] = oFragment;
                    }
                }

                // Wait ends when the fragment is pulsed, either by the reader or by
                // _ReleaseAllWaitingClients after a disconnect.
                if (!oFragment.Wait(nRequestTimeout))
                {
                    // Failure paths here report int.MinValue as the command, not the -1 used by
                    // CTcpClient.
                    nCommand    = int.MinValue;
                    oStream     = null;

                    // We no longer can recover this connection. This is because if this was just a timeout
                    // which does happen, the reader thread is unaware of it and will call oFragment.Pulse() on
                    // a subsequent request. However, the oFragment object has been removed from the hash table,
                    // so the reader thread will write the buffer into oFragment, and then pulse it, without
                    // anyone reading the buffer at all.
                    {
                        Close();
                    }

                    return new Result(WINERROR.ERROR_TIMEOUT, "Timeout");
                }
                
                // The fragment is locked because the reader thread writes into it under the same
                // lock.
                lock (oFragment)
                {
                    if (oFragment.IsErrorFragment())
                    {
                        nCommand    = int.MinValue;
                        oStream     = null;

                        return oFragment.m_oResult;
                    }

                    nCommand    = oFragment.m_nCommand;
                    oStream     = oFragment.m_oStream;
                    oStream.Seek(0, SeekOrigin.Begin);

                    // Now wipe the object clean so the object can be reused in the future.
                    oFragment.Reset();
                }

                // And lastly, remove this hash table so other people don't get the wrong fragment.
                lock (m_oFragmentsRead)
                {
                    // The entry is removed only after its data is taken. A later fragment for this
                    // ID starts a new entry.
                    m_oFragmentsRead.Remove(nRequestID);
                }

                return Result.Success;
            }
            catch (Exception oException)
            {
                if (oException is System.Threading.ThreadAbortException)
                {
                    nCommand    = int.MinValue;
                    oStream     = null;

                    return new Result(-1, "Not connected");
                }

                nCommand    = int.MinValue;
                oStream     = null;

                return Result.FromException(oException);
            }
        }

        // Background thread routine that processes fragments that are read.
        // To receive the command's real payload, an event handle must be registered.
        // Must not be used with blocking calls to get command responses.
        protected virtual Result _ProcessIncomingFragments()
        {
            try
            {
                // Checked once per fragment. Clearing the flag does not end a read that is already
                // blocked.
                while (m_bReaderActive)
                {
                    MESSAGETYPE  nMessageType    = MESSAGETYPE.Unknown;
                    long        nCommand        = long.MinValue;
                    Guid        nRequestID      = Guid.Empty;
                    MemoryStream oStream        = null;
                    bool        bFinalFragment  = false;

                    Result oResult = _ReadFragment(out nMessageType, out nCommand, out nRequestID, out oStream, out bFinalFragment);
                    if (oResult.Failed())
                        return oResult;

                    // Keep alive messages are handled at a low level.
                    if (nMessageType == MESSAGETYPE.KeepAlive)
                    {
                        // Compared with the int value carried in the command field. A keep alive
                        // Response falls through to continue and is dropped.
                        if (nCommand == (int)KEEPALIVETYPE.Request)
                        {
                            // The reply reuses the sender's request ID. A failed reply ends the
                            // loop and so the reader thread.
                            oResult = _SendKeepAliveResponse(nRequestID);
                            if (oResult.Failed())
                                return oResult;
                        }

                        continue;
                    }

                    _OnFragmentRead(nMessageType, nCommand, nRequestID, oStream, bFinalFragment);
                }

                // Reached only when m_bReaderActive was cleared. The thread passes this result to
                // _OnReaderDisconnected.
                return new Result(WINERROR.ERROR_CANCELLED, "Cancelled.");
            }
            catch (System.Exception oException)
            {
                return Result.FromException("_ThreadProcRead", oException);
            }
        }

        // Sends a generic, user-defined request to the client. Should be called from the read handler.
        // nCommand ignored if the message type is an error.
        public virtual Result SendResponse(long nCommand, Stream oStream, Guid nRequestID)
        {
            // nRequestID must be the received one so the peer's RecvMessage can match it.
            return _SendMessage(MESSAGETYPE.UserMessage, nCommand, oStream, nRequestID);
        }

        // Sends a generic, user-defined request to the client. Should be called from the read handler.
        public virtual Result SendResponse(Result oResult, Guid nRequestID)
        {
            try
            {
                MemoryStream oStream    = new MemoryStream();
                BinaryWriter oWriter    = new BinaryWriter(oStream);

                oWriter.Write(oResult.m_nError);
                // Same encoding as CTcpClient.WriteResultCode: a 4-byte code, then a
                // length-prefixed string, with null sent as empty.
                oWriter.Write(oResult.m_sError ?? string.Empty);

                return _SendMessage(MESSAGETYPE.ResultCode, -1, oStream, nRequestID);
            }
            catch (System.Exception oException)
            {
                return Result.FromException(oException);
            }
        }


		// Event delegate for when data is received; can be used as an alternative to the blocking
		// RecvMessage call.
        public delegate void ReaderDisconnected(CTcpDuplexClient oDuplexClient, Result oResult);
        /// <summary>
        /// Handlers receive the completed fragment on thread pool threads, with one queued task per
        /// handler.
        /// </summary>
        public delegate void OnFinalFragmentRead(CDataFragment oFragment, CTcpDuplexClient oClient);

        public event ReaderDisconnected EventReaderDisconnected;
        public event OnFinalFragmentRead EventFinalFragmentRead;

        // Routine used when the reader thread bails out. All outstanding clients need
        // to be released and notified that the connection has been closed.
        protected virtual void _ReleaseAllWaitingClients(Result oError)
        {
            try
            {
                // Locks are taken table first, then fragment. No shown path takes them in the
                // other order.
                lock (m_oFragmentsRead)
                {
                    foreach( CDataFragment oFragment in m_oFragmentsRead.Values)
                    {
                        lock (oFragment)
                        {
                            // Each waiter gets the disconnect result instead of data.
                            oFragment.m_oResult = oError;
                            oFragment.Pulse();
                        }
                    }

                    // Cleared so later fragments for these IDs start new entries.
                    m_oFragmentsRead.Clear();
                }
            }
            catch (System.Exception oException)
            {
				System.Diagnostics.Debug.Print("_ReleaseAllWaitingClients failed: " + oException);
			}
        }

        protected virtual void _OnReaderDisconnected(CTcpDuplexClient oDuplexClient, Result oResult)
        {
            try
            {
                // Waiters are released before the event fires, so blocked RecvMessage calls can
                // return before handlers run.
                _ReleaseAllWaitingClients(oResult);

                if (EventReaderDisconnected != null)
                    EventReaderDisconnected(oDuplexClient, oResult);
            }
            catch (System.Exception oException)
            {
				System.Diagnostics.Debug.Print("_OnReaderDisconnected failed: " + oException);
			}
        }

        protected virtual void _OnFragmentRead(MESSAGETYPE nMessageType, long nCommand, Guid nRequestID, MemoryStream oStream, bool bFinalFragment)
        {
            try
            {
                // Processes a fragment read over the wire.
                CDataFragment oFragment = null;

                lock (m_oFragmentsRead)
                {
                    // The first fragment for an ID creates the entry. If RecvMessage got there
                    // first, its placeholder is reused.
                    if (!m_oFragmentsRead.TryGetValue(nRequestID, out oFragment))
                    {
                        // Store the command the first time we read a buffer belonging to it.
                        oFragment = new CDataFragment(nCommand, nRequestID);
                        m_oFragmentsRead[nRequestID] = oFragment;
                    }
                }

                // Store this cached data.
                lock (oFragment)
                {
                    // A placeholder made by a waiting RecvMessage has no command yet.
                    oFragment.m_nCommand = nCommand;
                    // Appends this fragment's data. There is no offset field, so fragments for one
                    // ID must arrive in order.
                    oFragment.Write(oStream, bFinalFragment);

                    if (bFinalFragment)
                    {
                        // A result-code payload is decoded into the fragment's result. If decoding
                        // fails, neither Pulse nor the listeners run, so a waiting RecvMessage
                        // ends only by its timeout.
                        if (nMessageType == MESSAGETYPE.ResultCode)
                        {
                            // If we can't convert this to a result code, skip it.
                            Result oResult = oFragment.ConvertStreamToResultCode();
                            if (oResult.Failed())
                                return;
                        }
                        else
                        {
                            // Rewound so the waiter or handler reads from the start.
                            oFragment.m_oStream.Seek(0, SeekOrigin.Begin);
                        }

                        oFragment.Pulse();
                    }
                }

                if (bFinalFragment)
                {
                    // Called outside the fragment lock, so the lock is not held while handlers are
                    // queued.
                    _NotifyEventListeners(oFragment);
                }
            }
            catch (System.Exception oException)
            {
				System.Diagnostics.Debug.Print("_OnPacketRead failed: " + oException);
			}
        }

        // Periodically we walk our received fragment table to see if any fragments
        // have taken too long to be serviced. If so, we remove the fragment.
        protected virtual void _TimerProcExpiredFragment(Object oData)
        {
            try
            {
                // Ages are measured in local time from DateTime.Now against each fragment's
                // m_dLastWriteTime.
                TimeSpan oMaxFragmentAge        = TimeSpan.FromMilliseconds(m_nFragmentExpirationTime);
                DateTime oNow                   = DateTime.Now;

                lock (m_oFragmentsRead)
                {
                    // Since we can't really remove entries from the hash table while enumerating
                    // it, we have enumerate twice to remove the stale data.
                    List<Guid> aFragmentsToRemove = new List<Guid>();
                    // Runs on a timer thread. Holding the table lock keeps the reader from adding
                    // entries during the sweep.
                    foreach (KeyValuePair<Guid, CDataFragment> kvFragment in m_oFragmentsRead)
                    {
                        TimeSpan oAge = oNow - kvFragment.Value.m_dLastWriteTime;
                        if (oAge > oMaxFragmentAge)
                            aFragmentsToRemove.Add(kvFragment.Key);
                    }

                    foreach (Guid nKey in aFragmentsToRemove)
                    {
                        m_oFragmentsRead.Remove(nKey);
                    }
                }
            }
            catch (System.Exception oException)
            {
				System.Diagnostics.Debug.Print("_TimerProcExpiredFragment failed: " + oException);
			}
        }

        // Periodically writes a keep alive message.
        // Can be used to detect a broken connection.
        protected virtual void _TimerProcKeepAlive(Object oData)
        {
            // Runs on a thread pool thread every 20 seconds. A failed send closes the whole
            // connection.
            Result oResult = _SendKeepAlive();
            if (oResult.Failed())
            {
                Close();
                return;
            }
        }

        protected virtual Result _SendKeepAlive()
        {
            // A size of 0 sends a single final fragment made only of the 33-byte header, which
            // also flushes the write buffer.
            long    nRemainingSize  = 0;
            // Each keep alive gets a new ID, and the peer echoes it in its Response.
            Guid    nRequestID      = Guid.NewGuid();

            // A keep alive message is just a meaningless empty message type that doesn't do anything on the remote side.
            Result oResult = _WriteFragment(MESSAGETYPE.KeepAlive, (int)KEEPALIVETYPE.Request, nRequestID, new MemoryStream(), ref nRemainingSize);
            if (oResult.Failed())
                return oResult;

            return Result.Success;
        }

        protected virtual Result _SendKeepAliveResponse(Guid nRequestID)
        {
            long nRemainingSize = 0;

            Result oResult = _WriteFragment(MESSAGETYPE.KeepAlive, (int)KEEPALIVETYPE.Response, nRequestID, new MemoryStream(), ref nRemainingSize);
            if (oResult.Failed())
                return oResult;

            return Result.Success;
        }

        // Notifies any event hander listeners of a received message.
        protected virtual void _NotifyEventListeners(CDataFragment oFragment)
        {
            try
            {
                if (EventFinalFragmentRead == null)
                    return;

                // It might be a one-time thing, or some sort of messaging system.
                // Either way, it's not tracked in our database.
                lock (m_oFragmentsRead)
                {
                    // With listeners registered, the entry is removed before they run, so
                    // RecvMessage is not used in this mode.
                    m_oFragmentsRead.Remove(oFragment.m_nRequestID);
                }

                Delegate[] aoDelegates = EventFinalFragmentRead.GetInvocationList();
                for (int n = 0; n < aoDelegates.Length; n++)
                {
                    // Each handler is queued separately, so handlers run concurrently, in no set
                    // order, and all share the same CDataFragment.
                    OnFinalFragmentRead oCallback = (OnFinalFragmentRead)aoDelegates[n];

                    QueueTask(delegate()
                    {
                        try
						{
							// oCallback is declared inside the loop, so each queued delegate calls
							// its own handler.
							oCallback(oFragment, this);
                        }
						catch (System.Exception oException)
						{
					        System.Diagnostics.Debug.Print("_NotifyEventListeners throw exception: " + oException);
						}
                    });
                }
            }
            catch (System.Exception oException)
            {
				System.Diagnostics.Debug.Print("_NotifyEventListeners failed: " + oException);
			}
        }

        // Task support - queueing the delegate executes it async from this thread.
        public static void QueueTask(Action oAction)
        {
            // An exception escaping oAction on a thread pool thread ends the process, so the shown
            // callers wrap their work in try/catch.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate (Object oData)
            {
                oAction.Invoke();
            });
        }

		/// <summary>
		/// Same fragmenting as SendRequest, but with a caller-supplied message type and request ID.
		/// </summary>
		protected virtual Result _SendMessage(MESSAGETYPE nMessageType, long nCommand, Stream oStream, Guid nRequestID)
		{
			try
			{
				long nRemainingSize = oStream.Length;
				oStream.Seek(0, SeekOrigin.Begin);

				do
				{
					Result oWrite = _WriteFragment(nMessageType, nCommand, nRequestID, oStream, ref nRemainingSize);
					if (oWrite.Failed())
						return oWrite;
				}
				while (nRemainingSize > 0);

				return Result.Success;
			}
			catch (Exception oException)
			{
				return Result.FromException(oException);
			}
		}

		/// <summary>
		/// One fragment on the wire is type (4 bytes), command (8), request ID (16), final flag
		/// (1), payload size (4), then up to 2048 payload bytes, giving a 33-byte header. nSize is
		/// the message's remaining size and is reduced by the bytes sent.
		/// </summary>
		protected virtual Result _WriteFragment(MESSAGETYPE nMessageType, long nCommand, Guid nRequestID, Stream oStream, ref long nSize)
		{
			try
            {
                // Note - we don't need _WriteFragment to be threadsafe this
                // far down the function stack, but we do need synchronization
                // at the outer levels where the lock takes longer.
                lock (m_oWriteLock)
                {
                    // The lock keeps one fragment contiguous on the wire. Fragments of different
                    // messages may still interleave, which is why each carries its request ID.
                    Result oResult = Write(BitConverter.GetBytes((int)nMessageType), 4);
                    if (oResult.Failed()) return oResult;

                    oResult = Write(BitConverter.GetBytes(nCommand), 8);
                    if (oResult.Failed()) return oResult;

                    oResult = Write(nRequestID.ToByteArray(), 16);
                    if (oResult.Failed()) return oResult;

                    // For example, with 5000 bytes remaining this sends 2048 and leaves 2952. When
                    // 904 remain, the fragment is 904 bytes and marked final.
                    int nFragmentSize   = (int)Math.Min(nSize, 2048);
                    bool bFinalPart     = nFragmentSize == nSize;

                    // BitConverter.GetBytes(bool) yields exactly one byte.
                    oResult = Write(BitConverter.GetBytes(bFinalPart), 1);
                    if (oResult.Failed()) return oResult;

                    oResult = Write(BitConverter.GetBytes(nFragmentSize), 4);
                    if (oResult.Failed()) return oResult;

                    // Write the actual content.
                    if (nFragmentSize > 0)
                    {
                        oResult = _WriteToSocket(nFragmentSize, oStream);
                        if (oResult.Failed()) return oResult;
                    }

                    // Update the user's buffer to reflect the data written.
                    nSize -= nFragmentSize;

                    // Force the data out so it doesn't stick around in the send buffer forever waiting for another fragment.
                    {
                        // Non-final fragments stay in m_oWriteBuffer until it passes 16 KiB or a
                        // final fragment is written.
                        if (bFinalPart)
                        {
                            oResult = Flush();
                            if (oResult.Failed()) return oResult;
                        }
                    }

                    return Result.Success;
                }
			}
			catch (System.Exception oException)
			{
				return Result.FromException("CTcpDuplexClient::_WriteFragment", oException);
			}
		}

        // Low level override that provides additional send buffering for performance.
		public override Result Write(byte[] oData, int nSize)
		{
			try
			{
                // The check runs before appending, so the buffer can exceed 16 KiB by up to one
                // write.
                if (m_oWriteBuffer.Length > (16 * 1024))
                {
                    Result oFlush = Flush();
                    if (oFlush.Failed()) return oFlush;
                }

                // Changes the caller's array in place before buffering. No lock is taken here, and
                // all shown callers hold m_oWriteLock.
                _Encrypt(oData, nSize);
				m_oWriteBuffer.Write(oData, 0, nSize);

                return Result.Success;
			}
			catch (System.Exception oException)
			{
				return Result.FromException(oException);
			}
		}

        // Low level override that decodes the data read from the wire.
		public override Result Read(byte[] oData, int nSize)
		{
            Result oResult = base.Read(oData, nSize);
            if (oResult.Failed())
                return oResult;

            // Reverses _Encrypt. Every header and payload byte read passes through here, matching
            // Write on the sending side.
            _Decrypt(oData, nSize);
            return Result.Success;
        }

        // Bare bones encryption support. This keeps remote users using a packet sniffer/3rd party
        // from easily figuring out what's going on, though the actual encryption strength is pretty poor.
        protected virtual void _Encrypt(byte[] oData, int nSize)
        {
            // XOR with the same constant on both sides, so applying it twice restores the data.
            // Both ends must use the same value.
            for (int n = 0; n < nSize; n++)
                oData[n] ^= 189;
        }

        protected virtual void _Decrypt(byte[] oData, int nSize)
        {
            for (int n = 0; n < nSize; n++)
                oData[n] ^= 189;
        }

        // Low level override that provides additional send buffering for performance.
        public override Result Flush()
        {
			try
			{
                if (m_oWriteBuffer.Length == 0)
                    return Result.Success;

                // base.Write bypasses this class's Write, so buffered bytes are not passed through
                // _Encrypt again. GetBuffer can be longer than the data, hence the explicit
                // Length.
                Result oWrite = base.Write(m_oWriteBuffer.GetBuffer(), (int)m_oWriteBuffer.Length);
                if (oWrite.Failed())
                    return oWrite;

                // The buffer is cleared only after a successful write.
                m_oWriteBuffer.SetLength(0);                                                // Reset the write pointer back to 0
                m_oWriteBuffer.Seek(0, SeekOrigin.Begin);

                return base.Flush();
			}
			catch (System.Exception oException)
			{
				return Result.FromException(oException);
			}
        }

		// Starts reading data from the server from a background thread. Once started, you can RecvMessage.
		public virtual Result StartReaderThread()
		{
			try
			{
				// lock(this) serializes concurrent starts.
				lock (this)
				{
                    // Any previous reader is stopped before the flag is set true again.
                    _StopReaderThread();

					m_bReaderActive = true;
					m_oReaderThread = new System.Threading.Thread(() =>
					{
                        Result oResult = _ProcessIncomingFragments();
						// Runs on the reader thread once the loop returns, so waiters are released
						// and listeners told of the disconnect.
						_OnReaderDisconnected(this, oResult);
					});

					// A background thread, so it does not keep the process alive.
					m_oReaderThread.IsBackground	= true;
					m_oReaderThread.Name			= "CTcpDuplexCount::ReaderThread";
					m_oReaderThread.Start();

					return Result.Success;
				}
			}
			catch (Exception oThreadCreate)
			{
				return Result.FromException(oThreadCreate);
			}
		}

        // Shuts down the reader thread.
        private void _StopReaderThread()
        {
            try
            {
				// Cleared first so the loop stops at its next check.
				m_bReaderActive	= false;
                if (m_oReaderThread != null)
                {
                    try
                    {
                        if (m_oReaderThread.IsAlive)
                        {
                            // Interrupt only takes effect while the thread is waiting, sleeping or
                            // joining. _CloseIfFatalException leaves the socket open on
                            // ThreadInterruptedException.
                            m_oReaderThread.Interrupt();
                            // Waits at most 2 seconds. The reference is dropped afterwards whether
                            // or not the thread has ended.
                            m_oReaderThread.Join(TimeSpan.FromSeconds(2));
                        }
                    }
                    catch (Exception oException)
                    {
						System.Diagnostics.Debug.Print("_StopReaderThread failed: " + oException);
					}

                    m_oReaderThread = null;
                }
			}
            catch (Exception oException)
			{
				System.Diagnostics.Debug.Print("_StopReaderThread failed: " + oException);
			}
		}
	}
}
