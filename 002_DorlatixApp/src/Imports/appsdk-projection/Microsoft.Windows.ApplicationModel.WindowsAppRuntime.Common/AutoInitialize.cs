/*
 * Marked as a module initializer, so the runtime setup below runs when this assembly loads, before
 * any other code in it runs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common;

internal class AutoInitialize
{
    [ModuleInitializer]
    internal static void InitializeWindowsAppSDK()
    {
        // AutoInitialize the Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.
        Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
    }
}
