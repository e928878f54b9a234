/*
 * Loads the main controller, parameter and DSP input files and converts them into the forms the
 * downloaders send, then sets the matching progress totals. Run prepares each part unless the
 * input says to skip it, logging a check message before and Ok after. An abort between parts stops
 * the rest. Results are read through the properties afterwards, so Run must finish first; a
 * skipped part keeps its constructor default: an empty list or string, a zero count, or null for
 * the 128-byte blocks and config bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VtxUtils;

namespace Nucleus_Library
{
	internal class DownloaderData
	{
		private DownloaderInput _input;
		private DownloaderPathResolver _pathResolver;
		private VtxUtils.Log _log;

		public DownloaderData(DownloaderInput input, DownloaderPathResolver pathResolver, VtxUtils.Log log)
		{
			_input = input;
			_pathResolver = pathResolver;
			_log = log;

			_mainControllerData64 = new List<DataBlock>();
			
			paramFile = "";
			paramFileLineCount = 0;
			
			fileDspBinary = "";
		}

		/// <summary>
		/// Controls the function calls in the proper order.
		/// </summary>
		public void Run(string startupPath)
		{
			if (!_input.SkipMc)
			{
				_log.AppendFormat(LanguageData.Instance.GetText("CheckingFile"), _pathResolver.GetFileNameMainController());
				PrepareMainController();

				if (Interface.DownloadAborted)
					return;
				_log.Append(LanguageData.Instance.GetText("Ok") + ".\r\n");
				// Every block is counted as full: 10 blocks in the 64 list and 5 in the 128 list
				// give 10*64 + 5*128 = 1280.
				Progress.Instance.Enable(Progress.Type.Mc, MainControllerData64.Count * 64 + MainControllerData128.Count * 128);
			}

			if (!_input.SkipParamFile)
			{
				_log.AppendFormat(LanguageData.Instance.GetText("CheckingFile"), _pathResolver.GetFileNameParamFile());
				PrepareParamData(startupPath);

				if (Interface.DownloadAborted)
					return;
				_log.Append(LanguageData.Instance.GetText("Ok") + ".\r\n");
				Progress.Instance.Enable(Progress.Type.Param, ParamFileLineCount);
			}

			if (!_input.SkipDsp)
			{
				_log.AppendFormat(LanguageData.Instance.GetText("CheckingFile"), _pathResolver.GetFileNameDsp());
				PrepareDspData();

				if (Interface.DownloadAborted)
					return;
				_log.Append(LanguageData.Instance.GetText("Ok") + ".\r\n");
				Progress.Instance.Enable(Progress.Type.Dsp, this.FileDspBinary.Length);
			}
		}

		private List<DataBlock> _mainControllerData64;
		public List<DataBlock> MainControllerData64
		{
			get
			{
				return _mainControllerData64;
			}
		}

		private List<DataBlock> _mainControllerData128;
		public List<DataBlock> MainControllerData128
		{
			get
			{
				return _mainControllerData128;
			}
		}

		private Dictionary<byte, byte> _configBytes;
		public Dictionary<byte, byte> ConfigBytes
		{
			get
			{
				return _configBytes;
			}
			set
			{
				_configBytes = value;
			}
		}

		private void PrepareMainController()
		{
			string fileContent = FileUtils.FileToString(_pathResolver.FileMainController);

			// The same file content is converted into both block sizes, and the config bytes are
			// taken from it too, so callers can pick either list.
			_mainControllerData64 = IntelHexFileHandler.ConvertToBinary(fileContent, 64);
			_mainControllerData128 = IntelHexFileHandler.ConvertToBinary(fileContent, 128);
			_configBytes = IntelHexFileHandler.ConvertToConfigBytes(fileContent);
		}

		private string paramFile;
		public string ParamFile
		{
			get { return paramFile; }
		}

		private int paramFileLineCount;
		private void PrepareParamData(string startupPath)
		{
			paramFile = FileUtils.FileToString(_pathResolver.FileParamFile);

			// When calibrated values must be kept, the file text is filtered by the ids read from
			// ParamFileCalibrationData.xml in the startup folder.
			if (!_input.OverwriteCalibratedValues)
			{
				List<int> ids = FileUtils.ConstructIdList(startupPath + "\\ParamFileCalibrationData.xml");
				paramFile = ParamFileHandler.FilterByIds(paramFile, ids);
			}

			// Get the number of lines to download
			using (StringReader reader = new StringReader(paramFile))
			{
				// Each line read, including a last one without a newline, adds one to the
				// parameter progress total.
				while (reader.ReadLine() != null)

					paramFileLineCount++;
			}
		}

		public int ParamFileLineCount
		{
			get { return paramFileLineCount; }
		}

		private string fileDspBinary;
		public string FileDspBinary
		{
			get { return fileDspBinary; }
		}
		
		private void PrepareDspData()
		{
			string fileContent = FileUtils.FileToString(_pathResolver.FileDsp);

			string fileS1;
			// Records are sorted first, then the sorted S1 data becomes the binary string. A
			// failure in either step throws ParseError carrying the whole original file text.
			bool succeeded = SRecordFileHandler.SortSFile(fileContent, out fileS1);
			if (!succeeded)
				throw new NucleusException(NucleusException.ErrorCode.ParseError) { AdditionalReasonText = fileContent };

			succeeded = SRecordFileHandler.ConvertS1FileToBinFile(fileS1, out fileDspBinary);
			if (!succeeded)
				throw new NucleusException(NucleusException.ErrorCode.ParseError) { AdditionalReasonText = fileContent };
		}
	}
}
