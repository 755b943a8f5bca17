/*
 * Feeds synthetic captures to a WLAN cross correlation EVM measurement one at a time and records
 * the RMS EVM after each. It stops when SetLoopCondition reports the trace has settled or after
 * 500 captures, then prints the trace, the status and the per-symbol EVM. A
 * CrossCorrelationEvmException from any step ends the run with its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.ReferenceDesignLibraries.Methods;

// A synthetic WLAN signal: a QPSK reference, and captures of it with an error that repeats from
// capture to capture and fresh noise five times larger.
const Int32 symbols = 8, subcarriers = 52, maxCaptures = 500;
var random = new Random(1);
// Box–Muller draw of a Gaussian with the given standard deviation; 1 - NextDouble lies in (0, 1],
// so the logarithm stays finite.
Double Noise(Double deviation) => deviation * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
Single[] Qpsk() => Enumerable.Range(0, symbols * subcarriers).Select(n => random.Next(2) == 0 ? 0.7071f : -0.7071f).ToArray();
var refReal = Qpsk();
var refImaginary = Qpsk();
var errorReal = refReal.Select(r => Noise(0.02)).ToArray();
var errorImaginary = refImaginary.Select(r => Noise(0.02)).ToArray();
Single[] Capture(Single[] reference, Double[] error) => reference.Select((r, n) => (Single)(r + error[n] + Noise(0.1))).ToArray();
var pilots = Enumerable.Repeat(1f, symbols * 4).ToArray();

try
{
  using (var evm = new CrossCorrelationEvmWlan())
  {
    evm.ConfigureAveragingType(CrossCorrelationEvmAveragingType.Normal);
    evm.ConfigureWlan(20e6, 0, 0, 0, 1, 0.5, 0);
    evm.ConfigureReferenceConstellationTrace(refReal, refImaginary, 0);

    var rmsEvmTrace = new List<Double>();
    do
    {
      // Passing the trace length as the iteration makes the first call iteration 0, which starts a
      // new average; the pilots have real part 1 and imaginary part 0.
      evm.Initiate(symbols, Capture(refReal, errorReal), Capture(refImaginary, errorImaginary), pilots, new Single[pilots.Length], rmsEvmTrace.Count, 0, 0);
      rmsEvmTrace.Add(evm.FetchRmsEvm());
    }
    while (!evm.SetLoopCondition(rmsEvmTrace, 0.01) && rmsEvmTrace.Count < maxCaptures);

    Console.WriteLine($"RMS EVM trace (%): {String.Join(", ", rmsEvmTrace.Select(value => value.ToString("F3")))}");
    Console.WriteLine($"Status: {evm.FetchStatus()}");
    evm.FetchEvmPerSymbolTrace(out var symbolIndices, out var evmPerSymbol);
    Console.WriteLine($"EVM per symbol (%): {String.Join(", ", symbolIndices.Select(k => $"{k}: {evmPerSymbol[k]:F3}"))}");
  }
}
catch (CrossCorrelationEvmException exception)
{
  Console.WriteLine(exception.Message);
}
