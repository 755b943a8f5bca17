using System;
using System.Runtime.CompilerServices;
using NationalInstruments.ReferenceDesignLibraries.Methods;
using Xunit;

namespace NationalInstruments.ReferenceDesignLibraries.Methods.Tests
{
  public class CrossCorrelationEvmTests
  {
    [Fact]
    public void LoopConditionHoldsOnlyOnTheSixthConsecutiveSettledCall()
    {
      // SetLoopCondition needs no engine, so the constructor that opens a session is not run.
      var evm = (CrossCorrelationEvm)RuntimeHelpers.GetUninitializedObject(typeof(CrossCorrelationEvmWlan));
      var settled = new Double[] { 5, 5, 5, 5, 5, 5, 5, 5, 5.1, 5.2 };
      var unsettled = new Double[] { 5, 5, 5, 5, 5, 5, 5, 5, 3, 7 };

      Assert.False(evm.SetLoopCondition(new Double[] { 1, 1.1, 1.2, 1.3 }, 10));
      Assert.False(evm.SetLoopCondition(new Double[] { 2, 2, 2, 2, 2, 2, 2, 2, 2, 2 }, 10));
      for (var call = 0; call < 5; call++)
      {
        Assert.False(evm.SetLoopCondition(settled, 0.5));
      }

      Assert.False(evm.SetLoopCondition(unsettled, 0.5));
      for (var call = 0; call < 5; call++)
      {
        Assert.False(evm.SetLoopCondition(settled, 0.5));
      }

      Assert.True(evm.SetLoopCondition(settled, 0.5));
    }
  }
}
