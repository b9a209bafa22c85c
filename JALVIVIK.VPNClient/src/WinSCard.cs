/*
 * Declares the managed types and native entry points needed to call the Windows smart card service
 * in WINSCARD.DLL through platform invoke, with no logic of its own. The enums give names to the
 * integer codes that the imported functions take and return, and the internal structs copy the
 * native memory layouts so arrays and handles can cross the boundary. A typical caller establishes
 * a context, lists readers, connects to a card, optionally brackets exchanges in a transaction,
 * transmits, then disconnects and releases the context in reverse order.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace JALVIVIK.VPNClient
{
	public sealed class WinSCard
	{
		/// <summary>
		/// Plain managed settings pair with no native counterpart here; nothing in this class reads
		/// or fills it.
		/// </summary>
		public struct SCConfig
		{
			public string sReaderName;
			public string sCSPName;
		}

        /// <summary>
        /// Bit flags, so a reader reporting Keyboard and Fingerprint yields 0x4 | 0x8 = 0xC, and
        /// tests must mask rather than compare for equality.
        /// </summary>
        [Flags]
        public enum SCardAuthDevices : int 
		{
			NoDevices  = 0x00000000,
            ReservedFU = 0x00000001,
            Keyboard = 0x00000004,
            Fingerprint = 0x00000008,
            Numeric = 0x00000002,
            Retinal = 0x00000010,
            Image = 0x00000020,
            Voice = 0x00000040,
            Display = 0x00000080,
            EncryptedInput = 0x00008000,
        }

        [Flags]
        public enum SCardMechanicalCharacteristics : int 
		{
			None  = 0x00000000,			
			Swallows  = 0x00000001,
			Ejects    = 0x00000002,
			Captures  = 0x00000004,
		}
		
		/// <summary>
		/// The enum is int-based while every import returns uint, so a native result must be cast
		/// before it is compared with these members.
		/// </summary>
		public enum SCardResponseCode : int 
		{
			Cancelled          = 0x00000002,
			NotTransacted      = 0x00000016,
			InsufficientBuffer = 0x00000008,
			InvalidHandle      = 0x00000003,
			InvalidParameter   = 0x00000004,
			InvalidValue       = 0x00000011,
			NoMemory           = 0x00000006,
			NoService          = 0x0000001D,
			NoSmartCard        = 0x0000000C,
			NotReady           = 0x00000010,
			ProtoMismatch      = 0x0000000F,
			ReaderUnavailable  = 0x00000017,
			RemovedCard        = 0x00000069,
			ResetCard          = 0x00000068,
			ServiceStopped     = 0x0000001E,
			SharingViolation   = 0x0000000B,
			SystemCancelled    = 0x00000012,
			Timeout            = 0x0000000A,
			UnknownCard        = 0x0000000D,
			UnknownReader      = 0x00000009,
			UnpoweredCard      = 0x00000067,
			UnresponsiveCard   = 0x00000066,
			UnsupportedCard    = 0x00000065,
		}

		/// <summary>
		/// These values run 0 to 5 and are separate from the native result codes; no import in this
		/// class returns them.
		/// </summary>
		public enum SCLibExceptionCode : int 
		{
			InvalidAPDU    = 0,
			CardWithdrawn  = 1,
			CardCommunicationError = 2,
			DriverError	   = 3,
			DriverException= 4,
			DriverIncompatible = 5,
		}

        /// <summary>
        /// Not marked as flags, so a reader state is one value at a time and should be compared
        /// with equality.
        /// </summary>
        public enum SCardReaderState : int
		{
			Unknown  = 0x00000000,
			Absent   = 0x00000001,
			Present  = 0x00000002,
			Swallowed= 0x00000003,
			Powered  = 0x00000004,
			Negotiable = 0x00000005,
			Specific = 0x00000006,
		}

		/// <summary>
		/// The chosen member is cast to uint and passed as dwScope to SCardEstablishContext.
		/// </summary>
		public enum SCardContextScope : int
		{
			User  		 = 0x00000000,
			Terminal	 = 0x00000001,
            System = 0x00000002,
		}

        public enum SCardAccessMode : int
		{
			Shared   = 0x00000002,
			Exclusive= 0x00000001,
			Direct   = 0x00000003,
		}

		/// <summary>
		/// Passed as dwDisposition to SCardDisconnect and SCardEndTransaction to say what happens
		/// to the card once the handle or transaction ends.
		/// </summary>
		public enum SCardDisposition :int
		{
			LeaveCard  = 0x00000000,
			ResetCard  = 0x00000001,
			UnpowerCard= 0x00000002,
			EjectCard  = 0x00000003,
            Confiscate = 0x00000004,
		}

		/// <summary>
		/// Not flags: Vendor (0xF0) shares bits with IDE, USB and PCMCIA, so a bit test for USB
		/// would also match Vendor; compare whole values.
		/// </summary>
		public enum SCardChannelType :int
		{
			Unknown    = 0x00000000,
			Serial     = 0x00000001,
			Parallel   = 0x00000002,
			Keyboard   = 0x00000004,
			SCSI       = 0x00000008,
			IDE        = 0x00000010,
			USB        = 0x00000020,
			PCMCIA     = 0x00000040,
			Vendor     = 0x000000F0,
		}

        /// <summary>
        /// Candidate dwControlCode values for SCardControl, each cast to uint at the call.
        /// </summary>
        public enum SCardControlCodes : int 
		{
			Power            = 0x00310004,
			Confiscate       = 0x00310010,
			Transmit         = 0x00310014,
			GetAttribute     = 0x00310008,
			SetAttribute     = 0x0031000C,
			Eject            = 0x00310018,
			Swallow          = 0x0031001C,
			Read             = 0x00310020,
			Write            = 0x00310024,
			GetLastError	= 0x0031003C,
			GetPerfCntr		= 0x00310040,
			Present			= 0x00310028,
			Absent          = 0x0031002C,
			State           = 0x00310038,
			Protocol        = 0x00310030
		}
		
		/// <summary>
		/// Attribute ids for SCardGetAttrib and SCardSetAttrib; the upper 16 bits group related
		/// entries, e.g. all Vendor entries share 0x0001 and all Current entries share 0x0008.
		/// </summary>
		public enum SCardReaderCapability : int 
		{
			VendorName         = 0x00010100,
			VendorIFDType      = 0x00010101,
			VendorIFDVersion   = 0x00010102,
			VendorIFDSerialNo	= 0x00010103,
			ChannelID		   = 0x00020110,
			ProtocolTypes      = 0x00030120,
			ProtocolDefaultCLK = 0x00030121,
			ProtocolMaxCLK     = 0x00030122,
			ProtocolDefaultDataRate = 0x00030123,
			ProtocolMaxDataRate = 0x00030124,
			ProtocolMaxIFSD	   = 0x00030125,
            PowerMgmtSupport    = 0x00040131,
			UserToCardAuthDevice = 0x00050140,
			Characteristics	   = 0x00060150,
			
			CurrentProtocolType	= 0x00080201,
			CurrentCLK          = 0x00080202,
			CurrentF            = 0x00080203,
			CurrentD            = 0x00080204,
			CurrentN            = 0x00080205,
			CurrentW            = 0x00080206,
			CurrentIFSC			= 0x00080207,
			CurrentIFSD			= 0x00080208,
			CurrentBWT          = 0x00080209,
			CurrentCWT          = 0x0008020a,
			CurrentEBCEncoding	= 0x0008020b,
			ExtendedBWT			= 0x0008020c,
			
			ICCPresence			= 0x00090300,
			ICCInterfaceStatus  = 0x00090301,
			CurrentIOState		= 0x00090302,
			ATRString			= 0x00090303,

			ICCTypePerATR       = 0x00090304,

			EscReset            = 0x7a000,
			EscCancel			= 0x7a003,
			EscAuthRequest		= 0x7a005,
			MaxInput			= 0x7a007,
			DeviceInUse			= 0x7FFF0002,
			DeviceFriendlyName	= 0x7FFF0003,
			DeviceSystemName	= 0x7FFF0004,
			DeviceUnit			= 0x7FFF0001,

			UserAuthInputDevice	= 0x00050142,

			PerfBytesTransmitted = 0x7ffe0002,
			PerfNumTransmissions = 0x7ffe0001,
			PerfTransmissionTime = 0x7ffe0003,
			SuppressT1IFSRequest = 0x7fff0007
		}

        /// <summary>
        /// Undefined and Optimal both equal 0 and are indistinguishable at runtime; T0orT1 is T0 |
        /// T1 = 1 | 2 = 3.
        /// </summary>
        [Flags]
        public enum SCardProtocolIdentifiers : int 
		{
			Undefined = 0,
			Optimal	= 0,
			/// <summary>
			/// 0x80000000 does not fit in a signed int, so the unchecked cast is required for this
			/// enum to compile.
			/// </summary>
			Default   = unchecked((int)0x80000000),
			Raw		  = 0x00010000,
			T0        = 0x00000001,
			T1        = 0x00000002,
			T0orT1    = 0x00000003,
		}

		/// <summary>
		/// Flag values as found in the reader-state event fields; a present card held by another
		/// process reads as Present | InUse = 0x120.
		/// </summary>
		[Flags]
		public enum SCStates : int
		{
			Unaware      = 0x00000000,
			Ignore       = 0x00000001,
			Changed      = 0x00000002,
			Unknown      = 0x00000004,
			Unavailable  = 0x00000008,
			Empty		 = 0x00000010,
			Present   	 = 0x00000020,
			AtrMatch  	 = 0x00000040,
			Exclusive    = 0x00000080,
			InUse        = 0x00000100,
			Mute         = 0x00000200,
			Unpowered    = 0x00000400,
		}

		/// <summary>
		/// A class rather than a struct, so SCardTransmit receives it by reference as the native
		/// API expects a pointer; sequential layout keeps the two fields in native order.
		/// </summary>
		[StructLayout (LayoutKind.Sequential)]
		internal class SCARD_IO_REQUEST
		{
			internal uint dwProtocol;   // Protocol identifier
			internal uint cbPciLength;  // Protocol Control Information Length
			/// <summary>
			/// Both fields start at zero; a caller sets dwProtocol and cbPciLength before handing
			/// the object to SCardTransmit.
			/// </summary>
			public SCARD_IO_REQUEST()
			{
				dwProtocol = 0;
			}
		}

		/// <summary>
		/// Managed view of the reader name, current and event states, and ATR, typed with SCStates
		/// and with an ATR array of any length.
		/// </summary>
		public struct SCStateInfo
		{
			public string sReaderName;
			public SCStates nCurrentState;
			public SCStates nEventState;
			public byte[] vbATR;
		}

		/// <summary>
		/// Auto character set makes szReader marshal in the platform's native string width,
		/// matching the CharSet.Auto import of SCardGetStatusChange.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)] 
		internal struct SCARD_READERSTATE
		{
			internal string szReader;               // reader name
			internal IntPtr pvUserData;             // user data
			internal uint dwCurrentState;           // state before call
			internal uint dwEventState;             // state after call
			internal uint cbAtr;                    // Atr size
			/// <summary>
			/// The ATR is stored inline as a fixed 36-byte block, so the managed array must match
			/// SizeConst for the struct to marshal with the native size.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=36, ArraySubType=UnmanagedType.U1)]
			internal byte[] rgbAtr;                 // atr bytes
		}


		#region Imported WinScard.DLL Commands

		[DllImport("WINSCARD.DLL")] 
		internal static extern uint SCardBeginTransaction(IntPtr hCard);
        [DllImport("WINSCARD.DLL")]
        internal static extern uint SCardCancel(IntPtr hContext);

        /// <summary>
        /// The handle returned in phCard identifies the card for later calls and stays valid until
        /// SCardDisconnect.
        /// </summary>
        [DllImport("WINSCARD.DLL", CharSet = CharSet.Auto)] 
		internal static extern uint SCardConnect( IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol );

		/// <summary>
		/// lpBytesReturned reports how much of lpOutBuffer was filled; nOutBufferSize must not
		/// exceed the array's length.
		/// </summary>
		[DllImport("WINSCARD.DLL")]  
		internal static extern uint SCardControl( IntPtr hCard, uint dwControlCode, [In] byte[] lpInBuffer, uint nInBufferSize, [Out, In] byte[] lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned );

		[DllImport("WINSCARD.DLL")] 
		internal static extern uint SCardDisconnect(IntPtr hCard, uint dwDisposition);

        [DllImport("WINSCARD.DLL")] 
		internal static extern uint SCardEndTransaction(IntPtr hCard, uint dwDisposition);

        [DllImport("WINSCARD.DLL")] 
		internal static extern uint SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

		/// <summary>
		/// Releases memory the library allocated on the caller's behalf, such as a buffer returned
		/// through an IntPtr argument.
		/// </summary>
		[DllImport("WINSCARD.DLL")] 
		internal static extern uint SCardFreeMemory(IntPtr hContext, IntPtr pvMem);

		[DllImport("WINSCARD.DLL")]  
		internal static extern uint SCardGetAttrib( IntPtr hCard, uint dwAttrId, ref IntPtr pbAttr, ref uint pcbAttrLen );

		/// <summary>
		/// [In, Out] copies the array back after the call, so callers read dwEventState and the ATR
		/// from the same entries they passed in.
		/// </summary>
		[DllImport("WINSCARD.DLL", CharSet=CharSet.Auto)] 
		internal static extern uint SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

		/// <summary>
		/// No CharSet is given, so strings marshal as ANSI and mszCards receives ANSI card names.
		/// </summary>
		[DllImport("WINSCARD.DLL")]  
		internal static extern uint SCardListCards(IntPtr hContext, byte[] pbAtr, Guid[] rgguidInterfaces, int cguidInterfaceCount, StringBuilder mszCards, ref int pcchCards );

		[DllImport("WINSCARD.DLL")] 
		internal static extern uint SCardIsValidContext(IntPtr hContext);

		[DllImport("WINSCARD.DLL", CharSet=CharSet.Auto)] 
		internal static extern uint SCardListReaderGroups(IntPtr hContext, ref IntPtr pmszGroups, ref uint pcchGroups );

		[DllImport("WINSCARD.DLL", CharSet=CharSet.Auto)] 
		internal static extern uint SCardListReaders(IntPtr hContext, string mszGroups, ref IntPtr pmszReaders, ref uint pcchReaders );

        /// <summary>
        /// Byte-buffer overload bound to the ANSI entry point; callers usually pass a null
        /// mszReaders first to learn the needed length in pcchReaders, then call again with a
        /// buffer of that size holding a double-null-terminated list.
        /// </summary>
        [DllImport("WinScard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)] 
		internal static extern int SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders);

        [DllImport("WINSCARD.DLL")] 
		internal static extern uint SCardReconnect(IntPtr hCard, uint dwShareMode, uint dwPreferredProtocols, uint dwInitialization, out uint pdwActiveProtocol);

        [DllImport("WINSCARD.DLL")] 
		internal static extern uint SCardReleaseContext(IntPtr hContext);

		[DllImport("WINSCARD.DLL")] 
		internal static extern uint SCardSetAttrib(IntPtr hCard, uint dwAttrId, [In] byte[] pbAttr, uint cbAttrLen);

        /// <summary>
        /// pcchReaderLen and pcbAtrLen go in as buffer capacities and come back as the lengths
        /// actually written.
        /// </summary>
        [DllImport("WINSCARD.DLL", CharSet = CharSet.Auto)]
        internal static extern uint SCardStatus(IntPtr hCard, StringBuilder szReaderName, ref uint pcchReaderLen, out uint pdwState, out uint pdwProtocol, [Out] byte[] pbAtr, ref uint pcbAtrLen);

		/// <summary>
		/// pcbRecvLength is the capacity of pbRecvBuffer on entry and the count of response bytes
		/// on return.
		/// </summary>
		[DllImport("WINSCARD.DLL")] 
		internal static extern uint SCardTransmit(IntPtr hCard, SCARD_IO_REQUEST pioSendPci, [In] byte[] pbSendBuffer, uint cbSendLength, SCARD_IO_REQUEST pioRecvPci, [In, Out] byte[] pbRecvBuffer, ref uint pcbRecvLength);

		#endregion
    }
}
