/*
 * Registers the Mac Catalyst app delegate, which builds the MAUI app through MauiProgram.
 */
using Foundation;

namespace ValvoNix.Connect.App;

[Register("AppDelegate")]
public class AppDelegate : Microsoft.Maui.MauiUIApplicationDelegate
{
    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
