/*
 * Switches the MOSKITO firmware into a transparent pass-through to another device and later ends
 * that mode. Open connects to the firmware, sends SYS;SERV, SYS;PROD and the TRNS command for the
 * chosen Device, each needing <OK, and for Dmc also checks that the far side echoes U; its finally
 * closes the channel whether it succeeds or throws. Close opens the default channel, writes %%%
 * between two 1.2 s pauses and closes it again.
 */
using System;
using System.Text;
using CommLib;

namespace Moskito_Library
{
    /// <summary>
    /// Betreibt das Mcu in den Transparent-Modus
    /// </summary>
    class MoskitoTransparencyMode
    {
        public static void Open(Device device)
        {
            MoskitoChannel spMoskitoFirmware;
            if (!MoskitoApplicationDownloader.ConnectFirmware(out spMoskitoFirmware))
            {
                MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.UnableToConnect);
                ex.Parameters.Add(MoskitoComm.PortName);
                throw ex;
            }
            try
            {
                spMoskitoFirmware.ReadExisting();
                spMoskitoFirmware.SendCommand(">SYS;SERV,0198E5D3h,F021E30Eh,502DE90Fh\r");
                VtxUtils.Interface.Sleep(500);
                if (!spMoskitoFirmware.ReadExisting().Contains("<OK"))
                {
                    MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.UnableToConnect);
                    ex.Parameters.Add(spMoskitoFirmware.PortName);
                    throw ex;
                }
                spMoskitoFirmware.SendCommand(">SYS;PROD,0000F039h,FC032060h,7238E03Ah\r");
                VtxUtils.Interface.Sleep(500);
                if (!spMoskitoFirmware.ReadExisting().Contains("<OK"))
                {
                    MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.UnableToConnect);
                    ex.Parameters.Add(MoskitoComm.PortName);
                    throw ex;
                }
                // Dmc sends DMC;TRNS and Nucleus sends LRF;TRNS; the <OK is then collected for up
                // to 500 ms, reading only when bytes are waiting.
                switch (device)
                {
                    case Device.Dmc:
                        spMoskitoFirmware.SendCommand(">DMC;TRNS\r");
                        break;
                    case Device.Nucleus:
                        spMoskitoFirmware.SendCommand(">LRF;TRNS\r");
                        break;
                }
                StringBuilder response = new StringBuilder();
                VtxUtils.AlarmClock timeout = VtxUtils.AlarmClock.WillRingIn(500).Milliseconds.And.RingsWhenDownloadAborted;
                while (!timeout.Rang())
                {
                    if (spMoskitoFirmware.BytesToRead != 0)
                    {
                        response.Append(spMoskitoFirmware.ReadExisting());
                        if (response.ToString().Contains("<OK"))
                            break;
                    }
                }
                if (!response.ToString().Contains("<OK"))
                {
                    MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.UnableToConnect);
                    ex.Parameters.Add(MoskitoComm.PortName);
                    throw ex;
                }

                // clear input buffer
                spMoskitoFirmware.DiscardInBuffer();
                // With the input cleared, eleven U characters are sent 20 ms apart and the reply
                // must contain at least one U, else UnableToContactDmcBootloader; Nucleus skips
                // this check.
                if (device == Device.Dmc)
                {
                    for (int writtenbytes = 0; writtenbytes < 11; writtenbytes++)
                    {
                        spMoskitoFirmware.Write("U");
                        VtxUtils.Interface.Sleep(20);
                    }
                    string reply = spMoskitoFirmware.ReadExisting();
                    if (!reply.Contains("U"))
                    {
                        MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.UnableToContactDmcBootloader);
                        ex.Parameters.Add(MoskitoComm.PortName);
                        throw ex;
                    }
                }
            }
            finally
            {
                spMoskitoFirmware.Close();
            }
        }


        public enum Device
        {
            Nucleus,
            Dmc

        }

        /// <summary>
        /// Ends the transparency mode between .NET and the Dmc.
        /// </summary>
        public static void Close()
        {
            // timeout counts 5 ms polls, so each wait lasts at most 100 × 5 ms = 500 ms; when it
            // runs out the code goes on regardless of IsOpen.
            int timeout = 100;
            // wait for port to be closed
            MoskitoChannel spBootLoader = MoskitoComm.CreateChannel(MoskitoComm.Config.Default);
            do
            {
                VtxUtils.Interface.Sleep(5);
                timeout--;
            }
            while (spBootLoader.IsOpen && timeout > 0);
            if (spBootLoader.IsOpen)
                timeout++;
            spBootLoader.Open();
            try
            {

                VtxUtils.Interface.Sleep(1200);
                // An abort during the first pause returns before %%% is written; the finally still
                // closes the channel and waits again.
                if (VtxUtils.Interface.DownloadAborted)
                {
                    return;
                }
                spBootLoader.Write("%%%"); // send escape sequence to bootloader
                VtxUtils.Interface.Sleep(1200);
                if (VtxUtils.Interface.DownloadAborted)
                {
                    return;
                }
            }
            finally
            {
                // Closing is followed by the same bounded 500 ms wait used before opening.
                spBootLoader.Close();
                timeout = 100;
                // wait for port to be closed
                do
                {
                    VtxUtils.Interface.Sleep(5);
                    timeout--;
                }
                while (spBootLoader.IsOpen && timeout > 0);
                if (spBootLoader.IsOpen)
                    timeout++;
            }
        }
    }
}
