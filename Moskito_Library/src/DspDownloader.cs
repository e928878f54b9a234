/*
 * Downloads a DSP firmware image to the device through the Nucleus transparency mode. Run starts a
 * background thread that copies the Nucleus log and DSP progress into this step every 200 ms, runs
 * the download, and maps NucleusException to ProgrammingFailed. RunUnsafe skips when the device
 * already reports the file's version. Otherwise it turns the S-record text into a binary image,
 * opens transparency mode, connects a DSPSwDownloader over a NucleusTransparency channel and
 * downloads the image. Transparency mode is closed on every exit, and abort checks between the
 * steps return without an error.
 */
using System;
using System.Windows.Forms;

namespace Moskito_Library
{
    public class DspDownloader : DownloadStep
    {
        String _fileName;
        String _fileContent;
        String _fileVersion;
        /// <summary>
        /// Its packed text is appended to Log on each sync pass and once more when Run ends.
        /// </summary>
        VtxUtils.Log _nucleusLog = new VtxUtils.Log();

        public DspDownloader(
            String  fileName,
            String  fileContent,
            String fileVersion
        )
        {
            _fileName = fileName;
            _fileContent = fileContent;
            _fileVersion = fileVersion;

            // ProgressStep is taken from Nucleus_Library.Progress for the DSP type rather than
            // counted up in RunUnsafe.
            this.ProgressStepCount = 100;
            this.ProgressWeight = 200.0f;
        }

        /// <summary>
        /// Loops until Run aborts the thread, because it has no exit of its own. Each pass copies
        /// the Nucleus log and the DSP progress, so progress stays visible while the download
        /// blocks the calling thread.
        /// </summary>
        private void Sync()
        {
            while(true)
            {
                Log.Append( _nucleusLog.PackToString() );
                ProgressStep = Nucleus_Library.Progress.Instance.GetCurrentProgress( Nucleus_Library.Progress.Type.Dsp );
                
                System.Threading.Thread.Sleep(200);
            }
        }

        public override void Run()
        {
            // Reset before the sync thread starts, so its first pass does not report progress left
            // over from an earlier download.
            Nucleus_Library.Progress.Instance.Reset();
            
            System.Threading.Thread thread = new System.Threading.Thread(Sync);
            thread.SetApartmentState( System.Threading.ApartmentState.STA );
            
            thread.Start();

            try
            {
                DoRunUnsafe();
            }
            catch(Nucleus_Library.NucleusException)
            {
                // Callers see Nucleus errors only as ProgrammingFailed; the NucleusException
                // detail is not carried over.
                throw new MoskitoException( MoskitoException.ErrorCode.ProgrammingFailed );
            }
            finally
            {
                // Stops the endless sync loop whether the download succeeded, failed or was
                // aborted, then copies what came after its last pass.
                thread.Abort();
                Log.Append( _nucleusLog.PackToString() );
                ProgressStep = Nucleus_Library.Progress.Instance.GetCurrentProgress( Nucleus_Library.Progress.Type.Dsp );
            }

        }

        
        protected override void RunUnsafe()
        {
            Log.AppendLine( Localization.Key.Download_DspFirmware );
            Log.AppendLine( Localization.Key.Download_DspFirmware_Underline );

            // A null DeviceInfo or a null file version always leads to a download; skipping needs
            // an exact string match with the reported DSP version.
            if( DeviceInfo != null &&
                _fileVersion != null &&
                DeviceInfo.DspVersion == _fileVersion )
            {
                Skip( _fileVersion );
                return;
            }

            Log.AppendFormat(
                Nucleus_Library.LanguageData.Instance.GetText("CheckingFile"),
                _fileName );

            // Convert the DSP file to a binary file.
            string s1File;
            // Conversion has two stages: SortSFile reorders the S-record text into s1File, then
            // ConvertS1FileToBinFile produces the image. A failure in either stage throws
            // ParseError carrying the whole file text.
            bool result = Nucleus_Library.SRecordFileHandler.SortSFile(_fileContent, out s1File);
            if( !result )
            {
                MoskitoException me = new MoskitoException( MoskitoException.ErrorCode.ParseError );
                me.AdditionalReasonText = _fileContent;
                throw me;
            }

            string binFile;
            result =  Nucleus_Library.SRecordFileHandler.ConvertS1FileToBinFile(s1File, out binFile);
            if( !result )
            {
                MoskitoException me = new MoskitoException( MoskitoException.ErrorCode.ParseError );
                me.AdditionalReasonText = _fileContent;
                throw me;
            }

            Log.Append(Nucleus_Library.LanguageData.Instance.GetText("Ok") + ".\r\n");

            // Initialize progress.
            Nucleus_Library.Progress.Instance.Enable( Nucleus_Library.Progress.Type.Dsp, binFile.Length );

            // Progress was just enabled with the image length as its total. Everything after Open
            // sits inside the try, so the finally closes transparency mode on exceptions as well
            // as on the abort returns.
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
                using(Nucleus_Library.DSPSwDownloader downloader = new Nucleus_Library.DSPSwDownloader())
                {
                    Log.AppendLine(Nucleus_Library.LanguageData.Instance.GetText("DownloadProgress"));
                    // Passes the NucleusTransparency serial profile or the USB settings, a flag
                    // telling the downloader whether the link is USB, and the DSP block size and
                    // wait time given to MoskitoComm.Initialize.
                    downloader.Connect(
                        MoskitoComm.CreateChannel( MoskitoComm.Config.NucleusTransparency),
                        MoskitoComm.CommType == CommLib.CommConfig.CommType.Usb,
                        MoskitoComm.BlockConfig.dspBlockSize,
                        MoskitoComm.BlockConfig.dspBlockWaitTime
                        );

                    if( VtxUtils.Interface.DownloadAborted )
                    {
                        MoskitoTransparencyMode.Close();
                        return;
                    }

                    // Download the DSP firmware.
                    Log.Append(Nucleus_Library.LanguageData.Instance.GetText("DownloadDone"));
                    // Blocks until the whole image is sent, while the sync thread reports
                    // progress.
                    downloader.Download(binFile);

                    if( VtxUtils.Interface.DownloadAborted )
                    {
                        MoskitoTransparencyMode.Close();
                        return;
                    }

                    Log.AppendLine(Nucleus_Library.LanguageData.Instance.GetText("Done"));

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
                MoskitoTransparencyMode.Close();
            }
        }
    }
}
