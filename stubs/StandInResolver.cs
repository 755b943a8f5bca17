// Engine stand-in loader: resolves the library's DllImport of the Windows engine path to the engine
// stand-in, libxcevm_standin.so, that StandIn.targets builds into the output folder.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NationalInstruments.ReferenceDesignLibraries.Methods;

internal static class StandInResolver
{
  [ModuleInitializer]
  internal static void Register()
  {
    NativeLibrary.SetDllImportResolver(typeof(CrossCorrelationEvm).Assembly, (name, assembly, searchPath) =>
        NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libxcevm_standin.so")));
  }
}
