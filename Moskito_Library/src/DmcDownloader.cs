using System;
using Nucleus_Library;
using VtxUtils;
using CommLib;
using Microsoft.Win32;
using System.Collections.Generic;
using NLog;

namespace Moskito_Library
{
    // This takes care of all the info and functions for downloading the firmware for DMC.
    // Somewhat different from the root updater (VtxUpdater_Moskito), so I didn't want it 
    // there. It was in Vtx too.
    public class DmcDownloader : DownloadStep
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// These bytes are the same as the highest even address of BLOCK_0 in DmcBlockAddressTable.
		/// Commands that need no real target are sent to this address.
		/// </summary>
		protected byte [] _dummyAddress = new byte [3] {0xFE, 0xFF, 0x0F};
		
		protected MoskitoChannel comm;

        private String _fileName;
        private String _fileContent;
        private String _fileVersion;

        // Use this class to control download.
        public DmcDownloader(String fileName, String fileContent, String fileVersion)
        {
            _fileName = fileName;
            _fileContent = fileContent;
            _fileVersion = fileVersion;

            // How many progress steps there are in the dmc updater
            ProgressStepCount = 100;

            // 1/9 is 10%. DeviceProgrammer would like to have the dmc portion of the 
            // download to be a bit bigger, because CPU download is slow!
            ProgressWeight = 10f;
        }

        protected override void RunUnsafe()
        {
            // RunUnsafe connects to the DMC bootloader, erases and programs flash, then reads
            // every page back. A failure throws a MoskitoException. An abort only returns.
            Log.AppendLine(Localization.Key.Download_DmcFirmware);
                Log.AppendLine(Localization.Key.Download_DmcFirmware_Underline);

                // If the version of DMC on the device matches 
                // the version we want, skip the DMC upgrade.
                if(DeviceInfo != null && _fileVersion != null && DeviceInfo.DmcVersion == _fileVersion)
                {
                    Skip(_fileVersion);
                    return;
                }

                // Status
                Log.AppendFormat(LanguageData.Instance.GetText("CheckingFile"), _fileName);

                // Convert the S2 file to a bin file (with address)
                byte[] dmcFileData;
                // The output is a series of 259-byte records, each a 3-byte address followed by
                // 256 data bytes. Download and Verify depend on this layout.
                SRecordFileHandler.ConvertS2FileToBinFile(_fileContent, out dmcFileData);

                Log.Append(LanguageData.Instance.GetText("Ok") + ".\r\n");
                Log.AppendLine(LanguageData.Instance.GetText("DownloadProgress"));
			
				// Undocumented: Prepare TM to increase probability for the dmc bootloader to see
				// the connect sequence.
				MoskitoTransparencyMode.Open(
					MoskitoTransparencyMode.Device.Dmc);

                try
                {
				    // Transparency mode is already open at this point, so it is closed before
				    // returning. The outer finally then closes it a second time.
				    if (VtxUtils.Interface.DownloadAborted)
				    {
						MoskitoTransparencyMode.Close();
				        return;
				    }

                    // We need a new comm, since the current one will run in thin mode
				    comm = MoskitoComm.CreateChannel(MoskitoComm.Config.Dmc);

                    try
                    { 
					    // Connect to boot loader
					    comm.Open();

                        // Send a break to the Dmc bootloader to let it connect. 
                        // Even if we already are in bootloader we still need this
                        // since the bootloader can only understand these commands,
                        // when we have just sent a break. Could be a bug. Or at least
                        // a peculiarity.
                        comm.Write("\0"); // 0x00 (break)
                        Interface.Sleep(500);
						string txt = comm.ReadExisting();
						// A reply without a "2" means the bootloader did not answer the break. The
						// port name goes into the error text.
						if (txt.Contains("2") == false)
						{
							MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.UnableToContactDmcBootloader);
							ex.Parameters.Add(MoskitoComm.PortName);
							throw ex;
						}
						// A second break is sent because the bootloader only accepts commands
						// right after a break. Its reply is thrown away so it cannot be taken as
						// the echo of the next command.
						comm.Write("\0"); // 0x00 (break)
						Interface.Sleep(100);
						comm.ReadExisting(); // Empty read buffer
                        Log.Append(LanguageData.Instance.GetText("DownloadDone"));
				
					    // Start the download
					    Download(dmcFileData);

					    if (Interface.DownloadAborted)
					    {
						    MoskitoTransparencyMode.Close();
						    return;
					    }
					    Log.AppendLine(LanguageData.Instance.GetText("Done"));

                        // Start the verification
                        Log.Append(LanguageData.Instance.GetText("VerifyProgress") + "\r\n");
					    Verify(dmcFileData);
					    Log.Append(LanguageData.Instance.GetText("VerifyDone"));
					    Log.AppendLine("");
					
					    if (Interface.DownloadAborted)
					    {
						    MoskitoTransparencyMode.Close();
						    return;
					    }
					    DisconnectBootloader();
                    }
                    finally
                    {
                        // Ensure that the Dmc bootloader is not left
					    if (comm != null && comm.IsOpen)
					    {
						    // The channel is closed even when a step throws, and the 200 ms pause
						    // runs in both cases.
						    comm.Close();
					    }

                        // Give plenty of time to jump into the main firmware
                        Interface.Sleep(200);
                    }

                    // Failed verification will fail with an exit out of the function, so no need to verify if successful
					
                    if (Interface.DownloadAborted)
                    {
					    MoskitoTransparencyMode.Close();
					    return;
				    }
                }
                finally
                {
				    // Disconnect thin mode
				    MoskitoTransparencyMode.Close();
                }
        }

		// Sends and verifies that the bytes are properly sent
		protected	void	SendArray(byte [] tempSend, int len)
		{
			// Send	
			int MaxBufferSize = 0x80; // 128
			// These defaults, 128 bytes per chunk and 20 ms between chunks, apply unless the link
			// is USB. USB takes both values from the block configuration.
			int blockDelay = 20; // 20 msec
			if (MoskitoComm.CommType == CommConfig.CommType.Usb)
			{
				MaxBufferSize = MoskitoComm.BlockConfig.dmcBlockSize;
				blockDelay = MoskitoComm.BlockConfig.dmcBlockWaitTime;
			}

            // The bootloader echoes every byte it receives. Stale input is dropped so that the
            // read-back holds only this echo.
            comm.DiscardInBuffer();
			
			// Example: 300 bytes with a 128-byte limit go out as 128, 128 and 44, with the block
			// delay after each chunk.
			if (len > MaxBufferSize)
			{
				int nrOfBytes = 0;
				int remaining = len;
				int offset = 0;
				while (remaining > 0)
				{
					if (remaining > MaxBufferSize)
					{
						nrOfBytes = MaxBufferSize;
					}
					else
					{
						nrOfBytes = remaining;
					}
					comm.Write(tempSend, offset, nrOfBytes);
					offset = offset + nrOfBytes;
					remaining = remaining - nrOfBytes;					
					AlarmClock.Wait(blockDelay);
				}
			}
			else
			{
				comm.Write(tempSend, 0, len);
                AlarmClock.Wait(5);
			}
			
			AlarmClock ac = AlarmClock.WillRingIn(5).Second;
			// This waits up to 5 seconds for the full echo. Fewer bytes throws
			// DmcSendArrayLengthFailed, and different bytes throw DmcSendArrayMismatch.
			while (comm.BytesToRead < len && !ac.Rang())
            {
				AlarmClock.Wait(10);
			}

			int bytesToRead = comm.BytesToRead;
			if (bytesToRead < len)
			{
				MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.DmcSendArrayLengthFailed);
				ex.Parameters.Add(bytesToRead);
				ex.Parameters.Add(len.ToString());
				throw ex;
			}

			byte [] rcvBuffer = new byte[len];
			comm.Read(rcvBuffer, 0, len);
			if(ArrayUtils.IsEqual(tempSend, rcvBuffer, len) != true)
			{
				throw new MoskitoException(MoskitoException.ErrorCode.DmcSendArrayMismatch);
			}
		}
		
		/// <summary>
		/// The command sits in the high nibble of the third address byte, so only bits 4 to 7 may
		/// be set.
		/// </summary>
		public	enum CommandType	{
			SPECIAL_ACTION	= 0x00,
			WRITE_BYTE		= 0x10,
			READ_BYTE		= 0x20,
			WRITE_WORD		= 0x40,
			READ_WORD		= 0x80,
			RESET_MONITOR	= 0xF0,
			};

		/// <summary>
		/// These codes are sent as data bytes after a WRITE_BYTE command header.
		/// </summary>
		protected enum CpuCommandType {
			READ_ARRAY = 0xFF,
			READ_STATUS_REGISTER = 0x70,
			BLOCK_ERASE = 0x20,
			PAGE_PROGRAM = 0x41,
			ERASE_ALL_UNLOCK_BLOCK = 0xA7,
			LOCK_BIT_PROGRAM = 0x77,
			READ_LOCK_BIT_STATUS = 0x71,
			CONFIRM = 0xD0
		}
		
		private void ReadStatus(ref int status)
		{
			int tempLen = 0;
			// The buffer is 7 bytes: a 3-byte write header, the status opcode, and a 3-byte read
			// header.
			byte [] tempSend = new byte [7];
			
			PrepareCommand(_dummyAddress, CommandType.WRITE_BYTE, ref tempSend, ref tempLen);
			tempSend[tempLen] = (byte)CpuCommandType.READ_STATUS_REGISTER;
			tempLen++;
			
			PrepareCommand(_dummyAddress, CommandType.READ_BYTE, ref tempSend, ref tempLen);
			SendArray(tempSend, tempLen);

			AlarmClock ac = AlarmClock.WillRingIn(1).Second;
			// This is a busy-wait with no sleep, giving up after 1 second. With no byte waiting,
			// it throws DmcReadStatusFailed.
			do
			{
				// Wait until we have 1 byte in buffer.
			}
			while (comm.BytesToRead <  1 && !ac.Rang());
			
			if (comm.BytesToRead < 1)
			{
				throw new MoskitoException(MoskitoException.ErrorCode.DmcReadStatusFailed);
			}			
			status = comm.ReadByte();
		}
		
		private void EnableLockBit()
		{
			int tempLen = 0;
			byte [] tempSend = new byte [3];
			byte [] address = {0,0,1};
			
			PrepareCommand(address, CommandType.SPECIAL_ACTION, ref tempSend, ref tempLen);
			
			SendArray(tempSend, tempLen);
		}

		private void DisableLockBit()
		{
			int tempLen = 0;
			byte [] tempSend = new byte [3];
			byte [] address = {0,0,0};
			
			PrepareCommand(address, CommandType.SPECIAL_ACTION, ref tempSend, ref tempLen);
			
			SendArray(tempSend, tempLen);
						
			// There will be a DMC boot sequence after this command, so we have to take care 
			// so that we finish before the boot sequence is done, in this case by waiting
			// until we receive the $ KDP boot devcie string. Offset this delay in the ASIC.
            try
			{
				// This waits up to 1 second for the first byte the DMC sends after the command. A
				// timeout becomes a CommunicationError that carries the original message.
				comm.ReadByteWithTimeout(1000);
			}
			catch (TimeoutException ex)
			{
				MoskitoException mex = new MoskitoException(MoskitoException.ErrorCode.CommunicationError);
				mex.AdditionalReasonText = " Error in DisableLockBit: " + ex.Message;
				throw mex;
			}
		}
		
		private void EraseBlock(DmcBlock block)
		{
			byte [] tempData = DmcBlockAddressTable.flash[(int)block].highestEvenAddress;
			int tempLen = 0;
			// The buffer is 8 bytes: two 3-byte headers, the erase opcode and the confirm byte.
			byte [] tempSend = new byte[8];
			int status = 0;

			PrepareCommand(tempData, CommandType.WRITE_BYTE, ref tempSend, ref tempLen);
			tempSend[tempLen] = (byte)CpuCommandType.BLOCK_ERASE;
			tempLen++;

			PrepareCommand(tempData, CommandType.WRITE_BYTE, ref tempSend, ref tempLen);
			tempSend[tempLen] = (byte)CpuCommandType.CONFIRM;
			tempLen++;
			
			SendArray(tempSend, tempLen);	
			// This polls until the status reaches 0x80 or higher. The only other way out is an
			// exception from ReadStatus.
			while (status < 0x80)
			{
				ReadStatus(ref status);
			}
		}
		
		private void LockBlock(DmcBlock block)
		{
			byte [] tempData = DmcBlockAddressTable.flash[(int)block].highestEvenAddress;
			int tempLen = 0;
			byte [] tempSend = new byte[8];
			int status = 0;

			PrepareCommand(tempData, CommandType.WRITE_BYTE, ref tempSend, ref tempLen);
			tempSend[tempLen] = (byte)CpuCommandType.LOCK_BIT_PROGRAM;
			tempLen++;

			PrepareCommand(tempData, CommandType.WRITE_BYTE, ref tempSend, ref tempLen);
			tempSend[tempLen] = (byte)CpuCommandType.CONFIRM;
			tempLen++;
			
			SendArray(tempSend, tempLen);	

			while (status < 0x80)
			{
				ReadStatus(ref status);
			}
		}

		// Erases the DMC firmware blocks. Block 0 is not erased, because it
		// contains the bootloader.
		public	void	EraseFirmware()
		{
			// The lock bit is disabled before erasing and enabled again only after BLOCK_0 is
			// locked. An abort in between returns with the lock bit still disabled.
			DisableLockBit();
			if (VtxUtils.Interface.DownloadAborted)
			{
				return;
			}
			EraseBlock(DmcBlock.BLOCK_1);
			if (VtxUtils.Interface.DownloadAborted)
			{
				return;
			}
			EraseBlock(DmcBlock.BLOCK_2);
			if (VtxUtils.Interface.DownloadAborted)
			{
				return;
			}
			EraseBlock(DmcBlock.BLOCK_3);
			if (VtxUtils.Interface.DownloadAborted)
			{
				return;
			}
			EraseBlock(DmcBlock.BLOCK_4);
			if (VtxUtils.Interface.DownloadAborted)
			{
				return;
			}
			EraseBlock(DmcBlock.BLOCK_5);
			if (VtxUtils.Interface.DownloadAborted)
			{
				return;
			}
			EraseBlock(DmcBlock.BLOCK_6);
			if (VtxUtils.Interface.DownloadAborted)
			{
				return;
			}

            // Do not erase block 0
			LockBlock(DmcBlock.BLOCK_0);
			if (VtxUtils.Interface.DownloadAborted)
			{
				return;
			}
			EnableLockBit();
		}

        // Call this function to make the bootloader exit and comence the run of 
        // the main firmware. Note that this can only be done if at minimum there
        // is some valid code in block 1, since the bootloader might jump there.
        public void DisconnectBootloader()
		{
            log.Trace("Disconnecting boot loader.");

			byte [] tempSend = new byte[4];			
			int tempLen = 0;
			PrepareCommand(_dummyAddress, DmcDownloader.CommandType.WRITE_BYTE, ref tempSend, ref tempLen);
			tempSend[tempLen] = (byte)DmcDownloader.CpuCommandType.READ_ARRAY;
			tempLen++;
			// Flash is set back to read-array mode before the reset, so the main firmware is not
			// started in a program or status mode.
			SendArray(tempSend, tempLen);

			tempLen = 0;
			PrepareCommand(_dummyAddress, DmcDownloader.CommandType.RESET_MONITOR, ref tempSend, ref tempLen);
            comm.DiscardInBuffer();
            // The reset is written directly rather than through SendArray, because its echo is not
            // waited for or checked.
            comm.Write(tempSend, 0, tempLen);
        }

		/// <summary>
		/// Appends 3 bytes at len and advances len by 3, so the buffer needs room for len + 3.
		/// Example: the address {FE, FF, 0F} with WRITE_BYTE gives FE FF 1F. Only the low nibble of
		/// address[2] is kept.
		/// </summary>
		protected static void PrepareCommand(byte [] address, CommandType command, ref byte [] tempSend, ref int len)
		{
			byte tempAddr = (byte)((address[2] & 0x0F) | (int)command);

			tempSend[len] = address[0];
			len = len + 1;
			tempSend[len] = address[1];
			len = len + 1;
			tempSend[len] = tempAddr;
			len = len + 1;
		}
		
		private void ProgramPage(byte [] address, byte [] data)
		{
			// The buffer holds 640 bytes, which is 128 words of 5 bytes each (3 header bytes and 2
			// data bytes). data must hold at least 256 bytes.
			byte [] tempData = new byte [640];
			int tempLen = 0;
			PrepareCommand(_dummyAddress, CommandType.WRITE_BYTE, ref tempData, ref tempLen);
			tempData[tempLen] = (byte)CpuCommandType.PAGE_PROGRAM;
			tempLen++;
			SendArray(tempData, tempLen);
			tempLen = 0;
			
			for (int i = 0; i < 128; i++)
			{
				// The low address byte is replaced by i*2, so a page always covers the 256-byte
				// range chosen by address[1] and address[2], whatever address[0] holds.
				byte [] tempAddr = new byte[3] {(byte)(i*2), address[1], address[2]};

				PrepareCommand(tempAddr, CommandType.WRITE_WORD, ref tempData, ref tempLen);
				tempData[tempLen] = data[i*2];
				tempLen++;
				tempData[tempLen] = data[i*2+1];
				tempLen++;
			}
			SendArray(tempData, tempLen);

			// check if program verification is complete
			int status = 0;
			if (VtxUtils.Interface.DownloadAborted)
			{
				return;
			}
			while (status < 0x80)
			{
				ReadStatus(ref status);
			}
		}
		
		/// <summary>
		/// Fills data with 256 bytes read word by word. Returns false on abort or when a word does
		/// not arrive within 1 second.
		/// </summary>
		private bool ReadPage(byte [] address, ref byte [] data)
		{
			// Send READmode command at the end of the row to be read
			byte [] tempData = new byte [16];
			int tempLen = 0;
			
			PrepareCommand(address, CommandType.WRITE_BYTE, ref tempData, ref tempLen);
			tempData[tempLen] = (byte)CpuCommandType.READ_ARRAY; tempLen++;
			SendArray(tempData, tempLen);
			
			// read a row	
			for (int i = 0; i < 128; i++)
			{
				byte [] tempAddr = new byte[3]{ (byte)(i*2), address[1], address[2]};
					
				tempLen = 0;
				PrepareCommand(tempAddr, CommandType.READ_WORD, ref tempData, ref tempLen);
				SendArray(tempData, tempLen);

				if (VtxUtils.Interface.DownloadAborted)
				{
					return false;
				}
				AlarmClock ac = AlarmClock.WillRingIn(1).Second;
				do
				{
					// Wait
				}
				while (comm.BytesToRead < 2 && !ac.Rang());
				if (comm.BytesToRead < 2)
				{
					return false;
				}

				comm.Read(data, i*2, 2);
			}
			return true;
		}
		
		// data should have an address and start at that address.
		public void Download(byte [] data)
		{
			EraseFirmware();
			
			// Integer division, so trailing bytes that do not make a full 259-byte record are
			// ignored.
			int nrOfPages = data.Length/259;
			byte [] tempData = new byte[256];
			byte [] address = new byte[3];
			
			for (int i = 0; i < nrOfPages; i++)
			{
                // 50% of this part is downloading
                ProgressStep = (int)((50f*i)/nrOfPages);

				int offset = i*259;
				address[0] = data[offset+0];
				address[1] = data[offset+1];
				address[2] = data[offset+2];
				Array.Copy(data, offset+3, tempData, 0, 256);
				ProgramPage(address, tempData);

				if (VtxUtils.Interface.DownloadAborted)
				{
					return;
				}
			}

            // Make sure progress is at 50%, safety measure
            ProgressStep = 50;
		}
		
		// Data must start at 0 and contain an address 
		public void Verify(byte [] data)
		{
			// Sleep a little bit, since the bootloader complained initially 
			// on a read happening directly after transition of modes
			Interface.Sleep(200);
	
			int nrOfPages = data.Length/259;
			byte [] cmpData = new byte[256];
			byte [] tempData = new byte[256];
			byte [] correctAddress = new byte[3];
				
			for (int i = 0; i < nrOfPages; i++)
			{
                // Verification covers progress 50 to 100. Example: with 10 pages, page 3 shows 65.
                ProgressStep = (int)(50+(50f*i)/nrOfPages);

				int offset = i*259;
				correctAddress[0] = data[offset+0];
				correctAddress[1] = data[offset+1];
				correctAddress[2] = data[offset+2];
				
                // Extract data to compare later in this iteration.
				Array.Copy(data, offset+3, cmpData, 0, 256);
					
                // Reads a whole page. Compare this at local level.
				if(ReadPage(correctAddress, ref tempData) == false)
				{
					if (VtxUtils.Interface.DownloadAborted)
					{
						return;
					}
					MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.DmcVerifyPageFailed);
					// address[0] is the low byte. Example: {00, A0, 0F} gives 0x0FA000.
					int fullAddress = (correctAddress[2] << 16) + (correctAddress[1] << 8) + correctAddress[0];
					// Parameter order is page index, last page index, then address, and it must
					// match the localized reason text.
					ex.Parameters.AddRange(new object[] {i, nrOfPages-1, fullAddress});
					throw ex;
				}
					
				for (int j = 0; j < 256; j++)
				{
					if (cmpData[j] != tempData[j])
					{
						MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.DmcVerifyByteFailed);
						int fullAddress = (correctAddress[2] << 16) + (correctAddress[1] << 8) + correctAddress[0];
						ex.Parameters.AddRange(new object[] {j, i, nrOfPages-1, fullAddress});
						throw ex;
					}
				}
				if (VtxUtils.Interface.DownloadAborted)
				{
					return;
				}
			}
            ProgressStep = 100;
		}
	}
}
