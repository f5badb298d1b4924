/*
 * Reads the header fields and payload of one fragment from the duplex connection and returns the
 * payload as a memory stream.
 */
using System;
using System.IO;
using Brimeto.Core;

namespace Core.Networking
{
	public partial class CTcpDuplexClient
	{
		// Reads one fragment off the wire (Read undoes the XOR), in the order _WriteFragment
		// writes it:
		//
		// nMessageType		- 4 bytes
		// nCommand			- 8 bytes
		// nRequestID		- 16 bytes
		// bFinalFragment	- 1 byte
		// nFragmentSize	- 4 bytes
		// data				- nFragmentSize bytes
		protected virtual Result _ReadFragment(out MESSAGETYPE nMessageType, out long nCommand, out Guid nRequestID, out MemoryStream oStream, out bool bFinalFragment)
		{
			// These defaults stay in place if any read fails or throws. The outputs are set only
			// after every field is read, so a partial fragment never reaches the caller.
			nMessageType	= MESSAGETYPE.Unknown;
			nCommand		= long.MinValue;
			nRequestID		= Guid.Empty;
			oStream			= null;
			bFinalFragment	= false;

			try
			{
				// The Guid is the widest header field, so one 16-byte buffer holds each field in
				// turn, and each read overwrites its start.
				byte[] aTemp = new byte[16];

				Result oResult = Read(aTemp, 4);
				if (oResult.Failed()) return oResult;
				MESSAGETYPE nType = (MESSAGETYPE)BitConverter.ToInt32(aTemp, 0);

				oResult = Read(aTemp, 8);
				if (oResult.Failed()) return oResult;
				long nCommandRead = BitConverter.ToInt64(aTemp, 0);

				oResult = Read(aTemp, 16);
				if (oResult.Failed()) return oResult;
				Guid nRequestIDRead = new Guid(aTemp);

				oResult = Read(aTemp, 1);
				if (oResult.Failed()) return oResult;
				bool bFinal = BitConverter.ToBoolean(aTemp, 0);

				oResult = Read(aTemp, 4);
				if (oResult.Failed()) return oResult;
				int nFragmentSize = BitConverter.ToInt32(aTemp, 0);

				// A zero size gives an empty stream without reading. A negative size throws here
				// and comes back as a failed result.
				byte[] aData = new byte[nFragmentSize];
				if (nFragmentSize > 0)
				{
					oResult = Read(aData, nFragmentSize);
					if (oResult.Failed()) return oResult;
				}

				nMessageType	= nType;
				nCommand		= nCommandRead;
				nRequestID		= nRequestIDRead;
				oStream			= new MemoryStream(aData);
				bFinalFragment	= bFinal;

				return Result.Success;
			}
			catch (System.Exception oException)
			{
				return Result.FromException("CTcpDuplexClient::_ReadFragment", oException);
			}
		}
	}
}
