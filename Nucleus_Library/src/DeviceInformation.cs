/*
 * Reads a device's identification text over a comm channel and checks whether its firmware answers
 * a ping. Read connects through MCSwDownloader.ConnectFirmware, which pings through
 * IsFirmwareResponding. It then sends an info request and tries a second request form if fewer
 * than 10 bytes come back. Its finally block closes the channel, and an abort makes either method
 * return early with an empty string or false.
 */
using System;
using System.Text;
using VtxUtils;
using CommLib;

namespace Nucleus_Library
{
	public class DeviceInformation
	{
		/// <summary>
		/// Returns the reply with every "&lt;" removed and each \r widened to \r\n, or an empty
		/// string on abort; throws UnableToConnect if neither request gets 10 bytes.
		/// </summary>
		public static string Read(ICommChannel sp)
		{
			string content = "";

			try
			{
				bool valid = MCSwDownloader.ConnectFirmware(ref sp);
				if (Interface.DownloadAborted)
					return content;
				if (!valid)
					throw new NucleusException(NucleusException.ErrorCode.UnableToConnect) { Parameter = sp.PortName };
				
				Progress.Instance.IncProgress(Progress.Type.Info);
			
				sp.Write(">Iv1\r");
				// This 400 ms wait ends early only on abort, not when bytes arrive.
				AlarmClock stopWaiting = AlarmClock.WillRingIn(400).Milliseconds.And.RingsWhenDownloadAborted;
				// Wait for response
				while (!stopWaiting.Rang())
					Interface.Sleep(10);
				if (Interface.DownloadAborted)
					return content;

				Progress.Instance.IncProgress(Progress.Type.Info);

				if (sp.BytesToRead >= 10)
				{
					// Once 10 bytes are present, another 400 ms lets the rest of the reply arrive
					// before ReadExisting takes it all.
					Interface.Sleep(400);
					string response = sp.ReadExisting();
					response = response.Replace("<","");
					content = ConvertInfoLines(response);
				}
				else
				{ // the >iv1\r doesn't work, try >iv\r
					sp.Write(">Iv\r");
					stopWaiting = AlarmClock.WillRingIn(400).Milliseconds.And.RingsWhenDownloadAborted;
					// Wait for response
					while (!stopWaiting.Rang())
						Interface.Sleep(10);
					if (sp.BytesToRead >= 10)
					{
						Interface.Sleep(400);
						string response = sp.ReadExisting();
						response = response.Replace("<","");
						content = ConvertInfoLines(response);
					}
					else
						throw new NucleusException(NucleusException.ErrorCode.UnableToConnect) { Parameter = sp.PortName};
				}
			}
			finally
			{
				// Runs on success, failure and abort alike, but the progress step below is reached
				// only on the normal path.
				if (sp != null && sp.IsOpen)
					sp.Close();
			}
			Progress.Instance.IncProgress(Progress.Type.Info);

			return content;
		}

		/// <summary>
		/// Replaces \r character to \r\n characters.
		/// </summary>
		/// <returns>output string</returns>
		private static string ConvertInfoLines(string input)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in input)
			{
				if (c == '\r')
					sb.Append("\r\n");
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Pings twice, 220 ms apart, then waits up to 300 ms for 20 bytes; true only if 20 or more
		/// arrived and the text read contains a '/'.
		/// </summary>
		public static bool IsFirmwareResponding(ICommChannel comm)
		{
			//Ping the device.
			comm.Write(">Is\r");

			//Needs a little time...
			Interface.Sleep(220);
			if (Interface.DownloadAborted)
				return false;

			//Resend.
			comm.Write(">Is\r");

			AlarmClock stopWaiting = AlarmClock.WillRingIn(300).Milliseconds.And.RingsWhenDownloadAborted;
			while (comm.BytesToRead < 20 && !stopWaiting.Rang())
				Interface.Sleep(10);
			if (Interface.DownloadAborted)
				return false;

			if (comm.BytesToRead >= 20)
			{
				Interface.Sleep(100);
				string response = comm.ReadExisting();
				
				//search for '/'.
				if (response.LastIndexOf("/") >= 0)
				{
					return true;
				}
			}
			return false;
		}
	}
}
