using System.Runtime.InteropServices;

namespace BRIRIREX.Can.LegacyHost;

/// <summary>
/// Raw P/Invoke declarations for CANcomm.dll.
/// </summary>
internal static partial class CanCommNativeMethods
{
    #region Constants

    /// <summary>
    /// These are table selectors for the baudtable argument of QD_InitInterface. Each rate index
    /// below is read within whichever table is chosen here, so the two must be passed as a pair.
    /// </summary>
    public const int COP_k_BAUD_CIA = 0;
    public const int COP_k_BAUD_STZP = 1;

    /// <summary>
    /// These are rate indices for the baudrate argument of QD_InitInterface, numbered 0 to 8 from
    /// fastest to slowest. They are declared int, but as constants within byte range they convert
    /// implicitly to the byte parameter. A value outside 0 to 255 would then fail to compile
    /// without a cast.
    /// </summary>
    public const int COP_k_1000_KB = 0;
    public const int COP_k_800_KB = 1;
    public const int COP_k_500_KB = 2;
    public const int COP_k_250_KB = 3;
    public const int COP_k_125_KB = 4;
    public const int COP_k_100_KB = 5;
    public const int COP_k_50_KB = 6;
    public const int COP_k_20_KB = 7;
    public const int COP_k_10_KB = 8;

    /// <summary>
    /// This is declared byte so it matches the sdoNo parameter of QD_WriteSDO and QD_ReadSDO with
    /// no conversion. QD_WriteSDO takes nodeNo as int while QD_ReadSDO takes it as byte, so the
    /// same node number needs different types for the two calls.
    /// </summary>
    public const byte CC_SDO_Num = 1;

    #endregion

    #region API functions

    // extern short QD_InitBoard(unsigned short* boardhdl, unsigned short boardType, unsigned short baseAddress, unsigned char irqNum, unsigned char oDownload);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial short QD_InitBoard(
        ref ushort boardhdl,
        ushort boardType,
        ushort baseAddress,
        byte irqNum,
        byte oDownload);

    // extern void QD_ReleaseBoard(unsigned short boardhdl);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial void QD_ReleaseBoard(ushort boardhdl);

    // extern short QD_InitInterface(unsigned short boardhdl, unsigned char baudtable, unsigned char baudrate);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial short QD_InitInterface(
        ushort boardhdl,
        byte baudtable,
        byte baudrate);

    // extern short QD_AddNode(unsigned short boardhdl, unsigned char nodeNo,
    //                         unsigned short profil, unsigned short devType,
    //                         unsigned short guardtime, unsigned short lifetime);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial short QD_AddNode(
        ushort boardhdl,
        byte nodeNo,
        ushort profil,
        ushort devType,
        ushort guardtime,
        ushort lifetime);

    // extern short QD_SearchNode(unsigned short boardhdl, unsigned char nodeNo);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial short QD_SearchNode(ushort boardhdl, byte nodeNo);

    // extern short QD_DeleteNode(unsigned short boardhdl, unsigned char nodeNo);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial short QD_DeleteNode(ushort boardhdl, byte nodeNo);

    // extern short QD_SetOperational(unsigned short boardhdl, unsigned char nodeNo);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial short QD_SetOperational(ushort boardhdl, byte nodeNo);

    // extern short QD_SetPreOperational(unsigned short boardhdl, unsigned char nodeNo);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial short QD_SetPreOperational(ushort boardhdl, byte nodeNo);

    // extern double QD_TimeStamp(void);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial double QD_TimeStamp();

    // extern short QD_CreatePDO(unsigned short boardhdl, unsigned char nodeNo, unsigned char pdoNo,
    //                           unsigned short pdoType, unsigned short mode, unsigned short length,
    //                           unsigned short prio, unsigned short copId, unsigned short inhibittime);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial short QD_CreatePDO(
        ushort boardhdl,
        byte nodeNo,
        byte pdoNo,
        ushort pdoType,
        ushort mode,
        ushort length,
        ushort prio,
        ushort copId,
        ushort inhibittime);

    // extern short QD_WriteSDO(unsigned short boardhdl, unsigned int nodeNo, unsigned char sdoNo,
    //                          unsigned short idx, unsigned short subidx, unsigned short txlen,
    //                          const unsigned char* pTxdata, unsigned char* pCnfdata);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial short QD_WriteSDO(
        ushort boardhdl,
        int nodeNo,
        byte sdoNo,
        ushort idx,
        ushort subidx,
        ushort txlen,
        [MarshalAs(UnmanagedType.LPArray)] byte[] pTxdata,
        [MarshalAs(UnmanagedType.LPArray)] byte[] pCnfdata);

    // extern short QD_ReadSDO(unsigned short boardhdl, unsigned char nodeNo, unsigned char sdoNo,
    //                         unsigned short idx, unsigned short subidx, unsigned short* pRxlen,
    //                         unsigned char* pRxdat, unsigned char* pCnfdata);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial short QD_ReadSDO(
        ushort boardhdl,
        byte nodeNo,
        byte sdoNo,
        ushort idx,
        ushort subidx,
        ref ushort pRxlen,
        [MarshalAs(UnmanagedType.LPArray)] byte[] pRxdat,
        [MarshalAs(UnmanagedType.LPArray)] byte[] pCnfdata);

    // extern short QD_ReadPDOEx(unsigned short boardhdl, unsigned char* nodeNo, unsigned char* pdoNo,
    //                           unsigned char* rxlen, unsigned char* pRxdat, double* timeStamp);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial short QD_ReadPDOEx(
        ushort boardhdl,
        ref byte nodeNo,
        ref byte pdoNo,
        ref byte rxlen,
        [MarshalAs(UnmanagedType.LPArray)] byte[] pRxdat,
        ref double timeStamp);

    // extern short QD_WritePDO(unsigned short boardhdl, unsigned char nodeNo, unsigned char pdoNo, unsigned char* pTxdata);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial short QD_WritePDO(
        ushort boardhdl,
        byte nodeNo,
        byte pdoNo,
        [MarshalAs(UnmanagedType.LPArray)] byte[] pTxdata);

    // extern short QD_GetEmergencyObj(unsigned short boardhdl, unsigned char* nodeNo,
    //                                 unsigned short* errValue, unsigned char* errRegister,
    //                                 unsigned char* pErrData);
    [LibraryImport("cancomm.dll")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    public static partial short QD_GetEmergencyObj(
        ushort boardhdl,
        ref byte nodeNo,
        ref ushort errValue,
        ref byte errRegister,
        [MarshalAs(UnmanagedType.LPArray)] byte[] pErrData);

    #endregion
}
