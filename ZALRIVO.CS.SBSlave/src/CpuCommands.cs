/*
 * Turns incoming PCD telegrams into calls on user-assigned callbacks and builds the reply. Each
 * class implements ISBSlaveRequestHandler for one command family. It checks the request's DataSize
 * against its static SIZE and refuses with NAK while no callback is assigned. It then pops the
 * fields with CRequestDecoder in wire order, range-checks the counts and calls the callback with
 * the request's SBusAddress and Source. Write commands answer ACK from PcdUtils once the callback
 * returns; read commands pack the returned values into a new response with CRequestBuilder. A
 * callback exception becomes a NAK, and so does a null or wrongly sized array from the read
 * callbacks that check it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBSlave
{
	#region PCD_WR_R_W_REQUEST 

	/// <summary>
	/// Handles the write-flag telegrams 0x0B and 0x0D. The payload bits go to OnWriteOF as a
	/// BitArray, addressed to E8 for 0x0B and to A8 otherwise, and the request is answered with
	/// ACK.
	/// </summary>
	public class PcdWrOF_Telegram : ISBSlaveRequestHandler
	{
		/* Request: Write Output Flags Request
		 * 
		 * 0				: command ID
		 * 1 MEDIA
		 * 2 AREA
		 * 3 START ADDRESS
		 * 4 STATUS						<-Flag Bits 7
		 * 5 NO. OF ELEMENTS (bits)
		 * 6 DATA (can be max. 16 byte)
		 * 
		 * 
		 * 
		 * Response
		 * 
		 * ACK for OK & NAK for failed request
		 */



		public static byte[] CMD_IDs = { 0x0B, 0x0D }; // WO, RO

		//MEDIA PHYSICAL NUMBER
		public static int SIZE = 6; //4 header + 1 media + 1 length

		WriteOFHandler m_OnPcdWrOF;
		/// <summary>
		/// Must be assigned before requests arrive; while it is null every request is answered with
		/// NAK.
		/// </summary>
		public WriteOFHandler OnWriteOF
		{
			get { return m_OnPcdWrOF; }
			set { m_OnPcdWrOF = value; }
		}

		#region ISBSlaveRequestHandler Members

		public IRequest HandleSBusRequest(IRequest iRequest)
		{
			// SIZE is only a lower bound here; the exact length is checked further down against
			// the length byte once it has been read.
			if (iRequest.DataSize < SIZE)
				return PcdUtils.CreateNakResponse(iRequest);

			if (m_OnPcdWrOF == null)
				return PcdUtils.CreateNakResponse(iRequest);

			// The pops below must keep this order and these widths (1, 1, 2 and 1 bytes), because
			// each one advances the decoder through the request.
			CRequestDecoder decoder = new CRequestDecoder(iRequest);

			byte cmdId = 0;
			decoder.pop(ref cmdId);

			byte mediaType = 0;
			decoder.pop(ref mediaType);

			short mediaAdr = 0;
			decoder.pop(ref mediaAdr);

			byte byteCount = 0;
			decoder.pop(ref byteCount);


			// The second byte acts as a length: the request must be exactly that value plus 3
			// bytes, and 3..18 bounds the payload to 1..16 bytes. byteCount is the bit count minus
			// one, so up to 128 bits fit into 16 bytes.
			if (mediaType < 3 || mediaType > 18 || byteCount > 127 || iRequest.DataSize != mediaType + 3)
				return PcdUtils.CreateNakResponse(iRequest);

			// Example: a length byte of 4 means a 7-byte request; after the 5 header bytes already
			// popped, 4 - 2 = 2 payload bytes remain.
			byte dataSize = (byte)(mediaType - 2);
			byte[] theData = new byte[dataSize];
			decoder.pop(ref theData, 0, dataSize);

			// BitArray takes bit 0 of the first byte as element 0, so the low-order bit of each
			// byte comes first.
			BitArray areaData = new BitArray(theData);

			// Trims the array to byteCount + 1 bits. With 2 payload bytes and byteCount 9, the
			// callback sees 10 bits and the top 6 bits of the second byte are dropped; a count
			// beyond the payload pads with false bits.
			areaData.Length = byteCount + 1;

			// Command 0x0B (11) maps to E8; any other id routed here, such as 0x0D, maps to A8.
			MediaType media = cmdId == 11 ? MediaType.E8 : MediaType.A8;

			try
			{
				// An exception from the callback is turned into a NAK instead of leaving the
				// handler.
				m_OnPcdWrOF(iRequest.SBusAddress, iRequest.Source, media, mediaAdr, areaData);
				return PcdUtils.CreateAckResponse(iRequest);
			}
			catch (Exception)
			{
				return PcdUtils.CreateNakResponse(iRequest);
			}
		}

		#endregion


	}
	#endregion

	/// <summary>
	/// Handles the RTC reads 6, 0 and 7 for X1, T3 and X2. It asks OnReadRTC for a run of 32-bit
	/// elements and returns them as the response data.
	/// </summary>
	public class PcdRdRTC_Telegram : ISBSlaveRequestHandler
	{
		/* Request  Read from RTC (Real Time Clock) Memory
		 * 
		 * 0				: command ID
		 * 1 COUNT OF CLOCK ELEMENTS (1 element = 32 bit) - 1
		 * 2 START ADDRESS	: 16-bit absolute address within media
		 * 
		 * 
		 * 
		 * Response Read from RTC (Real Time Clock) Memory
		 * 
		 * 0				: command ID
		 * 1
		 * 2
		 * 3				: fill
		 * 4..n				: data
		 * from high byte to low byte
		 * 
		 * n = rest of telegram
		 */

		public static byte[] CMD_IDs = { 6, 0, 7 }; // RO     
		/// <summary>
		/// Exact size: command, element count minus one and a 16-bit start address.
		/// </summary>
		public static int SIZE = 4;

		ReadRTCHandler m_OnPcdRdRTC;
		public ReadRTCHandler OnReadRTC
		{
			get { return m_OnPcdRdRTC; }
			set { m_OnPcdRdRTC = value; }
		}


		#region ISBSlaveRequestHandler Members

		public IRequest HandleSBusRequest(IRequest iRequest)
		{
			if (SIZE != iRequest.DataSize)
				return PcdUtils.CreateNakResponse(iRequest);

			if (m_OnPcdRdRTC == null)
				return PcdUtils.CreateNakResponse(iRequest);

			CRequestDecoder decoder = new CRequestDecoder(iRequest);

			byte cmdId = 0;
			byte byteCount = 0;
			short offset = 0;

			decoder.pop(ref cmdId);
			decoder.pop(ref byteCount);
			decoder.pop(ref offset);

			// Caps the count byte at 31, so at most 32 elements (128 data bytes) are requested.
			if (byteCount > 31)
				return PcdUtils.CreateNakResponse(iRequest);


			try
			{
				MediaType media = MediaType.X1;
				// Ids not listed in the switch keep the X1 default.
				switch (cmdId)
				{
					case 6:
						//X1/Work Memory (read/write; battery-backed) 
						media = MediaType.X1;
						break;
					case 0:
						//T3/Timer (read only)
						media = MediaType.T3;
						break;
					case 7:
						//X2/Stack (read only; battery-backed)
						media = MediaType.X2;
						break;
				}

				// The wire carries the count minus one; a count byte of 2 requests 3 elements and
				// yields 12 response bytes.
				byte cntClocks = (byte)(byteCount + 1);
				int[] clocks = m_OnPcdRdRTC(iRequest.SBusAddress, iRequest.Source, media, offset, cntClocks);

				// The callback must return exactly the requested number of elements; a shorter,
				// longer or null array gives NAK.
				if ((clocks != null) && (cntClocks == clocks.Length))
				{
					IRequest iResp = new CRequest(iRequest, RequestType.Response, null);
					// Capacity is 4 bytes per element because each int is pushed as one 32-bit
					// value.
					CRequestBuilder builder = new CRequestBuilder(iResp, cntClocks * 4);

					for (int i = 0; i < cntClocks; i++)
					{
						builder.push(clocks[i]);
					}
					return iResp;
				}
				else
					return PcdUtils.CreateNakResponse(iRequest);
			}
			catch (Exception)
			{
				return PcdUtils.CreateNakResponse(iRequest);
			}
		}

		#endregion
	}

	/// <summary>
	/// Handles the RTC writes 14, 10 and 15 for X1, T3 and X2. The payload is read as 32-bit values
	/// and passed to OnWriteRTC, then ACK is returned.
	/// </summary>
	public class PcdWrRTC_Telegram : ISBSlaveRequestHandler
	{
		/* Request: Write RTC memory (X1, X2) by address
		 * 
		 * 0				: command ID
		 * 1 MEDIA
		 * 2 AREA
		 * 3 START ADDRESS
		 * 4 NO. OF CLOCK ELEMENTS (32bit)
		 * 5 DATA (High 1)
		 * 6 DATA (High 2)
		 * 7 DATA (Low 1)
		 * 8 DATA (Low 2)
		 * 
		 * ...	to (129+4) bytes max
		 * 
		 * 
		 * 
		 * Response
		 * 
		 * ACK for OK & NAK for failed request
		 */


		public static byte[] CMD_IDs = { 14, 10, 15 }; // WO, RO, WO	
		public static int SIZE = 8;

		WriteRTCHandler m_OnPcdWrRTC;
		public WriteRTCHandler OnWriteRTC
		{
			get { return m_OnPcdWrRTC; }
			set { m_OnPcdWrRTC = value; }
		}

		#region ISBSlaveRequestHandler Members

		public IRequest HandleSBusRequest(IRequest iRequest)
		{
			// Only a lower bound of 4 header bytes plus one 32-bit value; the exact length follows
			// from the length byte.
			if (iRequest.DataSize < SIZE)
				return PcdUtils.CreateNakResponse(iRequest);

			if (OnWriteRTC == null)
				return PcdUtils.CreateNakResponse(iRequest);

			CRequestDecoder decoder = new CRequestDecoder(iRequest);

			byte cmdId = 0;
			decoder.pop(ref cmdId);

			byte mediaType = 0;
			decoder.pop(ref mediaType);

			short mediaAdr = 0;
			decoder.pop(ref mediaAdr);


			// As with the flag write, the second byte is a length and the request must be exactly
			// that value plus 3 bytes; 5..129 allows 1 to 32 values.
			if (mediaType < 5 || mediaType > 129 || iRequest.DataSize != mediaType + 3)
				return PcdUtils.CreateNakResponse(iRequest);


			// After the 4 header bytes, length - 1 bytes remain, and this counts them in whole
			// 32-bit values. Length 5 means an 8-byte request with 4 payload bytes and 1 value;
			// length 129 gives 32 values. Leftover bytes short of a full value are not read.
			byte dataCount = (byte)((mediaType - 1) / 4);
			int[] theData = new int[dataCount];
			decoder.pop(ref theData, 0, dataCount);


			MediaType media = MediaType.X1;
			// Other ids keep the X1 default; the media is chosen outside the try, so only the
			// callback call is guarded.
			switch (cmdId)
			{
				case 14:
					//X1/Work Memory (read/write; battery-backed) 
					media = MediaType.X1;
					break;
				case 10:
					//T3/Timer (read only)
					media = MediaType.T3;
					break;
				case 15:
					//X2/Stack (read only; battery-backed)
					media = MediaType.X2;
					break;
			}

			try
			{
				OnWriteRTC(iRequest.SBusAddress, iRequest.Source, media, mediaAdr, theData);
				return PcdUtils.CreateAckResponse(iRequest);
			}
			catch (Exception)
			{
				return PcdUtils.CreateNakResponse(iRequest);
			}
		}
		#endregion

	}

	/// <summary>
	/// Handles the status reads 20 to 27. The command id itself selects the CPU, so the request
	/// carries no other bytes.
	/// </summary>
	public class PcdStatus_Telegram : ISBSlaveRequestHandler
	{
		/* Request: Read Status Of PCD
		 * 
		 * 0: command ID
		 * 1: ID byte 
		 * 
		 * 
		 * 
		 * Response: Status of PCD
		 * 
		 * 0				: command ID
		 * 1				: status
		 * 
		 */


		public static byte[] CMD_IDs = { 20, 21, 22, 23, 24, 25, 26, 27 }; // RO
		/// <summary>
		/// Exact size: the command id is the whole request.
		/// </summary>
		public static int SIZE = 1;

		ReadStatusHandler m_OnPcdRdStatus;
		public ReadStatusHandler OnReadStatus
		{
			get { return m_OnPcdRdStatus; }
			set { m_OnPcdRdStatus = value; }
		}

		#region ISBSlaveRequestHandler Members

		public IRequest HandleSBusRequest(IRequest iRequest)
		{
			if (SIZE != iRequest.DataSize)
				return PcdUtils.CreateNakResponse(iRequest);

			if (m_OnPcdRdStatus == null)
				return PcdUtils.CreateNakResponse(iRequest);

			CRequestDecoder decoder = new CRequestDecoder(iRequest);

			byte cmdId = 0;
			decoder.pop(ref cmdId);

			// Ids 20..27 map to CPU numbers 0..7; for example 23 asks for CPU 3.
			byte cpuNumber = (byte)(cmdId - 20);
			try
			{
				// The CpuStatus value is narrowed to a single byte for the one-byte reply.
				byte cpuStatus = (byte)m_OnPcdRdStatus(iRequest.SBusAddress, iRequest.Source, cpuNumber);
				IRequest iResp = new CRequest(iRequest, RequestType.Response, null);
				CRequestBuilder builder = new CRequestBuilder(iResp, 1);
				builder.push(cpuStatus);
				builder.update();
				return iResp;
			}
			catch (Exception)
			{
				return PcdUtils.CreateNakResponse(iRequest);
			}
		}

		#endregion
	}

	/// <summary>
	/// Handles read-version 32 by returning a fixed 9-byte ASCII field built from OnReadVersion's
	/// string.
	/// </summary>
	public class PcdVersion_Telegram : ISBSlaveRequestHandler
	{
		/* Request: Read Version of PCD
		 * 
		 * 0: command ID
		 * 
		 * 
		 * 
		 * Response: Version of pcd CPU
		 * 
		 * 0				: command ID
		 * 1 - 9			: Version
		 * 
		 */


		public static byte CMD_ID = 32; // RO     
		public static int SIZE = 1;

		ReadVersionHandler m_OnPcdRdVersion;
		public ReadVersionHandler OnReadVersion
		{
			get { return m_OnPcdRdVersion; }
			set { m_OnPcdRdVersion = value; }
		}

		#region ISBSlaveRequestHandler Members

		public IRequest HandleSBusRequest(IRequest iRequest)
		{
			if (SIZE != iRequest.DataSize)
				return PcdUtils.CreateNakResponse(iRequest);

			if (m_OnPcdRdVersion == null)
				return PcdUtils.CreateNakResponse(iRequest);

			CRequestDecoder decoder = new CRequestDecoder(iRequest);

			byte cmdId = 0;
			decoder.pop(ref cmdId);

			try
			{
				string version = m_OnPcdRdVersion(iRequest.SBusAddress, iRequest.Source);
				if (version != null)
				{
					// Shorter strings are padded with spaces to 9 characters, so "1.0" gains six
					// trailing spaces; PadRight does not shorten longer strings.
					version = version.PadRight(9, ' ');
					byte[] data = Encoding.ASCII.GetBytes(version);
					IRequest iResp = new CRequest(iRequest, RequestType.Response, null);
					CRequestBuilder builder = new CRequestBuilder(iResp, 9);
					// Only the first 9 encoded bytes are pushed, so a longer version is cut to 9
					// characters and the reply length stays fixed.
					builder.push(data, 0, 9);
					builder.update();
					return iResp;
				}
				else
					return PcdUtils.CreateNakResponse(iRequest);
			}
			catch (Exception)
			{
				return PcdUtils.CreateNakResponse(iRequest);
			}
		}

		#endregion

	}

	/// <summary>
	/// Handles read station number 29. No fields follow the command id, so nothing is decoded.
	/// </summary>
	public class PcdRdSBusStationNumber_Telegram : ISBSlaveRequestHandler
	{
		/* Request: Read S-Bus Station Number
		 * 
		 * 0: command ID
		 * 
		 * 
		 * 
		 * Response: 
		 * 
		 * 0				: command ID
		 * 1 Station Number
		 * 
		 */


		public static byte CMD_ID = 29; // RO     
		public static int SIZE = 1;

		ReadSBusStationNumberHandler m_OnPcdRdSBusStationNumber;
		public ReadSBusStationNumberHandler OnReadSBusStationNumber
		{
			get { return m_OnPcdRdSBusStationNumber; }
			set { m_OnPcdRdSBusStationNumber = value; }
		}

		#region ISBSlaveRequestHandler Members

		public IRequest HandleSBusRequest(IRequest iRequest)
		{
			if (SIZE != iRequest.DataSize)
				return PcdUtils.CreateNakResponse(iRequest);

			if (m_OnPcdRdSBusStationNumber == null)
				return PcdUtils.CreateNakResponse(iRequest);

			IRequest iResp;

			try
			{
				// The callback's Int32 result is cast down to one byte for the one-byte reply.
				byte stationNr = (byte)m_OnPcdRdSBusStationNumber(iRequest.SBusAddress, iRequest.Source);
				iResp = new CRequest(iRequest, RequestType.Response, null);
				CRequestBuilder builder = new CRequestBuilder(iResp, 1);
				builder.push(stationNr);
				builder.update();
			}
			catch (Exception)
			{
				// Any exception becomes a NAK, and the single return below sends whichever
				// response was set.
				iResp = PcdUtils.CreateNakResponse(iRequest);
			}

			return iResp;
		}

		#endregion

	}

	/// <summary>
	/// Handles read text 33: asks OnReadTextChar for a run of characters from a numbered text and
	/// returns them as ASCII bytes.
	/// </summary>
	public class PcdRdTextChar_Telegram : ISBSlaveRequestHandler
	{
		/* Request: Read Text Char
		 * 
		 * 0: command ID
		 * 1: NO OF ELEMENTS to be read - 1
		 * 2: TEXT No.
		 * 3: OFFSET (word dom)
		 * 
		 * 
		 * 
		 * Response: 
		 * 
		 * 0	: command ID
		 * 1...	n Read bytes
		 * 
		 */

		public static byte CMD_ID = 33; // RO     
		public static int SIZE = 6;

		ReadTextCharHandler m_OnPcdRdTextChar;
		public ReadTextCharHandler OnReadTextChar
		{
			get { return m_OnPcdRdTextChar; }
			set { m_OnPcdRdTextChar = value; }
		}

		#region ISBSlaveRequestHandler Members

		public IRequest HandleSBusRequest(IRequest iRequest)
		{
			// Exactly 6 bytes: command, count minus one, 16-bit text number and 16-bit offset.
			if (SIZE != iRequest.DataSize)
				return PcdUtils.CreateNakResponse(iRequest);

			if (m_OnPcdRdTextChar == null)
				return PcdUtils.CreateNakResponse(iRequest);

			CRequestDecoder decoder = new CRequestDecoder(iRequest);

			byte cmdId = 0;
			byte byteCount = 0;
			short txtNumber = 0;
			short offset = 0;


			decoder.pop(ref cmdId);
			decoder.pop(ref byteCount);
			decoder.pop(ref txtNumber);
			decoder.pop(ref offset);

			// Rejects 255 so that count + 1 still fits in a byte; at most 255 characters are read.
			if (byteCount > 254)
				return PcdUtils.CreateNakResponse(iRequest);
			IRequest iResp;
			try
			{
				byte cntBytes = (byte)(byteCount + 1);
				string txt = m_OnPcdRdTextChar(iRequest.SBusAddress, iRequest.Source, txtNumber, offset, cntBytes);

				// The text must have exactly the requested length and encode to the same number of
				// ASCII bytes; with a count byte of 4 the callback must return 5 characters,
				// otherwise NAK.
				if (txt != null && cntBytes == txt.Length && cntBytes == Encoding.ASCII.GetByteCount(txt))
				{
					iResp = new CRequest(iRequest, RequestType.Response, null);
					CRequestBuilder builder = new CRequestBuilder(iResp, cntBytes);
					byte[] data = Encoding.ASCII.GetBytes(txt);
					builder.push(data, 0, data.Length);
				}
				else
					return PcdUtils.CreateNakResponse(iRequest);
			}
			catch (Exception)
			{
				iResp = PcdUtils.CreateNakResponse(iRequest);
			}
			return iResp;
		}

		#endregion
	}

	/// <summary>
	/// Handles write text 37: the payload bytes are decoded as ASCII and passed to OnWriteTextChar,
	/// then ACK is returned.
	/// </summary>
	public class PcdWrTextChar_Telegram : ISBSlaveRequestHandler
	{
		/* Request: Write Text Char
		 * 
		 * 0: command ID
		 * 1: LENGTH 
		 * 2: TEXT No.
		 * 3: OFFSET (word dom)
		 * 4...
		 * 
		 * 
		 * Response:
		 * 
		 * ACK for OK & NAK for failed request
		 */



		public static byte CMD_ID = 37; // RO     
		public static int SIZE = 7;	//4 header + 3 Bytes

		WriteTextCharHandler m_OnPcdWrTextChar;
		public WriteTextCharHandler OnWriteTextChar
		{
			get { return m_OnPcdWrTextChar; }
			set { m_OnPcdWrTextChar = value; }
		}
		#region ISBSlaveRequestHandler Members

		public IRequest HandleSBusRequest(IRequest iRequest)
		{
			// Lower bound only: the 6 header bytes plus at least one character.
			if (iRequest.DataSize < SIZE)
				return PcdUtils.CreateNakResponse(iRequest);

			if (m_OnPcdWrTextChar == null)
				return PcdUtils.CreateNakResponse(iRequest);


			CRequestDecoder decoder = new CRequestDecoder(iRequest);

			byte cmdId = 0;
			byte byteCount = 0;
			short txtNumber = 0;
			short offset = 0;


			decoder.pop(ref cmdId);
			decoder.pop(ref byteCount);
			decoder.pop(ref txtNumber);
			decoder.pop(ref offset);

			// byteCount must be 4..131, which is 1 to 128 characters, and the request must hold at
			// least byteCount + 3 bytes; longer requests are accepted and their extra bytes
			// ignored.
			if (byteCount < 4 || byteCount > 131 || iRequest.DataSize < byteCount + 3)
				return PcdUtils.CreateNakResponse(iRequest);

			// Example: byteCount 8 gives 5 characters, read right after the 6 header bytes, so the
			// request must be at least 11 bytes long.
			byte dataSize = (byte)(byteCount - 3);
			byte[] theData = new byte[dataSize];
			decoder.pop(ref theData, 0, dataSize);
			string data = System.Text.Encoding.ASCII.GetString(theData, 0, dataSize);

			try
			{
				m_OnPcdWrTextChar(iRequest.SBusAddress, iRequest.Source, txtNumber, offset, data);
				return PcdUtils.CreateAckResponse(iRequest);
			}
			catch (Exception)
			{
				return PcdUtils.CreateNakResponse(iRequest);
			}
		}

		#endregion
	}

	/// <summary>
	/// Handles read DB/DX 150: asks OnPcdReadDBItem for a run of 32-bit words from a data block and
	/// returns them.
	/// </summary>
	public class PcdRdDBItem_Telegram : ISBSlaveRequestHandler
	{
		/* Request: Read DB/DX
		 * 
		 * 0: command ID
		 * 1: NO OF ELEMENTS we want to read - 1
		 * 2: Data block nr.
		 * 3: Word offset
		 * 
		 * 
		 * Response
		 * 
		 * 0				: command ID
		 * 1, 2, 3			: DATA
		 */


		public static byte CMD_ID = 150; // RO     
		public static int SIZE = 6;

		ReadDBItemHandler m_OnPcdRdDBItem;
		public ReadDBItemHandler OnPcdReadDBItem
		{
			get { return m_OnPcdRdDBItem; }
			set { m_OnPcdRdDBItem = value; }
		}


		#region ISBSlaveRequestHandler Members

		public IRequest HandleSBusRequest(IRequest iRequest)
		{
			// Exactly 6 bytes: command, count minus one, 16-bit block number and 16-bit word
			// offset.
			if (SIZE != iRequest.DataSize)
				return PcdUtils.CreateNakResponse(iRequest);

			if (m_OnPcdRdDBItem == null)
				return PcdUtils.CreateNakResponse(iRequest);

			CRequestDecoder decoder = new CRequestDecoder(iRequest);

			byte cmdId = 0;
			byte byteCount = 0;
			short dbNumber = 0;
			short offset = 0;


			decoder.pop(ref cmdId);
			decoder.pop(ref byteCount);
			decoder.pop(ref dbNumber);
			decoder.pop(ref offset);

			// At most 32 words (128 bytes) per request.
			if (byteCount > 31)
				return PcdUtils.CreateNakResponse(iRequest);

			IRequest iResp;
			try
			{
				byte cntWords = (byte)(byteCount + 1);
				int[] data = m_OnPcdRdDBItem(iRequest.SBusAddress, iRequest.Source, dbNumber, offset, cntWords);
				// A null array, or one whose length is not count + 1, gives NAK; a count byte of 0
				// needs exactly one word back.
				if (data != null)
					if (cntWords == data.Length)
					{
						iResp = new CRequest(iRequest, RequestType.Response, null);
						CRequestBuilder builder = new CRequestBuilder(iResp, cntWords * 4);
						builder.push(data, 0, data.Length);
					}
					else
						return PcdUtils.CreateNakResponse(iRequest);
				else
					return PcdUtils.CreateNakResponse(iRequest);
			}
			catch (Exception)
			{
				iResp = PcdUtils.CreateNakResponse(iRequest);
			}

			return iResp;

		}



		#endregion
	}

	/// <summary>
	/// Handles write DB/DX 151: whole payload words are passed to OnWriteDBItem, then ACK is
	/// returned.
	/// </summary>
	public class PcdWrDBItem_Telegram : ISBSlaveRequestHandler
	{
		/* Request: Write DB/DX
		 * 
		 * 0: command ID
		 * 1: NO OF BYTES - 1
		 * 2: Data block nr.
		 * 3: Word offset
		 * 
		 * 4...n ( 3 + (16*4) max.)
		 * 
		 * 
		 * Response
		 * 
		 * ACK for OK & NAK for failed request
		 */

		public static byte CMD_ID = 151; // RO     
		public static int SIZE = 10; //4 header + 1 word

		WriteDBItemHandler m_OnPcdWrDBItem;
		public WriteDBItemHandler OnWriteDBItem
		{
			get { return m_OnPcdWrDBItem; }
			set { m_OnPcdWrDBItem = value; }
		}

		#region ISBSlaveRequestHandler Members

		public IRequest HandleSBusRequest(IRequest iRequest)
		{
			// Lower bound only: 6 header bytes plus one 32-bit word.
			if (iRequest.DataSize < SIZE)
				return PcdUtils.CreateNakResponse(iRequest);

			if (m_OnPcdWrDBItem == null)
				return PcdUtils.CreateNakResponse(iRequest);

			CRequestDecoder decoder = new CRequestDecoder(iRequest);

			byte cmdId = 0;
			byte byteCount = 0;
			short dbNumber = 0;
			short offset = 0;

			decoder.pop(ref cmdId);
			decoder.pop(ref byteCount);
			decoder.pop(ref dbNumber);
			decoder.pop(ref offset);

			// byteCount must be 7..131 and the request at least byteCount + 3 bytes, allowing 1 to
			// 32 words; extra trailing bytes are ignored.
			if (byteCount < 7 || byteCount > 131 || iRequest.DataSize < byteCount + 3)
				return PcdUtils.CreateNakResponse(iRequest);

			// Only whole words are taken: byteCount 7 gives (7 - 3) / 4 = 1 word, 131 gives 32,
			// and 9 still gives 1, leaving 2 bytes unread.
			byte cntWords = (byte)((byteCount - 3) / 4);
			int[] data = new int[cntWords];
			decoder.pop(ref data, 0, cntWords);

			try
			{
				m_OnPcdWrDBItem(iRequest.SBusAddress, iRequest.Source, dbNumber, offset, data);
				return PcdUtils.CreateAckResponse(iRequest);
			}
			catch (Exception)
			{
				return PcdUtils.CreateNakResponse(iRequest);
			}
		}

		#endregion
	}

	/// <summary>
	/// Handles read block size 156: each size returned by OnReadBlockSize is sent as a 3-byte
	/// big-endian value.
	/// </summary>
	public class PcdRdBlockSize_Telegram : ISBSlaveRequestHandler
	{
		/* Request: Read Block Size
		 * 
		 * 0					: command ID
		 * 1 Number to read - 1
		 * 2 Blk type
		 * 3 Blk nr
		 * 4 
		 * 
		 * Response 
		 * 
		 * 0				: 
		 * 1 3 keyword 8 bit  
		 * 2 5 flag 8 bit
		 * 3 7 reserved 8 bit (1)
		 * 4 8 reserved 8 bit (0)
		 * 5 text bits 16 
		 * 7 text 16
		 * 9 DBs 16
		 * 11 DXs 16(2)
		 * 13 IOS 16
		 * 15 reserved 16 
		 */
		public static byte CMD_ID = 156; 
		public static int SIZE = 5;

		ReadBlockSizeHandler m_OnPcdRdBlockSize;
		public ReadBlockSizeHandler OnReadBlockSize
		{
			get { return m_OnPcdRdBlockSize; }
			set { m_OnPcdRdBlockSize = value; }
		}

		#region ISBSlaveRequestHandler Members

		public IRequest HandleSBusRequest(IRequest iRequest)
		{
			// Exactly 5 bytes: command, count minus one, block type byte and 16-bit block number.
			if (SIZE != iRequest.DataSize)
				return PcdUtils.CreateNakResponse(iRequest);

			if (m_OnPcdRdBlockSize == null)
				return PcdUtils.CreateNakResponse(iRequest);


			CRequestDecoder decoder = new CRequestDecoder(iRequest);

			byte cmdId = 0;
			byte byteCount = 0;
			byte type = 0;
			short dbNumber = 0;


			decoder.pop(ref cmdId);
			decoder.pop(ref byteCount);
			decoder.pop(ref type);
			decoder.pop(ref dbNumber);

			if (byteCount > 31)
				return PcdUtils.CreateNakResponse(iRequest);

			IRequest iResp;
			try
			{
				byte cntBlks = (byte)(byteCount + 1);
				// The raw type byte is cast to BlockType and passed on as it is.
				int[] data = m_OnPcdRdBlockSize(iRequest.SBusAddress, iRequest.Source, (BlockType)type, dbNumber, cntBlks);
				if (data != null)
					if (cntBlks == data.Length)
					{
						iResp = new CRequest(iRequest, RequestType.Response, null);
						CRequestBuilder builder = new CRequestBuilder(iResp, cntBlks * 3);

						// Packs the low 24 bits of each int, most significant byte first: 0x012345
						// becomes 01 23 45, and anything above bit 23 is dropped.
						byte[] respBuffer = new byte[cntBlks * 3];
						int wIndex = 0;
						foreach (int blk in data)
						{
							respBuffer[wIndex++] = (byte)(blk >> 16);
							respBuffer[wIndex++] = (byte)(blk >> 8);
							respBuffer[wIndex++] = (byte)(blk);
						}
						builder.push(respBuffer, 0, respBuffer.Length);
					}
					else
						return PcdUtils.CreateNakResponse(iRequest);
				else
					return PcdUtils.CreateNakResponse(iRequest);
			}
			catch (Exception)
			{
				iResp = PcdUtils.CreateNakResponse(iRequest);
			}

			return iResp;
		}

		#endregion
	}

	/// <summary>
	/// Handles read block address 155 with the same request layout and limits as the block-size
	/// telegram, sending each address from OnPcdRdBlockAddress as 3 bytes.
	/// </summary>
	public class PcdRdBlockAddress_Telegram : ISBSlaveRequestHandler
	{
		/* Request: Read Block Address
		 * 
		 * 0					: command ID
		 * 1 Number to read - 1
		 * 2 Blk type
		 * 3 Blk nr
		 * 4 
		 * 
		 * Response
		 * 
		 * 	0				: command ID
		 * 1	3-byte PLC address of the beginning of the requested block
		 * */

		public static byte CMD_ID = 155; 
		public static int SIZE = 5;

		ReadBlockAddressHandler m_OnPcdRdBlockAddress;
		public ReadBlockAddressHandler OnPcdRdBlockAddress
		{
			get { return m_OnPcdRdBlockAddress; }
			set { m_OnPcdRdBlockAddress = value; }
		}


		#region ISBSlaveRequestHandler Members

		public IRequest HandleSBusRequest(IRequest iRequest)
		{
			if (SIZE != iRequest.DataSize)
				return PcdUtils.CreateNakResponse(iRequest);

			if (m_OnPcdRdBlockAddress == null)
				return PcdUtils.CreateNakResponse(iRequest);


			CRequestDecoder decoder = new CRequestDecoder(iRequest);

			byte cmdId = 0;
			byte byteCount = 0;
			byte type = 0;
			short dbNumber = 0;


			decoder.pop(ref cmdId);
			decoder.pop(ref byteCount);
			decoder.pop(ref type);
			decoder.pop(ref dbNumber);

			// At most 32 addresses (96 response bytes) per request.
			if (byteCount > 31)
				return PcdUtils.CreateNakResponse(iRequest);

			IRequest iResp;
			try
			{
				byte cntBlks = (byte)(byteCount + 1);
				int[] data = m_OnPcdRdBlockAddress(iRequest.SBusAddress, iRequest.Source, (BlockType)type, dbNumber, cntBlks);
				if (data != null)
					if (cntBlks == data.Length)
					{
						iResp = new CRequest(iRequest, RequestType.Response, null);
						CRequestBuilder builder = new CRequestBuilder(iResp, cntBlks * 3);

						// Same 3-byte big-endian packing as for block sizes; only the low 24 bits
						// of each address are sent.
						byte[] respBuffer = new byte[cntBlks * 3];
						int wIndex = 0;
						foreach (int blk in data)
						{
							respBuffer[wIndex++] = (byte)(blk >> 16);
							respBuffer[wIndex++] = (byte)(blk >> 8);
							respBuffer[wIndex++] = (byte)(blk);
						}
						builder.push(respBuffer, 0, respBuffer.Length);
					}
					else
						return PcdUtils.CreateNakResponse(iRequest);
				else
					return PcdUtils.CreateNakResponse(iRequest);
			}
			catch (Exception)
			{
				iResp = PcdUtils.CreateNakResponse(iRequest);
			}

			return iResp;
}


		#endregion
	}


}
