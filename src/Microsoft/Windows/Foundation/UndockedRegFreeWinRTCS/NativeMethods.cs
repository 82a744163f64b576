#pragma warning disable CA1810
using System.Runtime.InteropServices;
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    /// <summary>
    /// Native methods from the Microsoft.WindowsAppRuntime.dll.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Loads the Windows App SDK Framework package if it's not already loaded.
        /// </summary>
        /// <returns>If the method succeeds, the returned value is S_OK. Otherwise, it returns an error code.</returns>
        [System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
#pragma warning restore CA1810
