/*
 * Copies the three stage file paths from a DownloaderInput and, in Run, checks that every file a
 * non-skipped stage needs exists. Checks run in the order main controller, parameter file, DSP, so
 * only the first missing file is reported through NucleusException FileNotFound, with that path as
 * its parameter. The path properties stay null until Run copies them. The GetFileName helpers
 * return just the file-name part.
 */
namespace Nucleus_Library
{
    using System.IO;

    /// <summary>
    /// This class converts arguments stored in a DownloaderArgs structure into more convinient format for
    /// downloader logic.
    /// </summary>
    public class DownloaderPathResolver
    {
        private VtxUtils.Log _log;
        private DownloaderInput _input;
        private string _fileMainController;
        private string fileParamFile;
        private string fileDsp;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="input">Input arguments of the downloader.</param>
        /// <param name="log">Log.</param>
        public DownloaderPathResolver(DownloaderInput input, VtxUtils.Log log)
        {
            this._log = log;
            this._input = input;
        }

        /// <summary>
        /// Must be called before the path properties are read.
        /// </summary>
        public void Run()
        {
            this._fileMainController = this._input.PathMc;
            // A skipped stage's path is copied even when it is null or points to no file, and it
            // is never checked.
            if (!this._input.SkipMc && !File.Exists(this._fileMainController))
            {
                throw new NucleusException(NucleusException.ErrorCode.FileNotFound) { Parameter = this._fileMainController };
            }

            this.fileParamFile = this._input.PathParam;
            if (!this._input.SkipParamFile && !File.Exists(this.fileParamFile))
            {
                throw new NucleusException(NucleusException.ErrorCode.FileNotFound) { Parameter = this.fileParamFile };
            }

            this.fileDsp = this._input.PathDsp;
            if (!this._input.SkipDsp && !File.Exists(this.fileDsp))
            {
                throw new NucleusException(NucleusException.ErrorCode.FileNotFound) { Parameter = this.fileDsp };
            }
        }

        public string FileMainController
        {
            get
            {
                return this._fileMainController;
            }
            set
            {
                this._fileMainController = value;
            }
        }

        /// <summary>
        /// For a path such as C:\fw\main.hex this returns main.hex; a null path gives null.
        /// </summary>
        public string GetFileNameMainController()
        {
            return Path.GetFileName(this.FileMainController);
        }

        public string FileParamFile
        {
            get
            {
                return this.fileParamFile;
            }
            set
            {
                this.fileParamFile = value;
            }
        }

        /// <summary>
        /// Uses Path.GetFileName in the same way as GetFileNameMainController.
        /// </summary>
        public string GetFileNameParamFile()
        {
            return Path.GetFileName(this.FileParamFile);
        }

        public string FileDsp
        {
            get
            {
                return this.fileDsp;
            }
            set
            {
                this.fileDsp = value;
            }
        }

        public string GetFileNameDsp()
        {
            return Path.GetFileName(this.FileDsp);
        }
    }
}
