/*
 * Downloads an Intel hex main-controller application to the device through the Nucleus
 * transparency mode. Run keeps a background thread copying the Nucleus log and MC progress into
 * this step every 200 ms, and turns NucleusException into ProgrammingFailed. RunUnsafe skips when
 * the device already reports the file's version. Otherwise it builds 64-byte write blocks,
 * 128-byte verify blocks and config bytes, connects an MCSwDownloader over a NucleusTransparency
 * channel, writes and verifies, handles any config bytes, and disconnects. Transparency mode is
 * closed on every exit.
 */
using System;
using System.Collections.Generic;

namespace Moskito_Library
{
    public class NucleusApplicationDownloader : DownloadStep
    {
        String _fileName;
        String _fileContent;
        String _fileVersion;
        /// <summary>
        /// Handed to MCSwDownloader.Connect; the sync loop appends its packed text to Log.
        /// </summary>
        VtxUtils.Log _nucleusLog = new VtxUtils.Log();

        public NucleusApplicationDownloader(
            String      fileName,
            String      fileContent,
            String      fileVersion
        )
        {
            _fileName = fileName;
            _fileContent = fileContent;
            _fileVersion = fileVersion;

            this.ProgressStepCount = 100;
            this.ProgressWeight = 300.0f;
        }

        /// <summary>
        /// Never returns on its own; Run stops it with Thread.Abort. Each pass copies the Nucleus
        /// log and the MC progress, then sleeps 200 ms.
        /// </summary>
        private void Sync()
        {
            while(true)
            {
                this.Log.Append( _nucleusLog.PackToString() );
                this.ProgressStep = Nucleus_Library.Progress.Instance.GetCurrentProgress( Nucleus_Library.Progress.Type.Mc );

                System.Threading.Thread.Sleep(200);
            }
        }


        public override void Run()
        {
            // Reset before the thread starts, so no progress from an earlier download is shown.
            Nucleus_Library.Progress.Instance.Reset();

            System.Threading.Thread thread = new System.Threading.Thread(Sync);
            thread.SetApartmentState( System.Threading.ApartmentState.STA );
            
            // Started before the download so that progress shows while DoRunUnsafe blocks.
            thread.Start();

            try
            {
                DoRunUnsafe();
            }
            catch(Nucleus_Library.NucleusException)
            {
                // The Nucleus exception detail is dropped, so callers only see ProgrammingFailed.
                throw new MoskitoException( MoskitoException.ErrorCode.ProgrammingFailed );
            }
            finally
            {
                // Ends the endless sync loop on success, failure or abort; the last copy picks up
                // whatever was logged after its final pass.
                thread.Abort();
                this.Log.Append( _nucleusLog.PackToString() );
                this.ProgressStep = Nucleus_Library.Progress.Instance.GetCurrentProgress( Nucleus_Library.Progress.Type.Mc );
            }
        }


        protected override void RunUnsafe()
        {
            Log.AppendLine( Localization.Key.Download_NucleusApplication );
            Log.AppendLine( Localization.Key.Download_NucleusApplication_Underline );

            // Skips only on an exact match with the device's reported version; a null DeviceInfo
            // or a null file version always leads to a download.
            if( DeviceInfo != null &&
                _fileVersion != null &&
                DeviceInfo.NucleusAppVersion == _fileVersion )
            {
                Skip( _fileVersion );
                return;
            }

            Log.AppendFormat(
                Nucleus_Library.LanguageData.Instance.GetText("CheckingFile"),
                _fileName );

            // Convert the Intel hex file to binary blocks.
            List<Nucleus_Library.DataBlock> mainControllerData64 = Nucleus_Library.IntelHexFileHandler.ConvertToBinary(_fileContent, 64);
            // The same file is parsed twice, because writing uses 64-byte blocks and verifying
            // uses 128-byte blocks.
            List<Nucleus_Library.DataBlock> mainControllerData128 = Nucleus_Library.IntelHexFileHandler.ConvertToBinary(_fileContent, 128);
            // An empty dictionary skips the config stage below.
            Dictionary<byte, byte> configBytes       = Nucleus_Library.IntelHexFileHandler.ConvertToConfigBytes(_fileContent);

            Log.Append(Nucleus_Library.LanguageData.Instance.GetText("Ok") + ".\r\n");

            // Initialize progress.
            Nucleus_Library.Progress.Instance.Enable( Nucleus_Library.Progress.Type.Mc, (mainControllerData64.Count * 64) + (mainControllerData128.Count * 128) );

            // The progress total enabled above counts writing and verifying together: with 10
            // blocks of each size, it is 10 × 64 + 10 × 128 = 1920.
            MoskitoTransparencyMode.Open( MoskitoTransparencyMode.Device.Nucleus );
            try
            {
                if( VtxUtils.Interface.DownloadAborted )
                {
                    MoskitoTransparencyMode.Close();
                    return;
                }

                // A one-second pause after opening transparency mode before connecting, with an
                // abort check on each side of it.
                VtxUtils.Interface.Sleep(1000);

                if( VtxUtils.Interface.DownloadAborted )
                {
                    MoskitoTransparencyMode.Close();
                    return;
                }

                // Connect to the Moskito device.
                using(Nucleus_Library.MCSwDownloader downloader = new Nucleus_Library.MCSwDownloader())
                {
                    Log.AppendLine(Nucleus_Library.LanguageData.Instance.GetText("DownloadProgress"));
                    // Connect reports failure through its return value, which is tested only after
                    // the abort check, so an abort is never reported as UnableToConnect.
                    bool result = downloader.Connect( _nucleusLog, MoskitoComm.CreateChannel( MoskitoComm.Config.NucleusTransparency ) );

                    if( VtxUtils.Interface.DownloadAborted )
                    {
                        MoskitoTransparencyMode.Close();
                        return;
                    }

                    if( !result )
                    {
                        MoskitoException me = new MoskitoException( MoskitoException.ErrorCode.UnableToConnect );
                        me.Parameters.Add( MoskitoComm.PortName );
                        throw me;
                    }

                    // Download the binary files.
                    downloader.Download( mainControllerData64 );

                    if( VtxUtils.Interface.DownloadAborted )
                    {
                        MoskitoTransparencyMode.Close();
                        return;
                    }

                    Log.Append(Nucleus_Library.LanguageData.Instance.GetText("DownloadDone"));
                    Log.Append(Nucleus_Library.LanguageData.Instance.GetText("Done") + "\r\n");


                    Log.AppendLine(Nucleus_Library.LanguageData.Instance.GetText("VerifyProgress"));
                    Log.Append(Nucleus_Library.LanguageData.Instance.GetText("VerifyDone"));
                    // Verify the downloaded files.
                    downloader.Verify( mainControllerData128 );

                    if( VtxUtils.Interface.DownloadAborted )
                    {
                        MoskitoTransparencyMode.Close();
                        return;
                    }

                    Log.Append(Nucleus_Library.LanguageData.Instance.GetText("Done") + "\r\n");

                    // Download the configuration bytes, if applicable.
                    if( configBytes.Count > 0 )
                    {
                        Log.Append(Nucleus_Library.LanguageData.Instance.GetText("MC.ConfigBytesDownload"));
                        downloader.DownloadConfigBits( configBytes );

                        if( VtxUtils.Interface.DownloadAborted )
                        {
                            MoskitoTransparencyMode.Close();
                            return;
                        }

                        Log.AppendLine(Nucleus_Library.LanguageData.Instance.GetText("Done"));
                        Log.Append(Nucleus_Library.LanguageData.Instance.GetText("MC.ConfigBytesVerify"));
                        // A failed config check is logged as "Failed" and ends the step as a
                        // programming failure.
                        bool configVerifyResult = downloader.VerifyConfigBits( configBytes );

                        if( VtxUtils.Interface.DownloadAborted )
                        {
                            MoskitoTransparencyMode.Close();
                            return;
                        }

                        if( configVerifyResult )
                        {
                            Log.Append(Nucleus_Library.LanguageData.Instance.GetText("Done") + "\r\n");
                        }
                        else
                        {
                            Log.Append(Nucleus_Library.LanguageData.Instance.GetText("Failed") + "\r\n");
                            throw new MoskitoException( MoskitoException.ErrorCode.ProgrammingFailed );
                        }
                    }

                    // Reached only after every stage has passed; the exception and abort paths
                    // leave the using block without calling Disconnect.
                    downloader.Disconnect();

                    Log.AppendLine("");
                }

                if( VtxUtils.Interface.DownloadAborted )
                {
                    MoskitoTransparencyMode.Close();
                    return;
                }
                
            }
            finally
            {
                // Also closes transparency mode when UnableToConnect or ProgrammingFailed is
                // thrown above.
                MoskitoTransparencyMode.Close();
            }
        }
     }

}
