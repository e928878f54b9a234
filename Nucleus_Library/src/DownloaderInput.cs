/*
 * Holds the arguments for one download run: the communication channel and, for each of the
 * main-controller, parameter-file and DSP stages, a skip flag and a file path.
 */
namespace Nucleus_Library
{
    using CommLib;

    public class DownloaderInput
    {
        /// <summary>
        /// Null until set; the stages use it to connect, and its PortName appears in connection
        /// errors.
        /// </summary>
        private ICommChannel commChannel = null;
        /// <summary>
        /// Every Skip flag defaults to true, so a new instance runs none of the three stages until
        /// the caller clears the flags. A path is only checked when its flag is false.
        /// </summary>
        private bool _skipMc = true;
        private string _pathMc = null;
        private bool _skipParamFile = true;
        private string _pathParam = null;
        /// <summary>
        /// Defaults to false.
        /// </summary>
        private bool _overwriteCalibratedValues = false;
        private bool _skipDsp = true;
        private string _pathDsp = null;

        public ICommChannel CommChannel
        {
            get
            {
                return commChannel;
            }
            set
            {
                commChannel = value;
            }
        }

        public bool SkipMc
        {
            get
            {
                return _skipMc;
            }
            set
            {
                _skipMc = value;
            }
        }

        public string PathMc
        {
            get
            {
                return _pathMc;
            }
            set
            {
                _pathMc = value;
            }
        }

        public bool SkipParamFile
        {
            get
            {
                return _skipParamFile;
            }
            set
            {
                _skipParamFile = value;
            }
        }

        public string PathParam
        {
            get
            {
                return _pathParam;
            }
            set
            {
                _pathParam = value;
            }
        }

        public bool OverwriteCalibratedValues
        {
            get
            {
                return _overwriteCalibratedValues;
            }
            set
            {
                _overwriteCalibratedValues = value;
            }
        }

        public bool SkipDsp
        {
            get
            {
                return _skipDsp;
            }
            set
            {
                _skipDsp = value;
            }
        }

        public string PathDsp
        {
            get
            {
                return _pathDsp;
            }
            set
            {
                _pathDsp = value;
            }
        }
    }
}
