using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NationalInstruments.ReferenceDesignLibraries.Methods;
using Xunit;

namespace NationalInstruments.ReferenceDesignLibraries.Methods.Tests
{
  public class CrossCorrelationEvmTests
  {
    private const Int32 Symbols = 10;
    private const Int32 Subcarriers = 52;
    private const Int32 Pilots = 4;
    private const Int32 Captures = 200;
    /// <summary>
    /// Engine error texts; each failure message is the text, a newline, then "Error code: " and the
    /// code.
    /// </summary>
    private const String LicenseError = ". You need to have the instrument driver help file installed to view the full description on using instrument's license manager";
    private const String MeasuredPowerError = "Error while cross correlation EVM is initiated.Check the attenuator after DUT and power level.  ";
    private const String SymbolError = "Error while fetching data.Please check with reference constellation trace and data constellation trace.";

    [DllImport("xcevm_standin")]
    private static extern Int32 XcEvmStandIn_OpenSession(String sessionName, out IntPtr session);

    /// <summary>
    /// Opens a session behind the licence check, as the constructor would once the licence is granted.
    /// </summary>
    private static T OpenBehindLicence<T>() where T : CrossCorrelationEvm
    {
      Assert.Equal(0, XcEvmStandIn_OpenSession("test", out var session));
      // The handle is unmanaged memory holding the session pointer; GetUninitializedObject skips
      // the constructor and its licence check, and reflection sets the Handle auto-property's
      // backing field.
      var handle = Marshal.AllocHGlobal(IntPtr.Size);
      Marshal.WriteIntPtr(handle, session);
      var evm = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
      var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
      typeof(CrossCorrelationEvm).GetField("<Handle>k__BackingField", flags).SetValue(evm, handle);
      // Registers the handle with a count of 1 in the base class's static map; TryAdd fails the
      // assert if that handle is already present.
      var counts = (ConcurrentDictionary<IntPtr, Int32>)typeof(CrossCorrelationEvm).GetField("_sessionCounts", flags).GetValue(null);
      Assert.True(counts.TryAdd(handle, 1));
      return evm;
    }

    private static Double Gaussian(Random random, Double deviation)
    {
      return deviation * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
    }

    /// <summary>
    /// Each point of every capture is its reference plus a repeating error (zero where weights is
    /// zero) plus fresh noise several times larger.
    /// </summary>
    private sealed class Signal
    {
      /// <summary>
      /// Seeded, so every run builds the same signal; construction and captures share it, so
      /// capture values depend on the order of calls.
      /// </summary>
      private readonly Random _random = new Random(7);
      private readonly Double _noise;
      public readonly Single[] RefReal, RefImaginary;
      public readonly Double[] ErrorReal, ErrorImaginary;

      public Signal(Int32 length, Int32 bitsPerAxis, Double error, Double noise, Func<Int32, Double> weights)
      {
        var levels = 1 << bitsPerAxis;
        // Scales 2^bitsPerAxis evenly spaced levels to a mean square of 1/2 per axis, so the
        // reference has unit average power: with 1 bit, scale = sqrt(3/6) ≈ 0.707, giving ±0.707;
        // with 2 bits, scale = sqrt(3/30) ≈ 0.316, giving ±0.316 and ±0.949.
        var scale = Math.Sqrt(3.0 / (2.0 * (levels * levels - 1)));
        Single Level() => (Single)((2 * _random.Next(levels) - (levels - 1)) * scale);
        RefReal = Enumerable.Range(0, length).Select(n => Level()).ToArray();
        RefImaginary = Enumerable.Range(0, length).Select(n => Level()).ToArray();
        // Splitting the deviation by sqrt(2) across the two axes makes the complex error's RMS
        // error·weights(n), so error 0.03 on a unit-power reference is about 3% EVM; the noise is
        // split the same way.
        ErrorReal = Enumerable.Range(0, length).Select(n => Gaussian(_random, error * weights(n) / Math.Sqrt(2))).ToArray();
        ErrorImaginary = Enumerable.Range(0, length).Select(n => Gaussian(_random, error * weights(n) / Math.Sqrt(2))).ToArray();
        _noise = noise / Math.Sqrt(2);
      }

      public Single[] CaptureReal() => RefReal.Select((r, n) => (Single)(r + ErrorReal[n] + Gaussian(_random, _noise))).ToArray();

      public Single[] CaptureImaginary() => RefImaginary.Select((r, n) => (Single)(r + ErrorImaginary[n] + Gaussian(_random, _noise))).ToArray();

      /// <summary>
      /// The repeating error's EVM in percent.
      /// </summary>
      public Double RepeatingEvm()
      {
        // Sums of squared magnitudes over all points; the square root of their ratio is the
        // error's RMS relative to the reference's RMS.
        var error = ErrorReal.Select((e, n) => e * e + ErrorImaginary[n] * ErrorImaginary[n]).Sum();
        var reference = RefReal.Select((r, n) => r * r + RefImaginary[n] * RefImaginary[n]).Sum();
        return 100 * Math.Sqrt(error / reference);
      }
    }

    private static Signal Wlan(CrossCorrelationEvmWlan evm, Double error, Double noise, Func<Int32, Double> weights)
    {
      // The tests treat point n as subcarrier n % Subcarriers of symbol n / Subcarriers, 520
      // points in all.
      var signal = new Signal(Symbols * Subcarriers, 1, error, noise, weights);
      evm.ConfigureWlan(20e6, 0, 0, 0, 1, 0.5, 0);
      evm.ConfigureReferenceConstellationTrace(signal.RefReal, signal.RefImaginary, 0);
      var pilots = Enumerable.Repeat(1f, Symbols * Pilots).ToArray();
      for (var iteration = 0; iteration < Captures; iteration++)
      {
        // Iteration 0 starts a new average, so the 200 captures form one average; each capture
        // draws fresh noise while the error repeats.
        evm.Initiate(Symbols, signal.CaptureReal(), signal.CaptureImaginary(), pilots, new Single[pilots.Length], iteration, 0, 0);
      }

      return signal;
    }

    [Fact]
    public void OpeningASessionIsRefusedWithoutALicence()
    {
      // Without a licence, both constructors throw with the licence text and code -1.
      var expected = LicenseError + Environment.NewLine + "Error code: -1";
      Assert.Equal(expected, Assert.Throws<CrossCorrelationEvmException>(() => new CrossCorrelationEvmWlan()).Message);
      Assert.Equal(expected, Assert.Throws<CrossCorrelationEvmException>(() => new CrossCorrelationEvmNR()).Message);
    }

    [Theory]
    [InlineData(CrossCorrelationEvmAveragingType.Normal)]
    [InlineData(CrossCorrelationEvmAveragingType.FastConvergenceAlgorithm)]
    public void WlanRmsEvmKeepsTheRepeatingErrorAndAveragesTheNoiseAway(CrossCorrelationEvmAveragingType averagingType)
    {
      using (var evm = OpenBehindLicence<CrossCorrelationEvmWlan>())
      {
        evm.ConfigureAveragingType(averagingType);
        var signal = Wlan(evm, 0.03, 0.15, n => 1);

        // Per capture the noise (0.15) is five times the repeating error (0.03); the averaged RMS
        // EVM must land within 15% of the repeating error's EVM.
        Assert.InRange(evm.FetchRmsEvm(), 0.85 * signal.RepeatingEvm(), 1.15 * signal.RepeatingEvm());
        Assert.True(evm.FetchStatus());
      }
    }

    [Fact]
    public void EngineErrorsReachTheCallerWithTheirTextAndCode()
    {
      using (var evm = OpenBehindLicence<CrossCorrelationEvmWlan>())
      {
        var reference = new Single[] { 1, -1, 1, -1 };
        var pilots = new Single[] { 1, 1 };
        evm.ConfigureReferenceConstellationTrace(reference, reference, 0);

        // The constant-power variant fails with code -3 before ConfigureMeasuredPower has been
        // called, and succeeds once it has.
        var error = Assert.Throws<CrossCorrelationEvmException>(() => evm.InitiateWithConstTxp(2, reference, reference, pilots, pilots, 0, 0));
        Assert.Equal(MeasuredPowerError + Environment.NewLine + "Error code: -3", error.Message);

        evm.ConfigureMeasuredPower(10);
        evm.InitiateWithConstTxp(2, reference, reference, pilots, pilots, 0, 0);
        evm.FetchEvmPerSymbolTrace(out var symbolIndices, out _);
        Assert.Equal(new[] { 0, 1 }, symbolIndices);

        var longer = new Single[] { 1, -1, 1, -1, 1, -1 };
        // A 6-point capture against the 4-point reference fails with code -2.
        error = Assert.Throws<CrossCorrelationEvmException>(() => evm.InitiateWithConstTxp(2, longer, longer, pilots, pilots, 0, 0));
        Assert.Equal(SymbolError + Environment.NewLine + "Error code: -2", error.Message);

        error = Assert.Throws<CrossCorrelationEvmException>(() => evm.ConfigureAveragingType((CrossCorrelationEvmAveragingType)5));
        // An averaging type outside the enum fails with only the code and no text.
        Assert.Equal("Error code: -4", error.Message);
      }
    }

    [Fact]
    public void ARepeatingErrorOnOneSubcarrierOrSymbolStandsOutInItsTrace()
    {
      using (var evm = OpenBehindLicence<CrossCorrelationEvmWlan>())
      {
        // Weight 1 only where n % 52 == 3 puts a 20% repeating error on subcarrier 3 of every
        // symbol; it must exceed 10% there while every other data subcarrier stays under 5%.
        Wlan(evm, 0.2, 0.15, n => n % Subcarriers == 3 ? 1 : 0);
        evm.FetchEvmPerSubcarrierTrace(out var pilotIndices, out var pilotEvm, out var dataIndices, out var dataEvm);

        Assert.Equal(Enumerable.Range(0, Pilots), pilotIndices);
        Assert.Equal(Pilots, pilotEvm.Length);
        Assert.Equal(Enumerable.Range(0, Subcarriers).Select(c => (Double)c), dataIndices);
        Assert.True(dataEvm[3] > 10);
        Assert.All(dataEvm.Where((evmOfSubcarrier, c) => c != 3), evmOfSubcarrier => Assert.True(evmOfSubcarrier < 5));
      }

      using (var evm = OpenBehindLicence<CrossCorrelationEvmWlan>())
      {
        // Weight 1 only where n / 52 == 6 puts the error on every subcarrier of symbol 6.
        Wlan(evm, 0.2, 0.15, n => n / Subcarriers == 6 ? 1 : 0);
        evm.FetchEvmPerSymbolTrace(out var symbolIndices, out var evmPerSymbol);

        Assert.Equal(Enumerable.Range(0, Symbols), symbolIndices);
        Assert.True(evmPerSymbol[6] > 10);
        Assert.All(evmPerSymbol.Where((evmOfSymbol, k) => k != 6), evmOfSymbol => Assert.True(evmOfSymbol < 5));
      }
    }

    [Fact]
    public void NrRmsEvmKeepsTheRepeatingErrorOf16QamData()
    {
      using (var evm = OpenBehindLicence<CrossCorrelationEvmNR>())
      {
        // Two bits per axis gives four levels per axis, 16 points; error 0.01 and noise 0.05.
        var signal = new Signal(Symbols * Subcarriers, 2, 0.01, 0.05, n => 1);
        evm.ConfigureNR(100e6, 0);
        // The first capture goes through Initiate with iteration 0 and measured power 0;
        // ConfigureMeasuredPower then precedes the constant-power captures for iterations 1 to
        // 199.
        evm.Initiate(Symbols, signal.CaptureReal(), signal.CaptureImaginary(), 0, 4, 0);
        evm.ConfigureMeasuredPower(0);
        for (var iteration = 1; iteration < Captures; iteration++)
        {
          evm.InitiateWithConstChp(Symbols, signal.CaptureReal(), signal.CaptureImaginary(), iteration, 4);
        }

        Assert.InRange(evm.FetchRmsEvm(), 0.85 * signal.RepeatingEvm(), 1.15 * signal.RepeatingEvm());
        Assert.True(evm.FetchStatus());
      }
    }

    [Fact]
    public void LoopConditionHoldsOnlyOnTheSixthConsecutiveSettledCall()
    {
      // SetLoopCondition needs no engine, so the constructor that opens a session is not run.
      var evm = (CrossCorrelationEvm)RuntimeHelpers.GetUninitializedObject(typeof(CrossCorrelationEvmWlan));
      // The last two values of settled stay within 0.5 of the earlier 5s; those of unsettled do
      // not.
      var settled = new Double[] { 5, 5, 5, 5, 5, 5, 5, 5, 5.1, 5.2 };
      var unsettled = new Double[] { 5, 5, 5, 5, 5, 5, 5, 5, 3, 7 };

      Assert.False(evm.SetLoopCondition(new Double[] { 1, 1.1, 1.2, 1.3 }, 10));
      Assert.False(evm.SetLoopCondition(new Double[] { 2, 2, 2, 2, 2, 2, 2, 2, 2, 2 }, 10));
      for (var call = 0; call < 5; call++)
      {
        Assert.False(evm.SetLoopCondition(settled, 0.5));
      }

      // After the unsettled call, identical settled calls return false five times and then true,
      // so the result depends on a count kept between calls.
      Assert.False(evm.SetLoopCondition(unsettled, 0.5));
      for (var call = 0; call < 5; call++)
      {
        Assert.False(evm.SetLoopCondition(settled, 0.5));
      }

      Assert.True(evm.SetLoopCondition(settled, 0.5));
    }

    [Fact]
    public void DisposeClosesTheSessionOnce()
    {
      var evm = OpenBehindLicence<CrossCorrelationEvmNR>();
      // The second Dispose on the same object must not throw.
      evm.Dispose();
      evm.Dispose();
    }
  }
}
