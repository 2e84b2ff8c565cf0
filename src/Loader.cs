using System;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Ports;

namespace TALNOVIO
{
	/// <summary>
	/// Serial bootstrap loader for MSP430 devices.
	/// </summary>
	public partial class Loader
	{
		private const int DEFAULT_TIMEOUT = 300;
		private const int DEFAULT_PROLONG = 16;
		private const int MAX_FRAME_SIZE  = 256;
		private const int MAX_DATA_BYTES  = 250;

		public const int ERR_NONE               = 0;	// No error occured.
		public const int ERR_COM                = 1;	// RS-232 communication error
		public const int ERR_OPEN_COMM          = 2;	// Cannot open comm port
		public const int ERR_SET_COMM_STATE     = 3;	// Cannot set comm state
		public const int ERR_SYNC_FAILED        = 4;	// bslSync bad ACK
		public const int ERR_SEND_COMMAND       = 5;	// Sending command frame to MSP430 failed
		public const int ERR_RX_HDR_TIMEOUT     = 6;	// No ACK received
		public const int ERR_RX_NAK             = 7;	// NAK Received
		public const int ERR_CMD_NOT_COMPLETED  = 8;	// Command not successfully completed and resend failed
		public const int ERR_CMD_FAILED         = 9;	// Command returned with an error message (CMD_FAILED)
		public const int ERR_CLOSE_COMM         = 10;	// Cannot close comm port
		public const int ERR_PARSING_FILE       = 11;	// Generic parsing error
		/* Responses */
		private const byte CMD_FAILED           = 0x70;	// 0111b
		private const byte DATA_FRAME           = 0x80;	// 1000b
		private const byte DATA_ACK             = 0x90;	// 1001b
		private const byte DATA_NAK             = 0xa0;	// 1010b
		/* Serial protocol */
		private const byte MAX_FRAME_COUNT      = 0x10;
		private const byte MAX_ERR_COUNT        = 5;
    	
		private const int ADD_MERASE_CYCLES = 20;	// Number of additional mass erase cycles

		private const int ERR_VERIFY_FAILED      = 98;	// Verification failed
		private const int ERR_ERASE_CHECK_FAILED = 97;	// Erase Check failed
		private const int ERR_FILE_OPEN          = 96;	// Unable to open input file


		[Flags]
		private enum toDoList {
			MassErase    = 0x0001, // Bit0
			EraseCheck   = 0x0002, // Bit1
			FastCheck    = 0x0004, // Bit2
			Program      = 0x0008, // Bit3
			Verify       = 0x0010, // Bit4
			Reset        = 0x0020, // Bit5
			Wait         = 0x0040, // Bit6
			OnePass      = 0x0080, // Bit7
			SpeedUp      = 0x0100, // Bit8
			UserCalled   = 0x0200, // Bit9
			BSLStart     = 0x0400, // Bit10
			Dump2file    = 0x0800,
			EraseSegment = 0x1000,
			MSP430X      = 0x2000,
			RestoreInfoA = 0x4000
		}

		private const int ACTION_PROGRAM     = 0x01;
		private const int ACTION_VERIFY      = 0x02;
		private const int ACTION_ERASE_CHECK = 0x04;
		private const int ACTION_PASSWD      = 0x08;
		private const int ACTION_ERASE_CHECK_FAST = 0x10; /* Fast erase check only on each block, instead of word accesses */


		/* Commands accepted by the MSP430-BSL, and their parameters */
		private const int BSL_TXPWORD      = 0x10;       /* Transmit Password */
		private const int BSL_TXBLK        = 0x12;       /* Transmit Block (similar to program memory) */
		private const int BSL_RXBLK        = 0x14;       /* Receive Block */
		private const int BSL_ERASE        = 0x16;       /* Erase a Flash segment */
		private const int BSL_MERAS        = 0x18;       /* Mass Erase Flash */
		private const int BSL_LOADPC       = 0x1a;       /* Loads the program counter with the given address and start the program */
		private const int BSL_ECHECK       = 0x1c;       /* Block Echo and SUM Check */
		private const int BSL_RXID         = 0x1e;       /* Returns a 16 byte ID sequence from the Device */
		private const int BSL_SPEED        = 0x20;
		private const int BSL_MEMOFFSET    = 0x21;

		private const int ERR_BSL_SYNC     = 99;	// Synchronization failed
		private const int BSL_SYNC         = 0x80;

#region Class_Members
		/********************************************** Class Members ********************************************/
		private MessageEventHandler mMsgEventHandler;
		private string mFileName;						// Name of input file containing the firmware
		private string mPasswordFileName;				// Name of input file containing a Password
		private SerialPort		mPort;					// The serial port the MCT is connected to
		private StringBuilder mErrorMessage;			// Error Message Return
		private toDoList		toDo = 0;				// Flags to identify jobs todo
		private int				maxData = 240;			// Maximum data to send at a time
		private byte[]			blkin = new byte[MAX_DATA_BYTES];	// Storage for BSL response
		private byte[]			blkout = new byte[MAX_DATA_BYTES];  // Firmware data from input file
		private byte[]			rxFrame = new byte[MAX_FRAME_SIZE];	// Maximum frame size of BSL protocol
		private int				byteCtr = 0;			// Counts data to interpret progress
		private DateTime		mTimeStarts;			// Start time of job
		private Int32			lastError = ERR_NONE;	// Type of error
		private byte			seqNo = 0;				// Sequence number of transmitted frame
		private byte			reqNo = 0;				// Request number to verify response
		private int				timeout = DEFAULT_TIMEOUT;
		private int				prolongFactor = DEFAULT_PROLONG; /* Prolong time for protocol peak response */
#endregion

		public Loader()
		{
			mErrorMessage = new StringBuilder();
		}

		/* 
		 * Descripion:
		 *	Use the embedded firmware as master in a download and upgrade scenario
		 * 
		 * Parameters
		 * 	portName: The name of the comm port to communicate on
		 * 	infile: the containg the firmware to download
		 * 
		 */
		public int Download(string portName, StreamReader infile)
		{
			int result = ERR_NONE;
			mFileName = "Embedded Resource File";
			mTimeStarts = DateTime.Now;
		
			result = InitComm(portName);
			if (result == ERR_NONE)
			{
				bslReset(true);			// Invoke BSL
				mTimeStarts = DateTime.Now;
				result = MassErase();
				if (result == ERR_NONE)
				{ 
					// The password is only accepted after a mass erase, when all flash reads as
					// 0xFF; that is why the default password is 32 bytes of 0xFF.
					result = txPasswd(this.mPasswordFileName);
					if (result == ERR_NONE)
						result = programTIText(infile, ACTION_PROGRAM);
					// signOff closes the port, so comDone afterwards finds the port already
					// closed.
					signOff(result, result == ERR_NONE);
				}
			}

			// done success or otherwise
			TimeSpan difference = DateTime.Now.Subtract(mTimeStarts);
			LogMessage("Program time: " + difference.TotalSeconds.ToString("F2") + " seconds.", result);

			comDone();
			return result;
		}

		/* 
		 * Descripion:
		 *	Start a download and upgrade scenario
		 * 
		 * Parameters
		 * 	portName: The name of the comm port to communicate on
		 * 	fileName: the name of the file containg the firmware to download
		 * 
		 */
		public int Download(string portName, string fileName)
		{
			int result = ERR_NONE;
			mFileName = fileName;
			mTimeStarts = DateTime.Now;

			result = InitComm(portName);
			if (result == ERR_NONE)
			{
				bslReset(true);			// Invoke BSL
				mTimeStarts = DateTime.Now;
				result = MassErase();
				if (result == ERR_NONE)
				{ 
					result = txPasswd(this.mPasswordFileName);
					if (result == ERR_NONE)
						result = programTIText(fileName, ACTION_PROGRAM);
					signOff(result, result == ERR_NONE);
				}
			}

			// done success or otherwise
			TimeSpan difference = DateTime.Now.Subtract(mTimeStarts);
			LogMessage("Program time: " + difference.TotalSeconds.ToString("F2") + " seconds.", result);

			comDone();
			return result;
		}

		public int InitComm(string portName)
		{
			int result = ERR_NONE;
		
		
			// Start the bootloader comm port
			try
			{
				mPort = new SerialPort();
				mPort.PortName = portName;
				// A zero read timeout makes reads return whatever is buffered; callers wait for
				// the data first with comWaitForData.
				mPort.ReadTimeout = 0; //Async Read
				mPort.Open();
				mPort.WriteTimeout = -1;	// blocking write
				mPort.ReceivedBytesThreshold = 1;
				// The port uses 9600 baud, even parity and one stop bit, which is the framing the
				// loader expects.
				mPort.BaudRate = 9600;
				mPort.Parity = Parity.Even;
				mPort.StopBits = StopBits.One;
				mPort.ParityReplace = 0xff;
				mPort.Handshake = Handshake.None;
				mPort.RtsEnable = true;
				mPort.DtrEnable = true;
				mPort.DiscardInBuffer();
				mPort.DiscardOutBuffer();
			}
			catch (Exception ex)
			{
				result = Loader.ERR_OPEN_COMM;
				mErrorMessage.Append("InitComm: " + ex.Message);
				LogMessage(mErrorMessage.ToString(), result);	

				// If the constructor itself threw, mPort could still be null here.
				if (mPort.IsOpen==true)
					mPort.Close();
			}

			return result;
		}

		/*
		 * Description:
		 * Reset and/or invoke the BSL
		 * 
		 */
		public void bslReset(bool invokeBSL)
		{
			// DTR drives /RST and RTS drives TEST. These toggles produce the pulse pattern that
			// starts the bootstrap loader on release from reset.
			SetRSTpin(true);				// /RST line high
			SetTESTpin(true);				// TST = '1' by default
			Thread.Sleep(250);
			if (invokeBSL)
			{
				SetRSTpin(false);			// assert /RST
				SetTESTpin(true);			// Start BSL
				delay(10);
				SetTESTpin(false);
				delay(10);
				SetTESTpin(true);
				delay(10);
				SetTESTpin(false);
				delay(10);
				SetRSTpin(true);			// high -> /RST = '0' & TST = '0' Application
				delay(10);
				SetTESTpin(true);			// After this, TST = '1' again
			}
			else
			{
				SetRSTpin(false);			// assert /RST line
				delay(10);
				SetRSTpin(true);
			}
			// The wait lets the device start up, and the discards remove line noise picked up
			// while toggling.
			Thread.Sleep(250);
			mPort.DiscardOutBuffer();
			mPort.DiscardInBuffer();
		}

		/*
		 * Description:
		 * Establish a communication link between the programmer and the MSP430 device placed on the 
		 * target board
		 * 
		 */
		private int bslSync()
		{
			int i;
			byte[] txByte = new byte[1];
			byte[] rxByte = new byte[1];

			// Each try clears the input, sends the sync byte and waits 100 ms for the ACK byte
			// 0x90.
			for (i = 0; i < 3; i++)
			{
				mPort.DiscardInBuffer();
				txByte[0] = BSL_SYNC;
				mPort.Write(txByte, 0, 1);
				if (comWaitForData(1, 100) > 0)
				{
					mPort.Read(rxByte, 0, 1);
					if (rxByte[0] == DATA_ACK)
						return ERR_NONE;
				}
			}
			return ERR_BSL_SYNC;
		}

		/*
		 * Description:
		 * A mass erase will completely erase ALL Flash segments
		 * including locked segments, information memory and vectors!
		 * 
		 * Most likely this is not want you want!
		 * Unfortunately you have no choice of segments to erase!
		 */
		public int MassErase()
		{
			int errMassErase = ERR_NONE;
			LogMessage("Mass Erase...", ERR_NONE);	/* Mass Erase */

			// The loop runs only once, so the message for extra cycles never appears.
			for (int i = 0; i < 1; i++)
			{
				if (i == 1)	/* only for additional mass erase cycles display message */
					LogMessage("Additional mass erase cycles...", ERR_NONE);

				// The mass erase command uses address 0xFF00 with 0xA506 in the length field.
				if ((errMassErase = bslTxRx(BSL_MERAS, 0xFF00, 0xA506, null, ref blkin)) != ERR_NONE)
				{
					LogMessage("Error occurred while performing mass erase. " + errMassErase, errMassErase);
					return signOff(errMassErase, false);
				}
			}
			return errMassErase;
		}

		private void SetRSTpin(bool level)
		{
			mPort.DtrEnable = level;				// /RST line level
		}

		private void SetTESTpin(bool level)
		{
			mPort.RtsEnable = level;				// TCSK line level
		}

		private void delay(int timeInMilliseconds)
		{
			Thread.Sleep(timeInMilliseconds);
		}

		/// <summary>
		/// The data is XORed as little-endian 16-bit words and the result inverted; an odd length
		/// drops its last byte from the sum. For words 0x1234 and 0x00FF, 0x12CB ^ 0xFFFF gives
		/// 0xED34.
		/// </summary>
		private int calcChecksum(byte[] data, int length)
		{
			byte ctr;
			short[] localData;
			Int32 result = 0;

			localData = new short[length/2];
			System.Buffer.BlockCopy(data, 0, localData, 0, length);
			ctr = 0;
			while (ctr < (length / 2))
			{
				result = result ^ (localData[ctr] & 0xffff);
				ctr++;
			}
			return result ^ 0xffff;
		}

		/// <summary>
		/// The wait spins without sleeping until the byte count is reached or the deadline passes.
		/// It returns the bytes now buffered, which may be fewer than expected.
		/// </summary>
		private int comWaitForData(int bytesExpected, int timeout)
		{
			bool bDataAv = false;
			DateTime limit = System.DateTime.Now + TimeSpan.FromMilliseconds(timeout);
 
			while (!bDataAv && limit > System.DateTime.Now)
			{
				bDataAv = (mPort.BytesToRead >= bytesExpected);
			}
			return mPort.BytesToRead;
		}

		private int comRxHeader(ref byte rxHeader, ref byte rxNum, int timeout)
		{
			byte[] data = new byte[MAX_DATA_BYTES];

			if (comWaitForData(1, timeout) >= 1)
			{
				// Everything buffered is read, but only the first byte is decoded: its high nibble
				// is the response type and its low nibble the sequence number.
				mPort.Read(data, 0, mPort.BytesToRead);
				rxHeader = (byte)(data[0] & 0xf0);
				rxNum = (byte)(data[0] & 0x0f);
				// Both sequence counters are reset on every header, so the sequence comparisons in
				// comTxRx always see zero.
				reqNo = seqNo = rxNum = 0;
				return ERR_NONE;
			}
			else
			{
				rxHeader = rxNum = 0;
				return (lastError = ERR_RX_HDR_TIMEOUT);
			}
		}

		private int bslTxRx(byte cmd, int addr, int len, byte[] blkout, ref byte[] blkin)
		{
			byte[] dataOut = new byte[MAX_FRAME_SIZE];
			int result;
			int txLen;

			// The first byte is cleared so that a caller never reads stale reply data when no
			// frame arrives.
			blkin[0] = 0;
			txLen = 4;
	 		if (cmd == BSL_TXBLK)
			{
				// An odd address moves down one byte and the data shifts right, with a leading
				// 0xFF. For example, 3 bytes at 0x1001 become 4 bytes at 0x1000.
				if (addr % 2 != 0)		// addr odd, align to even,
				{
					addr--;
					// This shift writes one byte past len, so blkout needs at least len + 1 bytes.
					System.Buffer.BlockCopy(blkout, 0, blkout, 1, len);
					blkout[0] = 0xff;	// Don't programm first word
					len++;
				}
				if (len % 2 != 0)
					blkout[len++] = 0xff;	// Don't programm last word
			}
			
			// Reads are widened to whole words at both ends in the same way, but no data is
			// shifted.
			if (cmd == BSL_RXBLK)
			{
				if (addr % 2 != 0)		// addr odd, align to even,
				{
					addr--;
					len++;				// and add 1 to len
				}
				if (len % 2 != 0)
					len++;				// add 1 for last word
			}

			// Only the commands that carry data send it; all others send just the 4 bytes of
			// address and length.
			if (cmd == BSL_TXBLK || cmd == BSL_TXPWORD)
			{ 
				txLen = len + 4;
			}

			/* Frame to send: starting address and block length first  */
			dataOut[0] = (byte)(addr & 0xff);
			dataOut[1] = (byte)((addr >> 8) & 0xff);
			dataOut[2] = (byte)(len & 0xff);
			dataOut[3] = (byte)((len >> 8) & 0xff);

			/* Append data */
			if (blkout != null)
			{
				System.Buffer.BlockCopy(blkout, 0, dataOut, 4, len);
			}

			// Each command is sent after a successful sync, and up to two sync attempts of three
			// tries each are made.
			if (bslSync() != ERR_NONE)  // Not successful on first attempt?
			{
				if (bslSync() != ERR_NONE)  // Resync again
					return ERR_BSL_SYNC; // error=99: SYNC failed
			}
			
			// A failed exchange is sent once more with the same frame; the second result is the
			// final one.
			result = comTxRx( cmd, dataOut, (byte)(txLen));
			if (result != ERR_NONE)
			{
				/* Resend command */
				result = comTxRx( cmd, dataOut, (byte)(txLen));
			}
			
			if (blkin != null)
			{
				// The number of bytes copied is the length field of the received frame, which may
				// be left over from an earlier exchange.
				System.Buffer.BlockCopy(rxFrame, 4, blkin, 0, rxFrame[2]);
			}

			return result;
		}


		/* 
		 * Purpose:		Programs an MSP430 device with the data from the specified TI-Text file.
		 * Pre:			
		 * Post:		mDevice (program memory)
		 * Parameters:	filename = The name of the input TI-Text file to use to program the device.
		 * Returns:		>0 if error occurs, else 0
		 */
		private int programTIText(string filename, int action)
		{
			int retVal = ERR_NONE;
			StreamReader fTIText = null;
			
			try
			{
				fTIText = new StreamReader(filename);
				retVal = programTIText(fTIText, action);
			}
			catch (Exception ex)
			{
				retVal = ERR_FILE_OPEN;
				LogMessage("Failed to open input file " + filename + ": " + ex.Message, ERR_FILE_OPEN);
			}
			return retVal;
		}

		/*
		 * Purpose:		Programs an MSP430 device with the data from the specified TI-Text file.
		 * Pre:			
		 * Post:		mDevice (program memory)
		 * Parameters:	infile = The input TI-Text file to use to program the device.
		 * Returns:		>0 if error occurs, else 0
		 */
		private int programTIText(StreamReader infile, int action)
		{
			int retVal = ERR_NONE;
			int ctr = 0;
			int addr = 0;
			string str = String.Empty;
			string[] bytes;

			byteCtr = 0;	// used by programBlk
			try
			{
				while (true)
				{
					str = infile.ReadLine();

					/* End of file or a 'q' terminates the file */
					if (str == null || str[0] == 'q')
					{
						if (ctr > 0)
						{
							retVal = programBlk(addr, ctr, action);
							byteCtr += ctr;
							ctr = 0;
						}
						break;
					}
					
					/* Address specified? */
					if (str[0] == '@')
					{
						/* If not the first address, program the last block read in at the previous addr */
						if (ctr > 0)
						{
							retVal = programBlk(addr, ctr, action);
							byteCtr += ctr;
							ctr = 0;
						}
						/* Change the address for the next block. */
						addr = Convert.ToInt32(str.Substring(1), 16); /* Hex */
					}
					else	/* The line is data for programming. */
					{
						bytes = str.Trim().Split(' ');
						foreach(string s in bytes)
						{
							blkout[ctr++] = Convert.ToByte(s, 16);
						}

						// A block is flushed once it holds more than maxData - 16 (224) bytes. A
						// line of up to 16 bytes then still fits in the 250-byte buffer.
						if (ctr > maxData - 0x10)  /* max ctr = maxData for write version of the MSP430-BSL */
						{
							retVal = programBlk(addr, ctr, action);
							byteCtr += ctr;
							// The address advances only after size-triggered flushes, because a
							// later '@' line replaces it anyway.
							addr+=ctr;
							ctr = 0;
						}

						if (retVal != ERR_NONE)
						{
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				retVal = ERR_PARSING_FILE;
				LogMessage("Error in programTIText(): " + ex.Message, ERR_PARSING_FILE);
			}
			// Both the caller's reader and the one opened from a file are closed here in every
			// case.
			infile.Close();
			return retVal;
		}


		/*
		 * Transmit a password of 32 byte
		 * 
		 * by default the file is not available thus the default password is used
		 * 
		 */
		private int txPasswd(string passwdFile)
		{
			if (passwdFile == null)
			{
				byte i;
				LogMessage("Transmit standard password...", ERR_NONE);
			    for (i = 0; i < 32; i++)
					blkout[i] = 0xff;
				
				return bslTxRx(BSL_TXPWORD, 0xffe0, 32, blkout, ref blkin);
			}
			// Transmit the password from file
			LogMessage("Transmit PSW file " + passwdFile + "...", ERR_NONE);
			return programTIText(passwdFile, ACTION_PASSWD);
		}


		// Send message back to the callback function if caller is
		// interested in the event.
		private void LogMessage(string msg, int errorCode)
		{
			if (mMsgEventHandler != null)
			{
				MessageEventArgs args = new MessageEventArgs( this, msg, errorCode );
				mMsgEventHandler(args);
			}
		}

		/*
		 * Description:
		 * For every program & download, an exit scenario is executed.
		 */
		private int signOff(int error, bool passwd)
		{
			/* MSP430X devices do have an additional function to set
			the memory offset address for code loading above *
			64KB memory range.
			This is not defined in the USB BSL/BSL5 specification, 
			and does not perform any harm on MSP430 architecture.
			Since this function is needed for BSL5 for 430X device 
			programming, it is necessary to pass it to the BSL5 code 
			by USB BSL5 driver.
			Old USB-BSL also reports success for an unknown command 
			and will just ignore this functionality even next 
			loaded code is larger than 64KB (old 420 code would 
			overwrite all the memory here).
			Legacy BSL will report a failed command when this 
			command is submitted. */
			if ((toDo & toDoList.MSP430X) == toDoList.MSP430X)
				error = bslTxRx(BSL_MEMOFFSET, 0, 0, blkout, ref blkin);
   
			/* Call bslReset now, after all our commands.
			   A reset/execution is not done when bit 5 is "less than" $20. */
			if ((toDo & toDoList.Reset) == toDoList.Reset)
				bslReset(false);

			// The error codes 97 to 99 are private to this class; every other non-zero code is
			// reported as a communication error.
			switch (error)
			{
				case ERR_NONE:
			       if ((toDo & toDoList.Program) == toDoList.Program)
				      LogMessage("Programming completed.", ERR_NONE);
				   else
			       if ((toDo & toDoList.Verify) == toDoList.Verify)
					   LogMessage("Verification successful.", ERR_NONE);
			       break;
				case ERR_BSL_SYNC:
			       LogMessage("ERROR: Synchronization failed!", ERR_BSL_SYNC);		// original 99
				   LogMessage("Device with boot loader connected?", ERR_BSL_SYNC);
				   break;
				case ERR_VERIFY_FAILED: 
			       LogMessage("ERROR: Verification failed!", ERR_VERIFY_FAILED);	// original 98
			       break;
				case ERR_ERASE_CHECK_FAILED:
			       LogMessage("ERROR: Erase check failed!", ERR_ERASE_CHECK_FAILED);// original 97
			       break;
				case ERR_FILE_OPEN:  
			       LogMessage("ERROR: Unable to open input file " + mFileName + "!", ERR_FILE_OPEN);
			       break;
			   default: /* Communication error or MCU failure. */
			       if (passwd == true && error == ERR_RX_NAK)
					   LogMessage("ERROR: Password not accepted!", ERR_RX_NAK);
				   else
			          LogMessage("ERROR: Communication Error!", ERR_RX_NAK);
			       break;
	   }

	   comDone();
   
   	   // Any non-zero error is collapsed into ERR_COM for the caller.
   	   if (error == ERR_NONE)
	      return ERR_NONE;  /* 0 means no error */
	   else
	      return ERR_COM;   /* > 0 means some error getting the firmware into the device. */
	}

	private int comDone()
	{
		if (mPort.IsOpen == true)
		{
			mPort.DiscardInBuffer();
			mPort.DiscardOutBuffer();
			mPort.Close();
		}

		return ERR_NONE;
	}

		private int comRxFrame(ref byte rxHeader, ref byte rxNum)
		{
			int expected, checksum;

			// The sync bit and the sequence number rebuild the first byte of the frame, which
			// comRxHeader has already consumed, so the checksum covers the whole frame.
			rxFrame[0] = (byte)(BSL_SYNC | rxNum);

			if (comWaitForData(3, timeout) >=3)
			{
				mPort.Read(rxFrame, 1, 3);
				// A valid frame has a zero second byte and the same length in bytes 2 and 3; any
				// other frame is rejected as a checksum failure.
				if (rxFrame[1]==0 && rxFrame[2]==rxFrame[3])
				{ 
					byte len = rxFrame[2];
					// The extra 2 bytes are the checksum that follows the data.
					expected = len + 2;
					if (comWaitForData(expected, timeout) >= expected)
					{
						mPort.Read(rxFrame, 4, expected); // receive frame data and CRC
						// The checksum covers the 4 header bytes plus the data; its low byte comes
						// first, then its high byte.
						checksum = calcChecksum(rxFrame, len + 4);
						if (rxFrame[len + 4] == (byte)checksum && rxFrame[len + 5] == (byte)(checksum >> 8))
							return ERR_NONE;
					}
				}
			}

			return 1; // Checksum failed
		}

		private int comTxRx(byte cmd, byte[] dataOut, byte length)
		{
			// The buffer must hold 4 header bytes, up to 250 data bytes and 2 checksum bytes; with
			// length 250 the frame is exactly 256 bytes, so any larger length would overflow it.
			byte[] dataTx = new byte[MAX_FRAME_SIZE];
			int i, checksum;
			int forcedError = 0;
			byte errCounterHDR  = 0;
			byte rxCMD = 0;
			byte rxNum = 0;

			// An odd length is padded with 0xFF because the checksum is computed over 16-bit
			// words; for example, 33 bytes are sent as 34.
			if (length % 2 != 0)	// length has to be even
				dataOut[length++] = 0xFF;

			/* Pkt intro: number (frame sequence) and command field */
			dataTx[0] = (byte)(BSL_SYNC | seqNo);
			dataTx[1] = cmd;

			/* length of data to be sent, twice to build redundancy */
			dataTx[2] = length;
			dataTx[3] = length;

			/* Calc next sequence number */
			reqNo = (byte)((seqNo+1) % MAX_FRAME_COUNT);

			/* attach data */
			System.Buffer.BlockCopy(dataOut, 0, dataTx, 4, length);
			
			/* Calculate Checksum */
			checksum = calcChecksum(dataTx, length + 4);
			dataTx[4 + length]     = (byte)checksum;       /* Checksum LSB */
			dataTx[4 + length + 1] = (byte)(checksum>>8);  /* Checksum MSB */
			/* Transmit data package */
			i = 0;
			mPort.DiscardInBuffer();

			// Bytes are written one at a time, and the loop stops as soon as the device sends
			// anything back, so an early reply cuts the transmission short.
			do
			{
				mPort.Write(dataTx, i++, 1);	// byte per byte
			} while (i < length + 6 && mPort.BytesToRead == 0); /* Test for presence of a start bit from MSP430 */

			// These are cleared so that a reply with no data frame leaves a zero length, and
			// bslTxRx then copies nothing into blkin.
			rxFrame[2] = 0;
			rxFrame[3] = 0;
			
			/* Reciving Answer Routine */
			forcedError = 0;
			do
			{
				lastError = ERR_NONE;
				/* Wait for a response header */
				if (comRxHeader(ref rxCMD, ref rxNum, timeout *  prolongFactor) == ERR_NONE)
				{
					do
					{
						forcedError = 0;
						switch (rxCMD)
						{
							case DATA_ACK: // 0x90
								// comRxHeader resets both rxNum and reqNo to zero, so this
								// comparison always succeeds for an ACK.
								if (rxNum == reqNo)
								{
									seqNo = reqNo; // commit action
									return (lastError = ERR_NONE);
								}
								break;
							
							case DATA_NAK: // 0xA0
								return (lastError = ERR_RX_NAK);

							case DATA_FRAME: // 0x80
								if (rxNum == reqNo)
								{
									if (comRxFrame(ref rxCMD, ref rxNum) == ERR_NONE)
										return (lastError = ERR_NONE);
								}
								break;
							
							case CMD_FAILED: // 0x70
								return (lastError = ERR_CMD_FAILED);
						}
						// Setting the counter to its maximum ends both loops after one pass, so
						// every unmatched or unknown header falls through to the code after the
						// loops.
						errCounterHDR = MAX_ERR_COUNT;
					} while ((forcedError != 1) && (errCounterHDR < MAX_ERR_COUNT));
				}
				else
					errCounterHDR = MAX_ERR_COUNT;

			} while (errCounterHDR < MAX_ERR_COUNT);

			if (lastError == ERR_CMD_NOT_COMPLETED)
				seqNo = reqNo;

			// If no ACK, NAK, data frame or CMD_FAILED ended the exchange, lastError is still zero
			// here, and the call is reported as ERR_COM rather than as success.
			if (lastError == ERR_NONE)
				return (lastError = ERR_COM);

			return lastError;
		}


		/* 
		 * Pre:			blkout contains data loaded from the TI-Text file.
		 * Post:		MSP430 device is loaded with the contents of blkout. 
		 * Return:		Zero if successful, > 0 if error occurred.
		 * Exceptions:	
		 */
		private int programBlk(int addr, int len, int action)
		{
			int retVal = ERR_NONE;
			// A password file is sent through the password command rather than programmed into
			// flash.
			if ((action & ACTION_PASSWD) != 0)
				return  bslTxRx( BSL_TXPWORD, addr, len, blkout, ref blkin);
		   
			if ((action & ACTION_PROGRAM) != 0)
			{
				// On MSP430X devices the upper address bits (addr >> 16) are set as a memory
				// offset before each block, and reset to 0 afterwards.
				if ((toDo & toDoList.MSP430X) == toDoList.MSP430X)
						retVal = bslTxRx(BSL_MEMOFFSET, 0, addr>>16, blkout, ref blkin);

				if (retVal != ERR_NONE)
					return retVal;

				retVal = bslTxRx( BSL_TXBLK, addr, len, blkout, ref blkin);
				LogMessage("Program starting at " + addr.ToString("X4") + ", " + len + " bytes... Error: " + retVal, retVal);

				if (retVal != ERR_NONE)
					return retVal;
				if ((toDo & toDoList.MSP430X) == toDoList.MSP430X)
				{
					retVal = bslTxRx(BSL_MEMOFFSET, 0, 0, null, ref blkin);
					return retVal;
				}
			}
			return retVal;
		}
	}
}
