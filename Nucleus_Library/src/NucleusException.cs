using System;

namespace Nucleus_Library
{
/// <summary>
/// Carries a coded error plus optional reason, action and parameter texts. The base message is
/// always the fixed string "NucleusException", so callers must read ActiveCode and the extra texts.
/// </summary>
public class NucleusException : Exception
{
	private ErrorCode _activeCode;
	private string _additionalReasonText = "";
	private string _additionalActionText = "";
	private string _parameter = "";
	public NucleusException(ErrorCode code)
	 :base("NucleusException")
	{
		_activeCode = code;
	}
	public ErrorCode ActiveCode
	{
		get {return _activeCode;}
		set {_activeCode = value;}
	}
	public string AdditionalReasonText
	{
		get {return _additionalReasonText;}
		set {_additionalReasonText = value;}
	}
	public string AdditionalActionText
	{
		get {return _additionalActionText;}
		set {_additionalActionText = value;}
	}
	public string Parameter
	{
		get {return _parameter;}
		set {_parameter = value;}
	}

	/// <summary>
	/// Members are numbered in declaration order, so inserting a member shifts every later value.
	/// </summary>
	public enum ErrorCode
	{
		/// <summary>
		/// Zero-valued, so this is what a default ErrorCode holds.
		/// </summary>
		UnknownCode,          // For whatever reason this code didn't get set
		SystemException,      // Unforeseen system exception
		UnableToLoadLanguageData,
		McFileHasDuplicate,
		ParamFileHasDuplicate,
		DspFileHasDuplicate,
		FileNotFound,         // an input file couldn't be found
		FileBadFormat,        // are all the files formated correctly
		RecordNotFound,       // couldn't find a matching record
		ParseError,        // while parsing for unpredicted characters
		RecordNotImplemented, // Not set up to get this record
		UnableToConnect,   // can't communicate with power supply
		VerificationFailed,   // verify function check the value is not what we expected
		ProgrammingFailed,
		CommunicationError,
	}
}
}
