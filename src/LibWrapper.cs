/*
 * Declares the managed signatures for calling into the native EpsStmApiA64.dll: one static extern
 * per entry point, plus the delegate types through which native code calls back. Nothing here
 * holds state. Each call goes straight to the DLL, and almost every entry point takes first the
 * int handle that BiOpenMonPrinter returns. Apart from that opening call, each function returns
 * the native result as an ErrorCode. Strings cross as ANSI, booleans as four-byte Win32 BOOL
 * values, and buffers as raw native pointers whose memory the caller provides.
 */
using System;
using System.Runtime.InteropServices;

namespace com.mivolix.pos.driver
{
    // ---------------------------------------------------------------------------
    // EpsStmApiA64.DLLラッパクラス
    // ---------------------------------------------------------------------------

    internal class  LibWrapper
    {
        /// <summary>
        /// Every callback ends with the port name. The marshaler turns it from a native ANSI string
        /// into a new managed string on each call, and the int result is handed back to the native
        /// caller.
        /// </summary>
        public delegate int StatusCallback(int dwTransactionNumber, short wMainStatus, short wSubStatus, [MarshalAs(UnmanagedType.LPStr)] string lpcPortName);

        public delegate int BatteryCallback(byte bPowerStatus, byte bBatteryStatus, [MarshalAs(UnmanagedType.LPStr)] string lpcPortName);

        public delegate int PresenterCallback(byte returncode, [MarshalAs(UnmanagedType.LPStr)] string lpcPortName);

        /// <summary>
        /// The status arrives as a full int, the same width that BiGetStatus and BiGetRealStatus
        /// return through their asb parameters.
        /// </summary>
        public delegate int Callback(int asb, [MarshalAs(UnmanagedType.LPStr)] string portName);

        /// <summary>
        /// Unlike the other callbacks, both the ink value and the result are 16-bit, matching the
        /// short that BiGetInkStatus writes.
        /// </summary>
        public delegate short InkCallback(short ink, [MarshalAs(UnmanagedType.LPStr)] string portName);

        /// <summary>
        /// Only the port name is delivered here. The read results come through the pointers
        /// registered with BiMICRSetReadBackFunctionEx or BiSCNSetReadBackFunctionEx.
        /// </summary>
        public delegate int ReadCallback([MarshalAs(UnmanagedType.LPStr)] string portName);

        /// <summary>
        /// DllImport binds lazily. A missing DLL or entry point therefore surfaces as
        /// DllNotFoundException or EntryPointNotFoundException on the first call to that function,
        /// not when LibWrapper is loaded.
        /// </summary>
        private const string m_strLibrary = "EpsStmApiA64.dll";

        // 初期化・終了
        [DllImport(m_strLibrary)]
        public static extern int BiOpenMonPrinter(int nType, [MarshalAs(UnmanagedType.LPStr)] string pName);

        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiCloseMonPrinter(int iHandle);

        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiLockPrinter(int iHandle, int timeout);

        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiUnlockPrinter(int iHandle);

        /// <summary>
        /// Both intervals are ushort, so each is limited to 0 to 65535.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSetMonInterval(int iHandle, ushort wNoPrnInterval, ushort wPrnInterval);

        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSetMonEtherInterval(int iHandle, ushort wEtherInterval);

        /// <summary>
        /// writeCmd and readBuff are raw pointers. The writeLen bytes must already sit in unmanaged
        /// or pinned memory, and the read buffer must be allocated by the caller. readLen is passed
        /// by reference, so its value after the call is whatever the DLL left there. nullTerminate
        /// crosses as a four-byte Win32 BOOL.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiDirectIOEx(int iHandle, int writeLen, IntPtr writeCmd, ref int readLen, IntPtr readBuff, int timeout, 
            [MarshalAs(UnmanagedType.Bool)] bool nullTerminate, byte option);

        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiResetPrinter(int iHandle);

        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiForceResetPrinter(int iHandle);

        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiStampImprint(int iHandle);

        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiCancelError(int iHandle);

        /// <summary>
        /// All four results come back through out bytes, so C# callers need no initial values and
        /// read them after the call returns.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiGetType(int iHandle, out byte typeid, out byte font, out byte exrom, out byte euspecial);

        /// <summary>
        /// No buffer size goes with offlinecode, so the caller's block must already be large enough
        /// for everything the DLL writes there.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiGetOfflineCode(int iHandle, IntPtr offlinecode);

        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiGetStatus(int iHandle, out int asb);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiGetExtendStatus(int iHandle, out short extendasb);

        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiGetRealStatus(int iHandle, out int asb);
        
        /// <summary>
        /// The delegate is marshaled as a raw function pointer, and the DLL gets no reference to
        /// the delegate object. The caller must keep the delegate reachable until
        /// BiCancelStatusBack; if the garbage collector frees it first, a later native call lands
        /// on a released thunk.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSetStatusBackFunctionEx(int iHandle, [MarshalAs(UnmanagedType.FunctionPtr)] Callback callback);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiCancelStatusBack(int iHandle);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiGetInkStatus(int iHandle, out short Status);
        
        /// <summary>
        /// pstInkInfo points at caller-owned memory that the DLL fills in. Any managed struct
        /// copied from that block is stale until it is read back with Marshal.PtrToStructure.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiGetInkInformation(int iHandle, IntPtr pstInkInfo);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiGetInkCartridgeStatus(int iHandle, IntPtr pstInkStatus);
        
        /// <summary>
        /// The same delegate lifetime rule as BiSetStatusBackFunctionEx applies, with
        /// BiCancelInkStatusBack as the matching call.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSetInkStatusBackFunctionEx(int iHandle, [MarshalAs(UnmanagedType.FunctionPtr)] InkCallback callback);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiCancelInkStatusBack(int iHandle);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiGetBatteryStatus(int iHandle, out byte lpbPowerStatus, out byte lpbBatteryStatus);
        
        /// <summary>
        /// The same delegate lifetime rule applies, with BiCancelBatteryStatusBack as the matching
        /// call.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSetBatteryStatusBackFunctionEx(int iHandle, [MarshalAs(UnmanagedType.FunctionPtr)] BatteryCallback callback);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiCancelBatteryStatusBack(int iHandle);

        /// <summary>
        /// The same delegate lifetime rule applies to the PresenterCallback, paired with
        /// BiCancelPresenterEventBack.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSetPresenterEventBackFunctionEx(int iHandle, [MarshalAs(UnmanagedType.FunctionPtr)] PresenterCallback callback);

        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiCancelPresenterEventBack(int iHandle);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSetPresenterTimeOut(int iHandle, byte timeout, byte option);
        
        /// <summary>
        /// lpbTime is passed by reference, so it carries a value in and may carry a different one
        /// out.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiAutoPowerOffTime(int iHandle, byte bMode, ref byte lpbTime);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiPowerOff(int iHandle);

        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiCheckPrint(int iHandle, out byte result);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiEjectSheet(int iHandle);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiGetCounter(int iHandle, byte readno, out int readcounter);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiResetCounter(int iHandle, byte writeno);
        
        /// <summary>
        /// pBuffSize is a byte passed by reference, so a buffer size above 255 can't be expressed.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiGetPrnCapability(int iHandle, byte prnID, ref byte pBuffSize, nint pBuff);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiOpenDrawer(int iHandle, byte drawer, byte pulse);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiPreparePaperChange(int iHandle);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiRetractSheet(int iHandle);
        
        /// <summary>
        /// The file name is converted to ANSI with the system code page, so path characters outside
        /// that code page don't reach the DLL unchanged.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSendDataFile(int iHandle, [MarshalAs(UnmanagedType.LPStr)] string lpcFileName);

        /// <summary>
        /// Both names cross as ANSI strings. As with BiDirectIOEx, the read buffer is a raw
        /// pointer, the length is passed by reference, and blNullTerminate is a four-byte BOOL.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiDirectSendRead(int iHandle, [MarshalAs(UnmanagedType.LPStr)] string lpcCmdName, [MarshalAs(UnmanagedType.LPStr)] string lpcReadName, ref int lpdwLength, nint lpbReadBuf, 
            int dwTimeout, [MarshalAs(UnmanagedType.Bool)] bool blNullTerminate);
        
        /// <summary>
        /// Takes no handle, so it isn't tied to any one printer opened by BiOpenMonPrinter. Its
        /// Timeout is a ushort, while BiSetEtherEchoTime takes a uint.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSetDefaultEchoTime(byte Count, ushort Timeout);

        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSetEtherEchoTime(int iHandle, byte Count, uint Timeout);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSetReadWaitTimeOut(int iHandle, ushort wTimeOut);

        // ---------------------------------------------------------------------------
        // MICR関係
        // ---------------------------------------------------------------------------
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiMICRCleaning(int iHandle);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiMICRGetStatus(int iHandle, out byte pStatus);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiMICRLoadCheck(int iHandle);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiMICRReadCheck(int iHandle, byte readFont, byte waitInsertionTime);

        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiMICREjectCheck(int iHandle);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiMICRCancelWaitCheckInsertion(int iHandle);
        
        /// <summary>
        /// pReadBuffSize is a byte passed by reference, so a character buffer larger than 255 can't
        /// be described. Status and detail come back through separate out bytes.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiMICRRetransmissionCheckData(int iHandle, ref byte pReadBuffSize, nint readCharBuff, out byte pStatus, out byte pDetail, 
            int timeout);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiMICRSelectDataHandling(int iHandle, byte charSelect, byte detailSelect, byte errorSelect);
        
        /// <summary>
        /// The callback reports only the port name, so size, buff, status and detail are the
        /// pointers through which the DLL delivers the read. Like the delegate, they must stay
        /// valid until the callback has run or BiMICRCancelReadBack is called.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiMICRSetReadBackFunctionEx(int iHandle, [MarshalAs(UnmanagedType.FunctionPtr)] ReadCallback callback, nint size, nint buff, nint status, nint detail);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiMICRCancelReadBack(int iHandle);

        // ---------------------------------------------------------------------------
        // SCAN関係
        // ---------------------------------------------------------------------------
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNClumpPaper(int iHandle);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNGetClumpStatus(int iHandle, out byte pStatus);
        
        /// <summary>
        /// pBuffSize is a ushort passed by reference, so this buffer can be described up to 65535
        /// bytes, more than the byte-sized lengths of the MICR and capability calls.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNGetCroppingArea(int iHandle, ref ushort pBuffSize, nint pBuff);
        
        /// <summary>
        /// Area numbers and coordinates here are bytes, 0 to 255 each, whereas BiESCNDefineCropArea
        /// takes ushort coordinates.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNSetCroppingArea(int iHandle, byte bAreaNo, byte bStartX, byte bStartY, byte bEndX, byte bEndY);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNDeleteCroppingArea(int iHandle, byte AreaNo);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNGetImageFormat(int iHandle, out byte pFormat);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNSetImageFormat(int iHandle, byte bFormat);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNGetImageList(int iHandle, ref ushort pListNum, nint pIDList);
        
        /// <summary>
        /// The threshold is a signed byte, -128 to 127, in both this getter and
        /// BiSCNSetImageQuality; the other three values are unsigned.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNGetImageQuality(int iHandle, out byte pColorDepth, out sbyte pThreshold, out byte pColor, out byte pExOption);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNSetImageQuality(int iHandle, byte bColorDepth, sbyte bThreshold, byte bColor, byte bExOption);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNGetImageRemainingCapacity(int iHandle, out int pSize);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNGetScanArea(int iHandle, out byte pStartX, out byte pStartY, out byte pEndX, out byte pEndY);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNSetScanArea(int iHandle, byte bStartX, byte bStartY, byte bEndX, byte bEndY);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNPreScan(int iHandle, out byte pResultStatus, out sbyte pThreshold);
        
        /// <summary>
        /// The additional data length is a byte, so at most 255 bytes can be passed through
        /// pAddInforData.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNReadImage(int iHandle, ushort wId, byte bSelectSheet, byte bWaitInsertionTime, byte bAddInforDataSize, nint pAddInforData, byte bMemory);
        
        /// <summary>
        /// Unlike the MICR retransmit, the buffer size here is a full int passed by reference.
        /// pImageXsize, status and detail come back as out bytes.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNRetransmissionImage(int iHandle, ushort wId, ref int pBuffSize, nint pBuff, out byte pImageXsize, out byte pStatus, out byte pDetail, int dwTimeout);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNDeleteImage(int iHandle, uint wID);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNSelectScanFace(int iHandle, byte bFace);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNSelectScanUnit(int iHandle, byte bSelectUnit);
        
        /// <summary>
        /// The same rule as BiMICRSetReadBackFunctionEx applies, with one more pointer, xSize. All
        /// five pointers must stay valid until the callback runs or BiSCNCancelReadBack is called.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNSetReadBackFunctionEx(int iHandle, [MarshalAs(UnmanagedType.FunctionPtr)] ReadCallback callback, nint size, nint buffer, nint xSize, nint status, nint detail);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNCancelReadBack(int iHandle);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNMICRFunction(int iHandle, nint ptr, ushort wFunction);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiSCNMICRCancelFunction(int iHandle, ushort wEjectType);

        // ---------------------------------------------------------------------------
        // ESCN関係
        // ---------------------------------------------------------------------------
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNEnable(byte bStoreType);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNGetAutoSize(int iHandle, out byte pCapAutoSize);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNSetAutoSize(int iHandle, byte bCapAutoSize);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNGetCutSize(int iHandle, out ushort pCutSize);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNSetCutSize(int iHandle, ushort wCutSize);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNGetDocumentSize(int iHandle, out ushort pDocumentWidth, out ushort pDocumentHeight);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNSetDocumentSize(int iHandle, ushort wDocumentWidth, ushort wDocumentHeight);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNGetRotate(int iHandle, out byte pCapRotate);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNSetRotate(int iHandle, byte bCapRotate);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNDefineCropArea(int iHandle, byte bCropAreaID, ushort wStartX, ushort wStartY, ushort wEndX, ushort wEndY);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNGetMaxCropAreas(int iHandle, out byte pMaxCropAreas);
        
        /// <summary>
        /// These string parameters carry no MarshalAs, but DllImport's default character set is
        /// ANSI, so they cross like the LPStr strings elsewhere. A null string arrives as a null
        /// pointer.
        /// </summary>
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNClearImage(int iHandle, byte bFlag, int dwFileIndex, string pFileID, string pImageTagData);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNGetRemainingImages(int iHandle, out byte pRemainingImages);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNRetrieveImage(int iHandle, int dwFileIndex, string pFileID, string pImageTagData, ref int pImageSize, nint pImageData);
        
        [DllImport(m_strLibrary)]
        public static extern ErrorCode BiESCNStoreImage(int iHandle, int dwFileIndex, string pFileID, string pImageTagData, byte bCropAreaID);
    }
}
