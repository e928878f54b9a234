using System;
using System.Collections.Generic;
using Nucleus_Library;
using System.Text.RegularExpressions;

namespace Moskito_Library
{
    public class MoskitoException : Exception
    {
        /// <summary>
        /// The number shown to the user is the numeric value of the code. Inserting or reordering
        /// members changes the numbers of every code after them.
        /// </summary>
        public enum ErrorCode
        {
            UnknownCode = 0,
            SystemException = 1,
            UnableToLoadLanguageData,
            FileNotFound,
            FileBadFormat,
            RecordNotFound,
            ParseError,
            RecordNotImplemented,
            UnableToConnect,
            VerificationFailed,
            ProgrammingFailed,
            CommunicationError,
            DmcSendArrayLengthFailed,
            DmcSendArrayMismatch,
            DmcReadStatusFailed,
            DmcVerifyPageFailed,
            DmcVerifyByteFailed,
            DeviceTypeMismatched,
            BadMoskitoFirmwareVersion,
            BadMoskitoBootloaderVersion,
            MoskitoConfigFailed,
            UnableToContactDmcBootloader,
            PackageChecksumMissing,
            PackageChecksumInvalid,
            DeviceInfoBadFormat,
            UsbConfigFailedToLoad,
            UnableToDetectDevice_Usb,
            UnableToDetectDevice_Serial,
            UsbDeviceCheckFailed
        }

        private ErrorCode _activeCode;
        public ErrorCode ActiveCode
        {
            get { return _activeCode; }
            set { _activeCode = value; }
        }

        private string _additionalReasonText = "";
        public string AdditionalReasonText
        {
            get { return _additionalReasonText; }
            set { _additionalReasonText = value; }
        }

        private string _additionalActionText = "";
        public string AdditionalActionText
        {
            get { return _additionalActionText; }
            set { _additionalActionText = value; }
        }

        private List<object> _parameters = new List<object>();
        public List<object> Parameters
        {
            get { return _parameters; }
        }

        public MoskitoException(ErrorCode code) : base("MoskitoException")
        {
            _activeCode = code;
        }

        // Returns HTML, with all reason texts, possibly also some additional information from the user.
        public string ReasonHtml
        {
            get
            {
                // The parameter names will be significant, letters, numbers and underscore. Store the ErrorCode
                // translation key to use in a string.
                // First get the name of the Error code. http://en.csharp-online.net/Enumerations%E2%80%94A_Type_of_Named_Constants#2.8.3_Listing_Enumeration_Names_and_Values
                string codeName = Enum.GetName(typeof(ErrorCode), ActiveCode);

                // Then construct the lookup key with this name.
                string lookupName = string.Format("Error_{0}_Reason", codeName);

                // Lookup the string format in the text file.
                string reasonString = Localization.Instance.GetText(lookupName);

                // Create the reason string with parameters.
                string realReasonHtml = "<html><body><p>";
                if (Parameters.Count > 0)
                {
                    // The reason text is a format string, so the number and order of Parameters
                    // must match its placeholders. Only this formatted text is HTML-escaped.
                    String param_reason = string.Format(reasonString, Parameters.ToArray());
                    param_reason = param_reason.Replace("<", "&lt;").Replace(">", "&gt;");
                    realReasonHtml += param_reason;
                }
                else
                {
                    realReasonHtml += reasonString;
                }

                realReasonHtml += AdditionalReasonText;

                realReasonHtml += "</p></body></html>";

                // Remove \r and \n for simplicity. The texts' escaped \\r and \\n are line breaks
                // since they were loaded, so a backslash in a parameter, such as a path, stays.
                return realReasonHtml.Replace("\r", "").Replace("\n", "").Trim();
            }
        }

        // Plaintext reason text without reason and actions previx,
        public string ReasonText
        {
            get
            {
                // First, remove all html tags (<xxx>) and replace <br...> with \r\n.
                string withoutBrHtml = ReasonHtml.Replace("<br>", "\r\n").Replace("<br/>", "\r\n").Replace("<BR/>", "\r\n");

                // Removes any tag made of word characters, whitespace and slashes, after the
                // line-break tags have been turned into CR LF.
                return Regex.Replace(withoutBrHtml, @"\<[\w\s/]*\>", "");
            }
        }

        public string ErrorIdText
        {
            get
            {
                string errorIdFormat = Localization.Instance.GetText(Localization.Key.Error_Id);
                return string.Format(errorIdFormat, (int)ActiveCode);
            }
        }

        // Returns HTML, with all action texts, possibly also some additional information from the user.
        public string ActionHtml
        {
            get
            {
                // The parameter names will be significant, letters, numbers and underscore. Store the ErrorCode
                // translation key to use in a string.
                // First get the name of the Error code. http://en.csharp-online.net/Enumerations%E2%80%94A_Type_of_Named_Constants#2.8.3_Listing_Enumeration_Names_and_Values
                string codeName = Enum.GetName(typeof(ErrorCode), ActiveCode);

                // Then construct the lookup key with this name.
                string lookupName = string.Format("Error_{0}_Actions", codeName);

                // Lookup the string format in the text file.
                string actionString = "<html><body><p>" + Localization.Instance.GetText(lookupName);

                actionString += AdditionalActionText;

                actionString += "</p></body></html>";


                return actionString;
            }
        }

        // Convenience method to check if an exception is what we are looking for.
        public static bool IsError(Exception ex, ErrorCode code)
        {
            // Returns false for null and for any other exception type.
            return ex is MoskitoException && (ex as MoskitoException).ActiveCode == code;
        }
    }
}
