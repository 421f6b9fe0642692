using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace CBFS_Connect 
{
	[Serializable]
	public class ECBFSConnectError: System.ComponentModel.Win32Exception, IDisposable
	{
		#region Contructors & Destructor
		/// <summary>
		/// 1359 is the default for the message-only constructor, which leaves this field unchanged.
		/// </summary>
		internal  int mErrorCode = 1359;
		/// <summary>
		/// The base Win32Exception gets the raw code, but ErrorCode reports mErrorCode, so a zero
		/// code reads back as -1 while NativeErrorCode stays 0.
		/// </summary>
		public ECBFSConnectError(string Message, uint ErrorCode) : base((int)ErrorCode, Message)		
		{
			mErrorCode = (int)ErrorCode;
			if(ErrorCode == 0)
				mErrorCode = -1;
		}
		public ECBFSConnectError(string Message) : base(1359, Message)
		{
		}
		/// <summary>
		/// The message is the one GetMessageFromErrorCode gives for the code.
		/// </summary>
		public ECBFSConnectError(uint ErrorCode) : this(GetMessageFromErrorCode(ErrorCode), ErrorCode)
		{
		}
		#endregion

		/// <summary>
		/// Returns only the message, without type name or stack trace.
		/// </summary>
		public override string ToString ()
		{
			return Message;
		}
		
		public int DecodeException()
		{
			return mErrorCode;
		}
		
		#region Public Properties
		public override int ErrorCode
		{
			get
			{
				return mErrorCode;
			}
		}
		#endregion
		
		#region Localizable Strings
		internal static string errInvalidKey = "Not valid license key";
		internal static string errExpired = "Your license key is expired";
		internal static string errProductID = "License key is used with not proper product";
		internal static string errInvalidData = "License key missing some information";
		internal static string errNotInitialized = "Inititalization error. Invoke CBFSConnect::Initialize() method first";
		
		internal static string errStorageNotActive = "Storage is Not Active";
		internal static string errStorageIsActive = "Storage is Active";
		internal static string errInvalidMountingPointIndex = "Invalid Index Value for Mounting Point";
		
		internal static string errInvalidSectorSize = "Invalid sector size";
		
		internal static string errUnknown = "Unknown error";
		#endregion
		
		/// <summary>
		/// Known license and initialization codes get fixed texts; any other code, including zero,
		/// falls back to the system message for that Win32 code.
		/// </summary>
		internal static string GetMessageFromErrorCode(uint ErrorCode)
		{
			switch (ErrorCode)
			{
				case 7049:
					return ECBFSConnectError.errProductID;
				case 21:
					return ECBFSConnectError.errNotInitialized;
				case 7002:
					return ECBFSConnectError.errInvalidData;
				case 7055:
					return ECBFSConnectError.errInvalidKey;
				case 7056: // KEY EXPIRED
					return ECBFSConnectError.errExpired;
				default:
					// The cast keeps the bit pattern, so codes above int.MaxValue become negative.
					return (new System.ComponentModel.Win32Exception((int)ErrorCode)).Message;
			}
		}
		#region IDisposable Membrs
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
		}
		
		public void Dispose()
		{
			this.Dispose(true);

			GC.SuppressFinalize(this);         
		}
		
		#endregion
	}
}
