using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.ReferenceDesignLibraries.Methods
{
  /// <summary>
  /// This class holds the numeric helpers of the cross correlation EVM method.
  /// </summary>
  public static class Utilities
  {
    /// <summary>
    /// This method returns the standard deviation of the values.
    /// </summary>
    /// <param name="values">Input values.</param>
    /// <returns>The population standard deviation, or 0 when there are no values.</returns>
    public static Double StandardDeviation(IEnumerable<Double> values)
    {
      var list = values.ToList();
      if (list.Count == 0)
      {
        return 0;
      }

      var mean = list.Average();
      return Math.Sqrt(list.Sum(value => (value - mean) * (value - mean)) / list.Count);
    }
  }
}
