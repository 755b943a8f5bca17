using System;
using NationalInstruments.ReferenceDesignLibraries.Methods.Interop;

namespace NationalInstruments.ReferenceDesignLibraries.Methods
{
  /// <summary>
  /// This class describes the cross correlation EVM method for NR signals.
  /// </summary>
  public class CrossCorrelationEvmNR : CrossCorrelationEvm
  {
    /// <summary>
    /// This method configures the NR signal of the measurement.
    /// </summary>
    public void ConfigureNR(Double channelBandwidth_Hz, Double attenuatorAfterDUT_dB)
    {
      CrossCorrelationEvmInterop.CrossCorrelationEvmIPNRSetNRConfiguration(Handle, channelBandwidth_Hz, attenuatorAfterDUT_dB);
    }

    /// <summary>
    /// This method feeds one capture; iteration 0 starts a new average.
    /// </summary>
    public void Initiate(
        Int32 numSymbolsUsed,
        Single[] dataConstellationReal,
        Single[] dataConstellationImaginary,
        Int32 iteration,
        Int32 modulationType,
        Double measuredPower_dBm)
    {
      CrossCorrelationEvmInterop.CrossCorrelationEvmIPNRInitiate(Handle, numSymbolsUsed, dataConstellationReal,
          dataConstellationImaginary, iteration, modulationType, measuredPower_dBm);
    }

    /// <summary>
    /// This method feeds one capture at the power set by ConfigureMeasuredPower.
    /// </summary>
    public void InitiateWithConstChp(
        Int32 numSymbolsUsed,
        Single[] dataConstellationReal,
        Single[] dataConstellationImaginary,
        Int32 iteration,
        Int32 modulationType)
    {
      CrossCorrelationEvmInterop.CrossCorrelationEvmIPNRInitiateWithConstChp(Handle, numSymbolsUsed,
          dataConstellationReal, dataConstellationImaginary, iteration, modulationType);
    }
  }
}
