/*
 * Programs and verifies main controller flash and config bytes through a framed binary protocol.
 * Connect first tries to reach the firmware and switch it with text commands, or else just opens
 * the port, then sends an info request whose reply sets the bootloader version. Download erases
 * flash, row by row for version 1.0 or older or in large ranges otherwise, and writes each block;
 * Verify reads blocks back and compares them. Binary commands go out through SendCommand and
 * replies come back through ReadCommand, paired with retries in SendCommandAndReceiveResponse. The
 * static ConnectFirmware is also used by the DSP downloader and DeviceInformation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommLib;
using VtxUtils;

namespace Nucleus_Library
{
	public class MCSwDownloader : IDisposable
	{
		private ICommChannel sp;

		/// <summary>
		/// A frame starts with two STX and ends with ETX, and a DLE goes before any payload or
		/// checksum byte equal to one of the three.
		/// </summary>
		private const byte STX = 0x0F;
		private const byte ETX = 0x04;
		private const byte DLE = 0x05;
		private int _bootloaderVersionMinor;
		/// <summary>
		/// Defaults to 1.0 until Connect reads the real version, so without a version reply
		/// Download takes the slow erase.
		/// </summary>
		private int _bootloaderVersionMajor = 1;

		private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Parser states in ReadCommand: waiting for the first STX, waiting for the second STX,
		/// inside the body, and just after a DLE.
		/// </summary>
		private enum ReadState
		{
			Start,
			AfterFirstStx,
			CommandBody,
			CommandBodyEscaped
		};

		/// <summary>
		/// Returns false if either text command gets no "&lt;" within a second. When the firmware
		/// does not answer, the port is opened and the binary info request is sent directly.
		/// </summary>
		public bool Connect(VtxUtils.Log log, ICommChannel comm)
		{
			sp = comm;

			bool valid = ConnectFirmware(ref sp);

			if (valid)
			{
				sp.DiscardInBuffer();
				sp.Write(">Cb1\r");

				AlarmClock stopWaiting = AlarmClock.WillRingIn(1).Second.And.RingsWhenDownloadAborted;
				// Polls without sleeping until one read contains "<" or the second is up.
				while (!sp.ReadExisting().Contains("<"))
				{
					if (stopWaiting.Rang())
						return false;
				}
				Thread.Sleep(30);

				sp.Write(">Cb7\r");

				stopWaiting = AlarmClock.WillRingIn(1).Second.And.RingsWhenDownloadAborted;
				string response;
				// Ends on "<", on a "!" in a read, or on timeout; only "<" lets Connect continue.
				do
				{
					response = sp.ReadExisting();
					if (response.Contains("<"))
						break;
				} while (!stopWaiting.Rang() && !response.Contains("!"));
				if (!response.Contains("<"))
					return false;
			}
			else
				sp.Open();

			byte[] infoResponse = SendCommandAndReceiveResponse(new byte[] { 0, 2 });
			// The info reply must be four bytes starting 0x00 0x02; byte 2 is read as the minor
			// version and byte 3 as the major.
			if (infoResponse.Length != 4 || infoResponse[0] != 0x00 || infoResponse[1] != 0x02)
				throw new NucleusException(NucleusException.ErrorCode.UnableToConnect) { Parameter = sp.PortName, AdditionalReasonText = "Boot loader info command failed." };
			
			_bootloaderVersionMajor = infoResponse[3];
			_bootloaderVersionMinor = infoResponse[2];
			log.AppendFormat("Bootloader version: {0}.{1}.\r\n", _bootloaderVersionMajor, _bootloaderVersionMinor);

			return true;
		}

		public void Disconnect()
		{
			if (sp == null || !sp.IsOpen)
				return;

			// Sends the one-byte command 8 and does not wait for a reply. On abort the port is
			// closed at once; otherwise it stays open for Dispose after a 200 ms pause.
			SendCommand(new byte[] { 8 });
			if (Interface.DownloadAborted)
			{
				sp.Close();
				return;
			}
			Interface.Sleep(200);
		}

		public void Dispose()
		{
			if (sp == null || !sp.IsOpen)
				return;

			sp.Close();
		}

		public void Download(List<DataBlock> mainControllerData)
		{
			// Major versions below 1 and exactly 1.0 take the slow erase; 1.2 or 2.0, for example,
			// take the fast one.
			bool isBootloader1_0 = (_bootloaderVersionMajor < 1 || (_bootloaderVersionMajor == 1 && _bootloaderVersionMinor == 0));

			if (isBootloader1_0)
				EraseFlashSlow();
			else
				EraseFlashFast();

			foreach (DataBlock data in mainControllerData)
			{
				// Only blocks starting in 0x0800..0xFFFF are written; others are skipped and add
				// no progress.
				if (data.Address >= 0x0800 && data.Address <= 0xFFFF)
				{
					List<byte> command = new List<byte>();

					command.Add(2);
					// Carries the size divided by 8 (8 for a 64-byte block), then the address low
					// byte first, a zero, then the data; the reply must be the single byte 2.
					command.Add((byte)(data.Size / 8));
					command.Add(data.AddressLow);
					command.Add(data.AddressHigh);
					command.Add(0);
					for (int i = 0; i < data.Size; i++)
					{
						command.Add(data[i]);
					}
					byte[] response = SendCommandAndReceiveResponse(command.ToArray());
					if (response.Length != 1 || response[0] != 0x02)
						throw new NucleusException(NucleusException.ErrorCode.ProgrammingFailed) { AdditionalReasonText = "Write Flash command failed." };

					Progress.Instance.IncProgress(Progress.Type.Mc, data.Size);
					if (Interface.DownloadAborted)
						return;
				}
			}
		}

		public void Verify(List<DataBlock> mainControllerData)
		{
			foreach (DataBlock data in mainControllerData)
			{
				if (data.Address >= 0x0800 && data.Address <= 0xFFFF)
				{
					List<byte> command = new List<byte>();

					command.Add(1);
					// Unlike the write, the read carries the size itself; the expected reply is
					// these five command bytes followed by the block data.
					command.Add((byte)data.Size);
					command.Add(data.AddressLow);
					command.Add(data.AddressHigh);
					command.Add(0);

					List<byte> expectedResponse = new List<byte>();
					expectedResponse.AddRange(command);
					for (int i = 0; i < data.Size; i++)
					{
						expectedResponse.Add(data[i]);
					}

					int maxCount = 20;
					byte[] response = new byte[0];
					// Up to 20 attempts, each failed read followed by a 2-second pause and
					// clearing of both buffers. If all fail, the empty response cannot match and
					// VerificationFailed is thrown.
					for (int retry = 0; retry < maxCount; retry++)
					{
						SendCommand(command.ToArray());
						try
						{
							response = ReadCommand();
							break;
						}
						catch (NucleusException)
						{
							Thread.Sleep(2000);
							sp.DiscardInBuffer();
							sp.DiscardOutBuffer();
						}
					}
					if (!ArrayUtils.IsEqual(response, expectedResponse))
						throw new NucleusException(NucleusException.ErrorCode.VerificationFailed) { AdditionalReasonText = String.Format("Block address: 0x{0:X4}", data.Address) };

					Progress.Instance.IncProgress(Progress.Type.Mc, data.Size);
					if (Interface.DownloadAborted)
						return;
				}
			}
		}

		public void DownloadConfigBits(Dictionary<byte, byte> configBytes)
		{
			foreach (KeyValuePair<byte, byte> configByte in configBytes)
			{
				List<byte> command = new List<byte>();

				// Command 7, a count of 1, the key, then 0 and 0x30, then the value; the reply
				// must be the single byte 7.
				command.Add(7);
				command.Add(1);
				command.Add(configByte.Key);
				command.Add(0);
				command.Add(0x30);
				command.Add(configByte.Value);

				byte[] response = SendCommandAndReceiveResponse(command.ToArray());
				if (response.Length != 1 || response[0] != 0x07)
					throw new NucleusException(NucleusException.ErrorCode.ProgrammingFailed) { AdditionalReasonText = "Programming config bits failed." };
			}
		}

		public bool VerifyConfigBits(Dictionary<byte, byte> configBytes)
		{
			foreach (KeyValuePair<byte, byte> configByte in configBytes)
			{
				List<byte> command = new List<byte>();

				command.Add(6);
				command.Add(1);
				command.Add(configByte.Key);
				command.Add(0);
				command.Add(0x30);

				byte[] response = SendCommandAndReceiveResponse(command.ToArray());
				// Returns false at the first key whose six-byte reply does not repeat the request
				// and end with the stored value; true for an empty dictionary.
				if (response.Length != 6) 						  return false;
				if (response[0] != 0x06 || response[1] != 0x01 || response[2] != configByte.Key) return false;
				if (response[3] != 0x00 || response[4] != 0x30 || response[5] != configByte.Value) return false;
			}
			return true;
		}

		/// <summary>
		/// Returns true with the channel left open. Any exception, including one from Open, is
		/// swallowed and yields false with the channel closed.
		/// </summary>
		public static bool ConnectFirmware(ref ICommChannel comm)
		{
			try
			{
				comm.Open();
				bool valid = DeviceInformation.IsFirmwareResponding(comm);
				if (valid)
					return true;
			}
			catch(Exception)
			{
			}
			if (comm != null && comm.IsOpen)
				comm.Close();
			return false;
		}
				
		private byte[] SendCommandAndReceiveResponse(byte[] command)
		{
			NucleusException exception = null;
			// Five attempts, each resending the whole command; only a NucleusException from
			// ReadCommand is retried, and the last one is rethrown.
			for (int retry = 0; retry < 5; retry++)
			{
				SendCommand(command);
				try
				{
					return ReadCommand();
				}
				catch (NucleusException e)
				{
					exception = e;
					continue;
				}
			}
			throw exception;
		}

		private void SendCommand(byte[] command)
		{
			List<byte> code = new List<byte>();

			code.Add(STX); // STX - Start of Text character
			code.Add(STX); // STX - Start of Text character

			// Store the command and escape the DLE/ETX/STX characters
			foreach (byte b in command)
			{
				if (b == STX || b == ETX || b == DLE)
					code.Add(DLE);

				code.Add(b);
			}

			// Form the checksum (2's complement)
			byte sum = 0;
			foreach (byte b in command)
				sum += b;
			// The checksum is the two's complement of the unescaped command's byte sum, so command
			// plus checksum sums to 0 mod 256; bytes 0 and 2 give 0xFE.
			byte checksum = (byte)((~sum) + 1);

			// Store the checksum
			if (checksum == STX || checksum == ETX || checksum == DLE)
				code.Add(DLE);
			code.Add(checksum);

			// End of text (ETX)
			code.Add(ETX);

			sp.Write(code.ToArray(), 0, code.Count);
		}

		private byte[] ReadCommand()
		{
			List<byte> response = new List<byte>();

			ReadState readState = ReadState.Start;
			bool endOfMessage = false;
			try
			{
				do
				{
					// Each byte has its own 5-second timeout. Bytes before a double STX are
					// dropped, and an STX not followed by another restarts the search.
					byte b = (byte)sp.ReadByteWithTimeout(5000);

					switch (readState)
					{
						case ReadState.Start:
							if (b == STX)
								readState = ReadState.AfterFirstStx;
							break;

						case ReadState.AfterFirstStx:
							if (b == STX)
								readState = ReadState.CommandBody;
							else
								readState = ReadState.Start;
							break;

						case ReadState.CommandBody:
							if (b == DLE)
								readState = ReadState.CommandBodyEscaped;
							else if (b == ETX)
								endOfMessage = true;
							else
								response.Add(b);
							break;

						case ReadState.CommandBodyEscaped:
							response.Add(b);
							readState = ReadState.CommandBody;
							break;
					}
				}
				while (!endOfMessage);
			}
			catch (TimeoutException)
			{
				// Do nothing...
			}

			// A timeout ends the loop quietly, so this check turns it into a CommunicationError,
			// which SendCommandAndReceiveResponse retries.
			if (!endOfMessage)
				throw new NucleusException(NucleusException.ErrorCode.CommunicationError) { Parameter = sp.PortName, AdditionalReasonText = "Timeout while reading command." };

			// The last unescaped byte is the checksum; it is removed and must equal the two's
			// complement of the rest's sum, as built in SendCommand.
			byte receiveChecksum = response[response.Count - 1];
			response.RemoveAt(response.Count - 1);
			int sum = 0;
			foreach (byte b in response)
				sum += b;
			byte calculatedChecksum = (byte)((~sum) + 1);
			if (receiveChecksum != calculatedChecksum)
			{
				NucleusException e = new NucleusException(NucleusException.ErrorCode.CommunicationError);
				e.Parameter = sp.PortName;
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				sb.AppendLine("Checksum error while reading command.");
				sb.AppendFormat("Received checksum: 0x{0:X2}.\n", receiveChecksum);
				sb.AppendFormat("Calculated checksum: 0x{0:X2}.\n", calculatedChecksum);
				e.AdditionalReasonText = sb.ToString();
				throw e;
			}

			return response.ToArray();
		}

		/// <summary>
		/// Erases amount of 64 byte rows starting at addressHigh/addressLow.
		/// </summary>
		private void EraseRow(byte addressHigh, byte addressLow, byte blockCount)
		{
			// Command 3 with the row count and the address low byte first; the reply must be the
			// single byte 3.
			byte[] erase = new byte[] { 3, blockCount, addressLow, addressHigh, 0 };
			byte[] response = SendCommandAndReceiveResponse(erase);
			if (response.Length != 1 || response[0] != 0x03)
				throw new NucleusException(NucleusException.ErrorCode.ProgrammingFailed) { AdditionalReasonText = "Erase command failed." };
		}

		private void EraseFlashFast()
		{
			// Seven ranges start at 0x0800, 0x2000 apart: 128 rows of 64 bytes span 0x2000, and
			// the last 224 rows span 0x3800, ending at 0xFFFF.
			EraseRow(0x08, 0x00, 128);
			EraseRow(0x28, 0x00, 128);
			EraseRow(0x48, 0x00, 128);
			EraseRow(0x68, 0x00, 128);
			EraseRow(0x88, 0x00, 128);
			EraseRow(0xA8, 0x00, 128);
			EraseRow(0xC8, 0x00, 224);
		}

		private void EraseFlashSlow()
		{
			// Raises the progress maximum before erasing. Each of the 248 high bytes from 0x08 to
			// 0xFF erases four single rows, at 0x00, 0x40, 0x80 and 0xC0, and adds 50 progress.
			Progress.Instance.IncMaxProgress(Progress.Type.Mc, 12350);
			for (int i = 0x08; i <= 0xFF; i++)
			{
				EraseRow((byte)i, 0x00, 1);
				EraseRow((byte)i, 0x40, 1);
				EraseRow((byte)i, 0x80, 1);
				EraseRow((byte)i, 0xC0, 1);
				Progress.Instance.IncProgress(Progress.Type.Mc, 50);
			}
		}
	}
}
