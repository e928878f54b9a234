/*
 * Sends a parameter file to a device line by line over a comm channel, then reads the device's
 * parameter dump back for checking. Connect must run first, because Download and Verify use the
 * channel it stores; Disconnect, also called by Dispose, closes that channel if it is open.
 * Download waits briefly for any reply to each line and reports progress, and Verify passes the
 * dump to ParamFileHandler.ParseDeviceOutput. Each step returns early once
 * Interface.DownloadAborted is set.
 */
using System;
using CommLib;
using VtxUtils;
using System.IO;
using System.Xml.Serialization;

namespace Nucleus_Library
{
    public class ParamFileDownloader : IDisposable
    {
        private ICommChannel sp;

        ///<exclude/>
        public void Connect(ICommChannel comm)
        {
            sp = comm;

            // The channel is passed by ref, so ConnectFirmware may replace it. The abort check
            // comes first so a user abort returns quietly instead of throwing UnableToConnect.
            bool portOpened = MCSwDownloader.ConnectFirmware(ref sp);
            if (Interface.DownloadAborted)
            {
                return;
            }
            if (!portOpened)
            {
                throw new NucleusException(NucleusException.ErrorCode.UnableToConnect) { Parameter = sp.PortName };
            }
        }

        ///<exclude/>
        public void Disconnect()
        {
            if (sp != null && sp.IsOpen)
            {
                sp.Close();
            }
        }

        ///<exclude/>
        public void Dispose()
        {
            Disconnect();
        }

        ///<exclude/>
        public void Download(string fileContent)
        {
            using (StringReader sr = new StringReader(fileContent))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    sp.Write(line + "\r");
                    AlarmClock timeout = AlarmClock.WillRingIn(3).Seconds.And.RingsWhenDownloadAborted;
                    // Waits until the first reply byte arrives or the alarm rings after 3 s or on
                    // abort; the reply is then discarded unread.
                    while (sp.BytesToRead < 1 && !timeout.Rang())
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                    sp.ReadExisting();
                    if (Interface.DownloadAborted)
                    {
                        return;
                    }
                    Progress.Instance.IncProgress(Progress.Type.Param);
                }
            }
            Interface.Sleep(200);
            sp.Write(">Is\r>Is\r");
        }

        ///<exclude/>
        public void Verify(System.Collections.Generic.List<ParamFileHandler.Item> output)
        {
            Interface.Sleep(400);
            sp.ReadExisting();
            sp.Write(">Zh\r");
            int timeoutTimeMs = Environment.TickCount;
            bool dataReceived = false;
            string receivedString = "";
            // The loop goes on while under 50 chars have arrived within 3000 ms, or while the
            // previous pass found bytes waiting. Each pass then waits up to 2 s (20 × 100 ms) for
            // more data, so a reply arriving in bursts is read until a pass finds the port empty.
            while ((receivedString.Length < 50 && Environment.TickCount - timeoutTimeMs < 3000) || dataReceived)
            {
                dataReceived = sp.BytesToRead > 0;
                receivedString += sp.ReadExisting();
                for (int i = 0; i < 20; i++)
                {
                    if (sp.BytesToRead > 0)
                    {
                        break;
                    }
                    Interface.Sleep(100);
                }
                if (Interface.DownloadAborted)
                {
                    return;
                }
            }
            // Trims '<', '>' and spaces from both ends; an empty result means no reply came.
            receivedString = receivedString.Trim("<> ".ToCharArray());
            if (receivedString.Length == 0)
            {
                throw new NucleusException(NucleusException.ErrorCode.VerificationFailed);
            }
            ParamFileHandler.ParseDeviceOutput(receivedString, output);
        }
    }
}
