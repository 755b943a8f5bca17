using System;
using NationalInstruments.ReferenceDesignLibraries.Methods.Interop;

namespace NationalInstruments.ReferenceDesignLibraries.Methods
{
  /// <summary>
  /// This class describes the cross correlation EVM method for WLAN signals.
  /// </summary>
  public class CrossCorrelationEvmWlan : CrossCorrelationEvm
  {
    /// <summary>
    /// This method configures the WLAN signal of the measurement.
    /// </summary>
    public void ConfigureWlan(
        Double channelBandwidth_Hz,
        Int32 standard,
        Int32 channelEstimationType,
        Int32 channelEstimationInterpolationType,
        Int32 channelEstimationSmoothingLength,
        Double channelEstimtaionRelativeDelaySpread,
        Double attenuatorAfterDUT_dB)
    {
      CrossCorrelationEvmInterop.CrossCorrelationEvmIPWlanSetWlanConfiguration(Handle, channelBandwidth_Hz, standard,
          channelEstimationType, channelEstimationInterpolationType, channelEstimationSmoothingLength,
          channelEstimtaionRelativeDelaySpread, attenuatorAfterDUT_dB);
    }

    /// <summary>
    /// This method sets the reference constellation that later captures are measured against.
    /// </summary>
    public void ConfigureReferenceConstellationTrace(Single[] refConstellationReal, Single[] refConstellationImaginary, Int32 symbolsMode)
    {
      CrossCorrelationEvmInterop.CrossCorrelationEvmIPWlanSetReferenceConstellationTrace(Handle, refConstellationReal,
          refConstellationImaginary, symbolsMode);
    }

    /// <summary>
    /// This method feeds one capture; iteration 0 starts a new average.
    /// </summary>
    public void Initiate(
        Int32 numSymbolsUsed,
        Single[] dataConstellationReal,
        Single[] dataConstellationImaginary,
        Single[] pilotConstellationReal,
        Single[] pilotConstellationImaginary,
        Int32 iteration,
        Int32 mcsIndex,
        Double measuredPower_dBm)
    {
      CrossCorrelationEvmInterop.CrossCorrelationEvmIPWlanInitiate(Handle, numSymbolsUsed, dataConstellationReal,
          dataConstellationImaginary, pilotConstellationReal, pilotConstellationImaginary, iteration, mcsIndex,
          measuredPower_dBm);
    }

    /// <summary>
    /// This method feeds one capture at the power set by ConfigureMeasuredPower.
    /// </summary>
    public void InitiateWithConstTxp(
        Int32 numSymbolsUsed,
        Single[] dataConstellationReal,
        Single[] dataConstellationImaginary,
        Single[] pilotConstellationReal,
        Single[] pilotConstellationImaginary,
        Int32 iteration,
        Int32 mcsIndex)
    {
      CrossCorrelationEvmInterop.CrossCorrelationEvmIPWlanInitiateWithConstTXP(Handle, numSymbolsUsed,
          dataConstellationReal, dataConstellationImaginary, pilotConstellationReal, pilotConstellationImaginary,
          iteration, mcsIndex);
    }

    /// <summary>
    /// This method fetches the EVM per subcarrier, in arrays sized to the lengths the engine reports.
    /// </summary>
    public void FetchEvmPerSubcarrierTrace(
        out Int32[] pilotSubcarrierIndices,
        out Double[] pilotEvmPerSubcarrier,
        out Double[] dataSubcarrierIndices,
        out Double[] dataEvmPerSubcarrier)
    {
      CrossCorrelationEvmInterop.CrossCorrelationEvmIPWlanGetLengthEvmPerSubcarrierTrace(Handle,
          out var pilotSubcarrierIndicesLength, out var pilotEvmPerSubcarrierLength,
          out var dataSubcarrierIndicesLength, out var dataEvmPerSubcarrierLength);
      pilotSubcarrierIndices = new Int32[pilotSubcarrierIndicesLength];
      pilotEvmPerSubcarrier = new Double[pilotEvmPerSubcarrierLength];
      dataSubcarrierIndices = new Double[dataSubcarrierIndicesLength];
      dataEvmPerSubcarrier = new Double[dataEvmPerSubcarrierLength];
      CrossCorrelationEvmInterop.CrossCorrelationEvmIPWlanFetchEvmPerSubcarrierTrace(Handle, pilotSubcarrierIndices,
          pilotEvmPerSubcarrier, dataSubcarrierIndices, dataEvmPerSubcarrier);
    }

    /// <summary>
    /// This method fetches the EVM per symbol, in arrays sized to the lengths the engine reports.
    /// </summary>
    public void FetchEvmPerSymbolTrace(out Int32[] symbolIndices, out Double[] evmPerSymbol)
    {
      CrossCorrelationEvmInterop.CrossCorrelationEvmIPWlanGetLengthEvmPerSymbolTrace(Handle,
          out var symbolIndicesLength, out var evmPerSymbolLength);
      symbolIndices = new Int32[symbolIndicesLength];
      evmPerSymbol = new Double[evmPerSymbolLength];
      CrossCorrelationEvmInterop.CrossCorrelationEvmIPWlanFetchEvmPerSymbolTrace(Handle, symbolIndices, evmPerSymbol);
    }
  }
}
