/*
 * Wraps the native cross-correlation EVM library's exports as static methods that take a session
 * handle and turn each export's integer status into an exception. CrossCorrelationEvmIPInitialize
 * creates a native session and stores its handle in a pointer-sized block of unmanaged memory.
 * Callers pass that block to every later wrapper, and CrossCorrelationEvmIPClose frees it. Every
 * native call runs inside a lock on one shared object, so calls from all sessions and threads in
 * the process go one at a time. Each status goes through CheckStatus, which throws
 * CrossCorrelationEvmException for any nonzero code. Trace results take two steps: a GetLength
 * call reports sizes, the caller allocates arrays of those sizes, and the matching Fetch call
 * fills them.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Globalization;

namespace NationalInstruments.ReferenceDesignLibraries.Methods.Interop
{
  /// <summary>
  /// This class defines the native cross correlation EVM dll imports.
  /// </summary>
  public static class CrossCorrelationEvmInterop
  {
    // CrossCorrelationEvm.cs uses this object to synchronize so that interop calls are done one at a time.
    private static readonly object _syncRoot = new object();

    /// <summary>
    /// This is the initialization function. This method verifies the license and initializes the IP.
    /// </summary>
    /// <param name="sessionName">
    /// Input is the name of the cross correlation EVM session.
    /// </param>
    /// <returns>Instrument handle</returns>
    public static IntPtr CrossCorrelationEvmIPInitialize(string sessionName)
    {
      IntPtr sessionHandle;

      lock (_syncRoot)
      {
        // A nonzero status throws here, before any unmanaged memory is allocated, so a failed
        // initialize leaves nothing for the caller to free.
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_Initialize(sessionName, out sessionHandle));
      }

      // The native session handle is placed in a block of unmanaged memory just large enough for
      // one pointer; for example, a 64-bit process allocates 8 bytes holding the value the native
      // call returned.
      var handle = Marshal.AllocHGlobal(IntPtr.Size);
      Marshal.WriteIntPtr(handle, sessionHandle);

      // The address of the block, not the native session handle itself, is what callers keep and
      // pass back as the session input of every wrapper below; the caller owns the block until it
      // is handed once to CrossCorrelationEvmIPClose.
      return handle;
    }

    /// <summary>
    /// The enum is passed as a 32-bit integer, so Normal arrives as 0 and FastConvergenceAlgorithm
    /// as 1 under default enum numbering. The handle written back by the native side lands only in
    /// this by-value parameter, so the caller's handle is unchanged; the same holds for every
    /// wrapper below that passes out handle.
    /// </summary>
    public static void CrossCorrelationEvmIPSetAverageType(IntPtr handle, CrossCorrelationEvmAveragingType averagingType)
    {
      lock (_syncRoot)
      {
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_SetAverageType(handle, out handle, averagingType));
      }
    }

    /// <summary>
    /// Forwards one power value in dBm; whatever code the native side returns for it is checked
    /// like every other call, so any nonzero status throws.
    /// </summary>
    public static void CrossCorrelationEvmIPSetMeasuredPower(IntPtr handle, Double measuredPower_dBm)
    {
      lock (_syncRoot)
      {
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_SetMeasuredPower(handle, out handle, measuredPower_dBm));
      }
    }

    /// <summary>
    /// Every value is forwarded unchanged and in the same order as the import declares; the native
    /// export matches arguments by position, so reordering them here or in the import passes values
    /// into the wrong slots without any compile error.
    /// </summary>
    public static void CrossCorrelationEvmIPWlanSetWlanConfiguration(
        IntPtr handle,
        Double channelBandwidth_Hz,
        Int32 standard,
        Int32 channelEstimationType,
        Int32 channelEstimationInterpolationType,
        Int32 channelEstimationSmoothingLength,
        Double channelEstimtaionRelativeDelaySpread,
        Double attenuatorAfterDUT_dB)
    {
      lock (_syncRoot)
      {
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_WLAN_SetWLANConfiguration(
            handle, out handle,
            channelBandwidth_Hz,
            standard,
            channelEstimationType,
            channelEstimationInterpolationType,
            channelEstimationSmoothingLength,
            channelEstimtaionRelativeDelaySpread,
            attenuatorAfterDUT_dB));
      }
    }

    /// <summary>
    /// Both constellation arrays go to native code with the real array's length only, so the
    /// imaginary array must hold at least as many elements. A null real array throws
    /// NullReferenceException when its Length is read, before the native call runs.
    /// </summary>
    public static void CrossCorrelationEvmIPWlanSetReferenceConstellationTrace(
        IntPtr handle,
        Single[] refConstellationReal,
        Single[] refConstellationImaginary,
        Int32 symbolsMode)
    {
      lock (_syncRoot)
      {
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_WLAN_SetReferenceConstellationTrace(
            handle, out handle,
            refConstellationReal,
            refConstellationImaginary,
            symbolsMode,
            refConstellationReal.Length));
      }
    }

    /// <summary>
    /// The data and pilot lengths both come from the real-part arrays, so each imaginary array must
    /// be at least as long as its real counterpart. numSymbolsUsed is forwarded separately and is
    /// not compared with those lengths here.
    /// </summary>
    public static void CrossCorrelationEvmIPWlanInitiate(
        IntPtr handle,
        Int32 numSymbolsUsed,
        Single[] dataConstellationReal,
        Single[] dataConstellationImaginary,
        Single[] pilotConstellationReal,
        Single[] pilotConstellationImaginary,
        Int32 iteration,
        Int32 mcsIndex,
        Double measuredPower_dBm)
    {
      lock (_syncRoot)
      {
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_WLAN_Initiate(
            handle, out handle,
            numSymbolsUsed,
            dataConstellationReal,
            dataConstellationImaginary,
            pilotConstellationReal,
            pilotConstellationImaginary,
            iteration,
            mcsIndex,
            measuredPower_dBm,
            dataConstellationReal.Length,
            pilotConstellationReal.Length));
      }
    }

    /// <summary>
    /// Same argument layout as CrossCorrelationEvmIPWlanInitiate except that no measured power is
    /// passed, so the native call receives no power value from this wrapper.
    /// </summary>
    public static void CrossCorrelationEvmIPWlanInitiateWithConstTXP(
        IntPtr handle,
        Int32 numSymbolsUsed,
        Single[] dataConstellationReal,
        Single[] dataConstellationImaginary,
        Single[] pilotConstellationReal,
        Single[] pilotConstellationImaginary,
        Int32 iteration,
        Int32 mcsIndex)
    {
      lock (_syncRoot)
      {
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_WLAN_InitiateWithConstTXP(
                    handle, out handle,
                    numSymbolsUsed,
                    dataConstellationReal,
                    dataConstellationImaginary,
                    pilotConstellationReal,
                    pilotConstellationImaginary,
                    iteration,
                    mcsIndex,
                    dataConstellationReal.Length,
                    pilotConstellationReal.Length));
      }
    }

    /// <summary>
    /// First step of the per-subcarrier fetch: it reports how many elements each of the four result
    /// arrays needs, and the caller allocates arrays of exactly those sizes before calling
    /// CrossCorrelationEvmIPWlanFetchEvmPerSubcarrierTrace.
    /// </summary>
    public static void CrossCorrelationEvmIPWlanGetLengthEvmPerSubcarrierTrace(IntPtr handle,
        out Int32 pilotSubcarrierIndicesLength,
        out Int32 pilotEvmPerSubcarrierLength,
        out Int32 dataSubcarrierIndicesLength,
        out Int32 dataEvmPerSubcarrierLength)
    {
      lock (_syncRoot)
      {
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_WLAN_GetLenEVMPerSubcarrierTrace(
            handle, out handle,
            out pilotSubcarrierIndicesLength,
            out pilotEvmPerSubcarrierLength,
            out dataSubcarrierIndicesLength,
            out dataEvmPerSubcarrierLength));
      }
    }

    /// <summary>
    /// Each array's own Length is passed as its capacity, and the marshaler copies back that many
    /// elements per array. For example, if the length call reported 4, 4, 48 and 48, the caller
    /// allocates arrays of those sizes here and each comes back filled to its full length.
    /// </summary>
    public static void CrossCorrelationEvmIPWlanFetchEvmPerSubcarrierTrace(
        IntPtr handle,
        Int32[] pilotSubcarrierIndices,
        Double[] pilotEvmPerSubcarrier,
        Double[] dataSubcarrierIndices,
        Double[] dataEvmPerSubcarrier)
    {
      lock (_syncRoot)
      {
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_WLAN_FetchEVMPerSubcarrierTrace(
            handle, out handle,
            pilotSubcarrierIndices,
            pilotEvmPerSubcarrier,
            dataSubcarrierIndices,
            dataEvmPerSubcarrier,
            pilotSubcarrierIndices.Length,
            pilotEvmPerSubcarrier.Length,
            dataSubcarrierIndices.Length,
            dataEvmPerSubcarrier.Length));
      }
    }

    /// <summary>
    /// First step of the per-symbol fetch; the two lengths size the arrays the caller then passes
    /// to CrossCorrelationEvmIPWlanFetchEvmPerSymbolTrace.
    /// </summary>
    public static void CrossCorrelationEvmIPWlanGetLengthEvmPerSymbolTrace(IntPtr handle, out Int32 symbolIndicesLength, out Int32 evmPerSymbolLength)
    {
      lock (_syncRoot)
      {
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_WLAN_GetLenEVMPerSymbolTrace(
            handle, out handle,
            out symbolIndicesLength,
            out evmPerSymbolLength));
      }
    }

    /// <summary>
    /// Both arrays must already exist at the sizes from the length call; their Length values tell
    /// the native side and the marshaler how many elements to write and copy back.
    /// </summary>
    public static void CrossCorrelationEvmIPWlanFetchEvmPerSymbolTrace(
        IntPtr handle,
        Int32[] symbolIndices,
        Double[] evmPerSymbol)
    {
      lock (_syncRoot)
      {
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_WLAN_FetchEVMPerSymbolTrace(
            handle, out handle,
            symbolIndices,
            evmPerSymbol,
            symbolIndices.Length,
            evmPerSymbol.Length));
      }
    }

    /// <summary>
    /// Takes only bandwidth and attenuation; no other NR setting is configured through this
    /// wrapper.
    /// </summary>
    public static void CrossCorrelationEvmIPNRSetNRConfiguration(
        IntPtr handle,
        Double channelBandwidth_Hz,
        Double attenuatorAfterDUT_dB)
    {
      lock (_syncRoot)
      {
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_NR_SetNRConfiguration(
            handle, out handle,
            channelBandwidth_Hz,
            attenuatorAfterDUT_dB));
      }
    }

    /// <summary>
    /// Unlike the WLAN variant, there is no pilot constellation; only the data arrays are sent, and
    /// their length comes from the real-part array, so the imaginary array must be at least that
    /// long.
    /// </summary>
    public static void CrossCorrelationEvmIPNRInitiate(
        IntPtr handle,
        Int32 numSymbolsUsed,
        Single[] dataConstellationReal,
        Single[] dataConstellationImaginary,
        Int32 iteration,
        Int32 modulationType,
        Double measuredPower_dBm)
    {
      lock (_syncRoot)
      {
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_NR_Initiate(
            handle, out handle,
            numSymbolsUsed,
            dataConstellationReal,
            dataConstellationImaginary,
            iteration,
            modulationType,
            measuredPower_dBm,
            dataConstellationReal.Length));
      }
    }

    /// <summary>
    /// Same arguments as CrossCorrelationEvmIPNRInitiate except the measured power, which this
    /// wrapper never passes to the native call.
    /// </summary>
    public static void CrossCorrelationEvmIPNRInitiateWithConstChp(
        IntPtr handle,
        Int32 numSymbolsUsed,
        Single[] dataConstellationReal,
        Single[] dataConstellationImaginary,
        Int32 iteration,
        Int32 modulationType)
    {
      lock (_syncRoot)
      {
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_NR_InitiateWithConstCHP(
                    handle, out handle,
                    numSymbolsUsed,
                    dataConstellationReal,
                    dataConstellationImaginary,
                    iteration,
                    modulationType,
                    dataConstellationReal.Length));
      }
    }

    /// <summary>
    /// rmsEvm is assigned through the out parameter. When the status is nonzero, CheckStatus throws
    /// inside the lock and the value is never returned.
    /// </summary>
    public static Double CrossCorrelationEvmIPFetchRmsEvm(IntPtr handle)
    {
      double rmsEvm;

      lock (_syncRoot)
      {
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_FetchRMSEVM(
            handle, out handle,
            out rmsEvm));
      }

      return rmsEvm;
    }

    public static Boolean CrossCorrelationEvmIPStatus(IntPtr handle)
    {
      lock (_syncRoot)
      {
        // Returning from inside the lock still releases it, since leaving the lock block by any
        // path exits the monitor.
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_Status(
            handle, out handle,
            out bool valid));

        return valid;
      }
    }

    public static void CrossCorrelationEvmIPClose(IntPtr handle, Int16 forceDestroy)
    {
      lock (_syncRoot)
      {
        // The session class calls this with forceDestroy 0; the value is forwarded unchanged as a
        // 16-bit integer.
        CheckStatus(SafeNativeMethods.Cross_Correlation_EVM_IP_Close(handle, forceDestroy));
      }

      // Runs only when the close returned 0, because CheckStatus throws on any other code. The
      // block is released after the native side has received its address, so that close never sees
      // freed memory. Calling Close twice on the same block frees it twice.
      Marshal.FreeHGlobal(handle);
    }

    /// <summary>
    /// Raw P/Invoke declarations, each returning an Int32 status that the wrappers above pass to
    /// CheckStatus. Apart from Initialize and Close, each takes the session block as input and also
    /// has an out slot that the native side writes a handle into.
    /// </summary>
    private static class SafeNativeMethods
    {

       /// <summary>
       /// Absolute path from which the runtime loads the native library on the first call into any
       /// import below; if the file is absent, that first call throws DllNotFoundException.
       /// </summary>
       private const string _libraryPath = @"C:\Program Files\National Instruments\RFIC Test Software\CrossCorrelationEVM\XC_EVM_IP.dll";

       /// <summary>
       /// CharSet.Auto leaves the encoding of the session name string to the platform. As with
       /// every import here, Cdecl must match the calling convention the native export was built
       /// with, or the stack is cleaned up wrongly.
       /// </summary>
       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_Initialize", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_Initialize([In] String sessionName, out IntPtr sessionHandle);

       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_SetAverageType", CharSet = CharSet.None, CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_SetAverageType([In] IntPtr sessionHandleIn, out IntPtr sessionHandleOut, [In, MarshalAs(UnmanagedType.I4)] CrossCorrelationEvmAveragingType averagingType);

       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_SetMeasuredPower", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_SetMeasuredPower([In] IntPtr sessionHandleIn, out IntPtr sessionHandleOut, [In] Double measuredPower_dBm);

       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_WLAN_SetWLANConfiguration", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_WLAN_SetWLANConfiguration(
           [In] IntPtr sessionHandleIn,
               out IntPtr sessionHandleOut,
           [In] Double channelBandwidth_Hz,
           [In] Int32 standard,
           [In] Int32 channelEstimationType,
           [In] Int32 channelEstimationInterpolationType,
           [In] Int32 channelEstimationSmoothingLength,
           [In] Double channelEstimtaionRelativeDelaySpread,
           [In] Double attenuatorAfterDUT_dB);

       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_WLAN_SetReferenceConstellationTrace", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_WLAN_SetReferenceConstellationTrace(
           [In] IntPtr sessionHandleIn,
                out IntPtr sessionHandleOut,
           [In, MarshalAs(UnmanagedType.LPArray)] Single[] refConstellationReal,
           [In, MarshalAs(UnmanagedType.LPArray)] Single[] refConstellationImaginary,
           [In] Int32 symbolsMode,
           [In] Int32 refConstellationLength);

       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_WLAN_Initiate", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_WLAN_Initiate(
           [In] IntPtr sessionHandleIn,
               out IntPtr sessionHandleOut,
           [In] Int32 numSymbolsUsed,
           [In, MarshalAs(UnmanagedType.LPArray)] Single[] dataConstellationReal,
           [In, MarshalAs(UnmanagedType.LPArray)] Single[] dataConstellationImaginary,
           [In, MarshalAs(UnmanagedType.LPArray)] Single[] pilotConstellationReal,
           [In, MarshalAs(UnmanagedType.LPArray)] Single[] pilotConstellationImaginary,
           [In] Int32 iteration,
           [In] Int32 mcsIndex,
           [In] Double measuredPower_dBm,
           [In] Int32 dataConstellationLength,
           [In] Int32 pilotConstellationLength);
      
       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_WLAN_InitiateWithConstTXP", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_WLAN_InitiateWithConstTXP(
           [In] IntPtr sessionHandleIn,
           out IntPtr sessionHandleOut,
           [In] Int32 numSymbolsUsed,
           [In, MarshalAs(UnmanagedType.LPArray)] Single[] dataConstellationReal,
           [In, MarshalAs(UnmanagedType.LPArray)] Single[] dataConstellationImaginary,
           [In, MarshalAs(UnmanagedType.LPArray)] Single[] pilotConstellationReal,
           [In, MarshalAs(UnmanagedType.LPArray)] Single[] pilotConstellationImaginary,
           [In] Int32 iteration,
           [In] Int32 mcsIndex,
           [In] Int32 dataConstellationLength,
           [In] Int32 pilotConstellationLength);

       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_WLAN_GetLenEVMPerSubcarrierTrace", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_WLAN_GetLenEVMPerSubcarrierTrace(
           [In] IntPtr sessionHandleIn,
           out IntPtr sessionHandleOut,
           out Int32 pilotSubcarrierIndicesLength,
           out Int32 pilotEvmPerSubcarrierLength,
           out Int32 dataSubcarrierIndicesLength,
           out Int32 dataEvmPerSubcarrierLength);

       /// <summary>
       /// SizeParamIndex counts parameters from zero, including both handle parameters, so 6
       /// through 9 point at the four trailing length arguments; for example, index 6 is
       /// pilotSubcarrierIndicesLength. Moving a parameter without updating these indices makes the
       /// marshaler copy back the wrong counts.
       /// </summary>
       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_WLAN_FetchEVMPerSubcarrierTrace", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_WLAN_FetchEVMPerSubcarrierTrace(
           [In] IntPtr sessionHandleIn,
           out IntPtr sessionHandleOut,
           [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] Int32[] pilotSubcarrierIndices,
           [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] Double[] pilotEvmPerSubcarrier,
           [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] Double[] dataSubcarrierIndices,
           [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 9)] Double[] dataEvmPerSubcarrier,
           [In] Int32 pilotSubcarrierIndicesLength,
           [In] Int32 pilotEvmPerSubcarrierLength,
           [In] Int32 dataSubcarrierIndicesLength,
           [In] Int32 dataEvmPerSubcarrierLength);

       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_WLAN_GetLenEVMPerSymbolTrace", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_WLAN_GetLenEVMPerSymbolTrace(
           [In] IntPtr sessionHandleIn,
           out IntPtr sessionHandleOut,
           out Int32 symbolIndicesLength,
           out Int32 evmPerSymbolLength);
           
           
       /// <summary>
       /// Indices 4 and 5 are symbolIndicesLength and evmPerSymbolLength, counted from zero in the
       /// same way as the subcarrier import.
       /// </summary>
       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_WLAN_FetchEVMPerSymbolTrace", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_WLAN_FetchEVMPerSymbolTrace(
           [In] IntPtr sessionHandleIn,
           out IntPtr sessionHandleOut,
           [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] Int32[] symbolIndices,
           [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] Double[] evmPerSymbol,
           [In] Int32 symbolIndicesLength,
           [In] Int32 evmPerSymbolLength);

       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_NR_SetNRConfiguration", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_NR_SetNRConfiguration(
           [In] IntPtr sessionHandleIn,
                out IntPtr sessionHandleOut,
           [In] Double channelBandwidth_Hz,
           [In] Double attenuatorAfterDUT_dB);

       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_NR_Initiate", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_NR_Initiate(
           [In] IntPtr sessionHandleIn,
                out IntPtr sessionHandleOut,
           [In] Int32 numSymbolsUsed,
           [In, MarshalAs(UnmanagedType.LPArray)] Single[] dataConstellationReal,
           [In, MarshalAs(UnmanagedType.LPArray)] Single[] dataConstellationImaginary,
           [In] Int32 iteration,
           [In] Int32 modulationType,
           [In] Double measuredPower_dBm,
           [In] Int32 dataConstellationLength);

       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_NR_InitiateWithConstCHP", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_NR_InitiateWithConstCHP(
           [In] IntPtr sessionHandleIn,
           out IntPtr sessionHandleOut,           
           [In] Int32 numSymbolsUsed,
           [In, MarshalAs(UnmanagedType.LPArray)] Single[] dataConstellationReal,
           [In, MarshalAs(UnmanagedType.LPArray)] Single[] dataConstellationImaginary,
           [In] Int32 iteration,
           [In] Int32 modulationType,           
           [In] Int32 dataConstellationLength);

       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_FetchRMSEVM", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_FetchRMSEVM(
           [In] IntPtr sessionHandleIn,
                out IntPtr sessionHandleOut,
           out Double rmsEvm);

       /// <summary>
       /// UnmanagedType.I1 marshals the flag as a single byte; the default Boolean marshaling for
       /// P/Invoke is four bytes and would read a width the native side did not write.
       /// </summary>
       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_Status", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_Status(
           [In] IntPtr sessionHandleIn,
                out IntPtr sessionHandleOut,
           [MarshalAs(UnmanagedType.I1)] out Boolean valid);

       /// <summary>
       /// Close takes only the session block and the destroy flag, with no out slot, because the
       /// block is freed right after this returns.
       /// </summary>
       [DllImport(_libraryPath, EntryPoint = "Cross_Correlation_EVM_IP_Close", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
       internal static extern Int32 Cross_Correlation_EVM_IP_Close(
           [In] IntPtr sessionHandle,
           [In] Int16 forceDestroy);
    }

    // CheckStatus checks the error code and constructs an error message accordingly.
    private static void CheckStatus(Int32 errorCode)
    {
      // Zero is the only success value; any other code, whether negative or positive, throws.
      if (errorCode != 0)
      {
        var errorString = GetErrorString(errorCode);

        // The newline goes in only when a known message exists, so for an unknown code the message
        // is just the code line, without a blank first line.
        if (errorString.Length > 0)
        {
          errorString += Environment.NewLine;
        }

        // For example, -3 gives the measured-power text, a newline, then "Error code: -3", while 7
        // gives only "Error code: 7".
        errorString += $"Error code: {errorCode}";
        throw new CrossCorrelationEvmException(errorString);
      }
    }

    /// <summary>
    /// This method returns the error string corresponding to the error code.
    /// </summary>
    /// <param name="errorCode">Error code.</param>
    /// <returns>Parsed error string.</returns>
    private static string GetErrorString(int errorCode)
    {
      // Only -1, -2 and -3 have messages, each read from the ErrorStrings resources for the
      // current culture; string.Format is given no arguments, so the resource text comes back as
      // is.
      switch (errorCode)
      {
        case -2:
          return string.Format(CultureInfo.CurrentCulture, ErrorStrings.SymbolError);
        case -1:
          return string.Format(CultureInfo.CurrentCulture, ErrorStrings.LicenseError);
        case -3:
          return string.Format(CultureInfo.CurrentCulture, ErrorStrings.MeasuredPowerError);
        // Every other code gets an empty string, which CheckStatus detects by its zero length.
        default:
          return string.Empty;
      }
    }
  }
}
