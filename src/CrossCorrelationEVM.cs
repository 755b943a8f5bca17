using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NationalInstruments.ReferenceDesignLibraries.Methods.Interop;

namespace NationalInstruments.ReferenceDesignLibraries.Methods
{
  /// <summary>
  /// Defines the enum for cross correlation EVM averaging type.
  /// </summary>
  public enum CrossCorrelationEvmAveragingType
  {
    /// <summary>
    /// Normal Averaging.
    /// </summary>
    Normal,
    
    /// <summary>
    /// Fast Convergence Algorithm.
    /// </summary>
    FastConvergenceAlgorithm
  }

  /// <summary>
  /// This class describes the exception thrown when cross correlation EVM
  /// error occurs.
  /// </summary>
  [Serializable]
  public class CrossCorrelationEvmException : Exception
  {
    // default constructor
    public CrossCorrelationEvmException() { }

    // constructor with a message string
    public CrossCorrelationEvmException(string message) : base(message) { }

    // constructor with a message string and inner exception
    public CrossCorrelationEvmException(string message, Exception innerException) : base(message, innerException) { }
  }

  /// <summary>
  /// This class describes the cross correlation EVM method.
  /// </summary>
  public abstract class CrossCorrelationEvm : IDisposable
  {
    /// <summary>
    /// Per-handle reference counts shared by all instances, so a session is closed only once even
    /// when several objects share the same handle.
    /// </summary>
    private static readonly ConcurrentDictionary<IntPtr, Int32> _sessionCounts = new ConcurrentDictionary<IntPtr, Int32>();
    /// <summary>
    /// Numbers the session names so each instance asks the engine for a distinct session.
    /// </summary>
    private static Int32 _sessionCounter = 0;

    /// <summary>
    /// Gets the handle for the cross correlation EVM session.
    /// </summary>
    protected IntPtr Handle { get; }

    /// <summary>
    /// If convergence criteria is reached.
    /// </summary>
    private int _numConsecutiveSettled;

    /// <summary>
    /// This constructor is to instantiate cross correlation EVM class instance.
    /// </summary>
    public CrossCorrelationEvm()
    {
      // The returned handle is a block of unmanaged memory holding the engine's session handle,
      // not the session handle itself.
      Handle = CrossCorrelationEvmInterop.CrossCorrelationEvmIPInitialize($"Cross_Correlation_{Interlocked.Increment(ref _sessionCounter)}");
      _numConsecutiveSettled = 0;

      // Handles from unmanaged allocation are normally unique, so the increment only runs if a
      // live address is handed out again while still counted.
      if (!_sessionCounts.TryAdd(Handle, 1))
      {
        _sessionCounts[Handle]++;
      }
    }

    /// <summary>
    /// This method configures the averaging type of the cross correlation EVM measurement.
    /// </summary>
    public void ConfigureAveragingType(CrossCorrelationEvmAveragingType averagingType)
    {
      CrossCorrelationEvmInterop.CrossCorrelationEvmIPSetAverageType(Handle, averagingType);
    }

    /// <summary>
    /// This method sets the measured power used by the initiate variants that take no power.
    /// </summary>
    public void ConfigureMeasuredPower(Double measuredPower_dBm)
    {
      CrossCorrelationEvmInterop.CrossCorrelationEvmIPSetMeasuredPower(Handle, measuredPower_dBm);
    }

    /// <summary>
    /// This method fetches the RMS EVM measurement.
    /// </summary>
    /// <returns>Fetch RMS EVM measurement result.</returns>
    public Double FetchRmsEvm()
    {
      return CrossCorrelationEvmInterop.CrossCorrelationEvmIPFetchRmsEvm(Handle);
    }

    /// <summary>
    /// This method checks the measurement status.
    /// </summary>
    /// <returns>The measurement status of the EVM convergence point function.</returns>
    public Boolean FetchStatus()
    {
      return CrossCorrelationEvmInterop.CrossCorrelationEvmIPStatus(Handle);
    }

    /// <summary>
    /// This method checks if the convergence criteria is met.
    /// </summary>
    /// <param name="xcEvmTrace">Input is the EVM trace.</param>
    /// <param name="threshold">Input averaging convergence threshold.</param>
    public Boolean SetLoopCondition(IEnumerable<Double> xcEvmTrace, Double threshold)
    {
      // Takes the last 1/5 of trace, then finds the standard deviation
      var last20Percent = (Int32)(Math.Floor(xcEvmTrace.Count() / 5d));
      // With fewer than five points, last20Percent is zero and the deviation is taken over an
      // empty sequence; the count check below keeps that from counting as settled.
      var last20PercentStandardDeviation = Utilities.StandardDeviation(xcEvmTrace.Skip(xcEvmTrace.Count() - last20Percent).Take(last20Percent));

      // success is pointless if there is no standard deviation, or if the trace just started
      if ((last20PercentStandardDeviation <= threshold) && (last20PercentStandardDeviation != 0) && (xcEvmTrace.Count() >= 5))
      {
        // Post-increment means six consecutive settled calls are needed before this returns true:
        // the counter must already be 5 when compared.
        return (_numConsecutiveSettled++ >= 5);
      }

      // Any unsettled call restarts the run, so the settled calls must be consecutive.
      _numConsecutiveSettled = 0;

      return false;
    }

    #region IDisposable implementation

    private Boolean _disposedValue;

    /// <summary>
    /// This method is to dispose the current CrossCorrelationEVM object.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// This protected method is a part of the dispose pattern.
    /// </summary>
    /// <param name="disposing">Input True to close the CrossCorrelationEVM class instance false otherwise.</param>
    protected virtual void Dispose(Boolean disposing)
    {
      // Repeated calls on the same instance do nothing after the first.
      if (!_disposedValue)
      {
        if (disposing)
        {
          // NOTE: Dispose can be called from multiple threads. Make sure the object is not
          // disposed yet.
          // We only allow each session to be closed once. Note that this approach works only if
          // sessionReference refers to one CrossCorrelationEVM object end-to-end.
          if (!IsDisposed)
          {
            // The native close also frees the handle memory, so Handle must not be used after this
            // line.
            CrossCorrelationEvmInterop.CrossCorrelationEvmIPClose(Handle, 0);

            // Decrements this handle's shared count; the entry is removed at zero so IsDisposed
            // reports true for every instance holding it.
            var remainingReferences = --_sessionCounts[Handle];

            if (remainingReferences == 0)
            {
              _sessionCounts.TryRemove(Handle, out remainingReferences);
            }
          }
        }

        // Set even when called with disposing false, so a later call never closes the session.
        _disposedValue = true;
      }
    }

    /// <summary>
    /// True once the handle's count entry is gone, which happens only when the last reference is
    /// released.
    /// </summary>
    private Boolean IsDisposed => !(_sessionCounts.ContainsKey(Handle));

    #endregion
  }
}
