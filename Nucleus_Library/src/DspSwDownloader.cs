/*
 * Runs the handshake for a DSP program upload and sends the image. Connect must run first: it
 * stores the channel and USB settings, connects to the firmware and sends a fixed series of text
 * commands, throwing UnableToConnect when an expected reply is missing. Download sends the image
 * as text, the first two characters one at a time and the rest in blocks, and requires the device
 * to echo every character. Disconnect, which Dispose also calls, sends a shutdown, reconnects to
 * the firmware and sends a reset before closing. An abort makes these methods return without
 * throwing.
 */
using System;
using CommLib;
using VtxUtils;

namespace Nucleus_Library
{
	public class DSPSwDownloader : IDisposable
	{
		private ICommChannel sp;
		private bool isUsb;
		/// <summary>
		/// Block size and pause that Download uses instead of 32 characters and 10 ms when isUsb is
		/// set.
		/// </summary>
		private int usbBlockSize;
		private int usbBlockWaitTime;

		public void Connect(ICommChannel comm, bool pisUsb, int pusbBlockSize, int pusbBlockWaitTime)
		{
			sp = comm;
			isUsb = pisUsb;
			usbBlockSize = pusbBlockSize;
			usbBlockWaitTime = pusbBlockWaitTime;
			string response;
			bool valid = MCSwDownloader.ConnectFirmware(ref sp);
			if (Interface.DownloadAborted)
				return;
			if (!valid)
				throw new NucleusException(NucleusException.ErrorCode.UnableToConnect) { Parameter = sp.PortName };

			AlarmClock.Wait(50);

			sp.Write(">Xp\r");
			sp.Write(">Xo\r");

			AlarmClock.Wait(50);

			response = sp.ReadExisting();

			// The two commands must have been answered with exactly "<<" within the 50 ms wait;
			// anything more or less fails the connect.
			if (response != "<<")
				throw new NucleusException(NucleusException.ErrorCode.UnableToConnect) { Parameter = sp.PortName };

			// Whatever arrived after the check is read and discarded.
			response = sp.ReadExisting();

			AlarmClock.Wait(50);
			if (Interface.DownloadAborted)
				return;

			// First command sent to DSP must be the bank command.
			sp.Write(">Zf1\r");
			// This reply is read at once and not checked.
			response = sp.ReadExisting();

			AlarmClock.Wait(50);
			if (Interface.DownloadAborted)
				return;

			sp.Write(">Z98\r\n");

			// Wait to receive the complete response to the 98 command.
			int startTime = Environment.TickCount;
			// Polls each millisecond until 4 bytes arrive, an abort happens or 3 seconds pass; a
			// timeout is caught by the content check below.
			while (sp.BytesToRead < 4 && !Interface.DownloadAborted && (Environment.TickCount - startTime < 3000))
			{
				Interface.Sleep(1);
			}

			response = sp.ReadExisting();

			if (Interface.DownloadAborted)
				return;

			// At this point the response should contain ">zB8" or "<>zB".
			if (!response.Contains(">zB8") && !response.Contains("<>zB"))
				throw new NucleusException(NucleusException.ErrorCode.UnableToConnect) { Parameter = sp.PortName };

			sp.Write("CHANGESOFTWARE");

			startTime = Environment.TickCount;
			// Waits up to 2 seconds for 13 bytes, then another 100 ms, before looking for the
			// echoed text.
			while (sp.BytesToRead < 13 && !Interface.DownloadAborted && (Environment.TickCount - startTime < 2000))
			{
				Interface.Sleep(1);
			}

			if (Interface.DownloadAborted)
				return;

			// Give the device another 100 ms to respond
			Interface.Sleep(100);

			response = sp.ReadExisting();

			// At this point the response should contain "CHANGESOFTWARE"
			if (!response.Contains("CHANGESOFTWARE"))
				throw new NucleusException(NucleusException.ErrorCode.UnableToConnect) { Parameter = sp.PortName };
		}

		public void Disconnect()
		{
			// Does nothing if Connect never set the channel or it is already closed.
			if (sp == null || !sp.IsOpen)
				return;

			// Shut down the flash downloader tool.
			sp.Write(">Shutdown\r\n");
			Interface.Sleep(150);

			// The channel is closed and then reopened through ConnectFirmware; if that fails,
			// UnableToConnect is thrown and the reset is never sent.
			sp.Close();

			// Release the programming mode
			bool valid = MCSwDownloader.ConnectFirmware(ref sp);
			if (Interface.DownloadAborted)
			{
				if (sp != null && sp.IsOpen)
					sp.Close();
				return;
			}
			if (!valid)
				throw new NucleusException(NucleusException.ErrorCode.UnableToConnect) { Parameter = sp.PortName };

			Interface.Sleep(200);

			// Tell firmware to reset
			sp.Write(">Io\r");
			Interface.Sleep(200);

			// Close connection.
			sp.Close();
		}

		public void Dispose()
		{
			Disconnect();
		}

		/// <summary>
		/// Builds a message from the sent and received text, each cut to its own count, and always
		/// throws VerificationFailed.
		/// </summary>
		private void ThrowVerifyException(char[] data, int dataCount, char[] check, int checkCount)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("Improper response to the line upload.\n");
			sb.Append("Line sent: ");
			sb.Append(data, 0, dataCount);// add only the original length of the data not the cleared length.
			sb.Append("\nLine received:");
			sb.Append(check, 0, checkCount);

			throw new NucleusException(NucleusException.ErrorCode.VerificationFailed) { AdditionalReasonText = sb.ToString() };
		}

		/// <summary>
		/// Downloads DSP binary code to device
		/// </summary>
		/// <param name="binFileContent">A string of Binary Program code</param>
		public void Download(string binFileContent)
		{
			sp.DiscardInBuffer();
			System.IO.StringReader reader = new System.IO.StringReader(binFileContent);
			bool hasMoreChars = true;
			string response = "";

			// The first image character is sent alone and must be echoed exactly within 3 seconds,
			// or ProgrammingFailed names it.
			string expectedSectorByte = new string((char)reader.Read(), 1);
			//send the one byte sector value for initial Entry
			sp.Write(expectedSectorByte);    // send sector byte in ASCII format

			Progress.Instance.IncProgress(Progress.Type.Dsp);

			AlarmClock stopWaiting = AlarmClock.WillRingIn(3000).And.RingsWhenDownloadAborted;

			while (!stopWaiting.Rang() && sp.BytesToRead == 0)
				AlarmClock.Wait(5);
			response = sp.ReadExisting();
			if (response != expectedSectorByte) // respond should be same as number transmitted 
				throw new NucleusException(NucleusException.ErrorCode.ProgrammingFailed) { AdditionalReasonText = "Improper response to the sector byte upload. Sector " + expectedSectorByte + "." };

			// The second character gets up to 2 seconds and only has to start the reply; an abort
			// during this wait returns quietly.
			string secondCharacter = new string((char)reader.Read(), 1);

			sp.Write(secondCharacter);
			Progress.Instance.IncProgress(Progress.Type.Dsp);

			int startTime = Environment.TickCount;
			while (sp.BytesToRead < 1 && Environment.TickCount - startTime < 2000)
			{
				Interface.Sleep(10);
				if (Interface.DownloadAborted)
					return;
			}
			response = sp.ReadExisting();
			if (!response.StartsWith(secondCharacter))
				throw new NucleusException(NucleusException.ErrorCode.ProgrammingFailed) { AdditionalReasonText = "No response to the second character upload." };

			int maxToRead = 32;
			int waitTimeMs = 10;
			if (isUsb)
			{
				maxToRead = usbBlockSize;
				waitTimeMs = usbBlockWaitTime;
			}
			// The send buffer is zeroed each pass, so a short last block is followed by zeros, but
			// only count bytes are written.
			char[] buffer = new char[maxToRead];
			char[] readBuffer = new char[maxToRead];
			byte[] readBufferBytes = new byte[maxToRead];
			hasMoreChars = true;
			int count = 0;
			int charactersSent = 2;
			while (hasMoreChars)
			{
				// clear buffer
				for (int i = 0; i < buffer.Length; i++)
					buffer[i] = (char)0;
				count = reader.Read(buffer, 0, maxToRead);
				if (Interface.DownloadAborted)
					return;
				byte[] bytes = System.Text.Encoding.ASCII.GetBytes(buffer);
				sp.Write(bytes, 0, count);
				if (Interface.DownloadAborted)
					return;
				Progress.Instance.IncProgress(Progress.Type.Dsp, count);

				startTime = Environment.TickCount;
				int byteCount = 0;
				// Collects the echo until count bytes arrive or 5 seconds pass, asking only for
				// what is still missing: with count 32 and 20 already read, at most 12 are read.
				while (byteCount < count && Environment.TickCount - startTime < 5000)
				{
					AlarmClock.Wait(20);
					if (Interface.DownloadAborted)
						return;
					if (sp.BytesToRead > 0)
					{
						byteCount += sp.Read(readBufferBytes, byteCount, Math.Min(sp.BytesToRead, count - byteCount));
					}
				}

				readBuffer = System.Text.Encoding.ASCII.GetChars(readBufferBytes);

				// A short echo fails, and so does any character that differs from the one sent.
				if (byteCount != count)
					ThrowVerifyException(buffer, count, readBuffer, byteCount);

				if (Interface.DownloadAborted)
					return;
				// DSP sends back what it received.
				charactersSent += count;
				for (int i = 0; i < count; i++)
				{
					if (buffer[i] != readBuffer[i])
						ThrowVerifyException(buffer, count, readBuffer, byteCount);
				}

				AlarmClock.Wait(waitTimeMs);
				// A block shorter than the block size means the image is used up. When the
				// remaining length is an exact multiple, one last pass reads 0 characters, sends
				// nothing and ends the loop.
				hasMoreChars = (count == maxToRead);
			} // while
		}
	}

}
