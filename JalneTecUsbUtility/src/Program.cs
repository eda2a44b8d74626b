/*
 * Runs Velopack's startup hooks first, then hosts the Uno app on X11.
 */
using Uno.UI.Hosting;
using Velopack;

namespace JalneTec.UsbUtility;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().Run();
        UnoPlatformHostBuilder.Create().App(() => new App()).UseX11().Build().Run();
    }
}
