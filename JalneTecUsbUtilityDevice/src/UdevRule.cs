using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace JalneTec.UsbUtility.Device;

public enum UdevRuleResult {
    Installed = 0,
    Cancelled = 1,
    Failed = 2,
}

/// <summary>
///   The udev rules that let an ordinary user open the device on Linux, and tell ModemManager to
///   leave it alone.
/// </summary>
public static class UdevRule
{
    /// <summary>
    /// This file holds both rule lines and is replaced whole on each install.
    /// </summary>
    public const string RulePath = "/etc/udev/rules.d/61-jalnetec-usb-utility.rules";

    private const string PkexecPath = "/usr/bin/pkexec";

    /// <summary>The exit code pkexec gives when its prompt is dismissed.</summary>
    private const int PkexecDismissed = 126;

    /// <summary>Whether installing it is worth offering: pkexec is what raises the administrator's prompt, and only Linux installs one.</summary>
    public static bool CanInstall => OperatingSystem.IsLinux() && File.Exists(PkexecPath);

    public static string RuleLine(ushort vendorId, ushort productId)
        => $"SUBSYSTEM==\"usb\", ATTRS{{idVendor}}==\"{vendorId:x4}\", ATTRS{{idProduct}}==\"{productId:x4}\", MODE=\"0660\", TAG+=\"uaccess\"";

    public static string ModemManagerLine(ushort vendorId, ushort productId)
        => $"ATTRS{{idVendor}}==\"{vendorId:x4}\", ATTRS{{idProduct}}==\"{productId:x4}\", ENV{{ID_MM_DEVICE_IGNORE}}=\"1\"";

    /// <summary>
    ///   Writes the two rules, reloads them, and triggers a change for the device so that they apply.
    /// </summary>
    public static string InstallScript(ushort vendorId, ushort productId)
        => $"printf '%s\\n' '{RuleLine(vendorId, productId)}' '{ModemManagerLine(vendorId, productId)}' > {RulePath}" +
           " && udevadm control --reload-rules" +
           $" && udevadm trigger --attr-match=idVendor={vendorId:x4} --action=change";

    /// <summary>The same, for the terminal to copy.</summary>
    public static string ManualCommand(ushort vendorId, ushort productId)
        => $"printf '%s\\n' '{RuleLine(vendorId, productId)}' '{ModemManagerLine(vendorId, productId)}' | sudo tee {RulePath}" +
           " && sudo udevadm control --reload-rules && sudo udevadm trigger";

    /// <summary>
    ///   Runs <see cref="InstallScript"/> as administrator through pkexec's prompt.
    /// </summary>
    public static async Task<UdevRuleResult> InstallAsync(ushort vendorId, ushort productId)
    {
        if (!CanInstall)
        {
            return UdevRuleResult.Failed;
        }

        // The script goes through ArgumentList as a single argument to sh -c, so pkexec does not
        // split it.
        var info = new ProcessStartInfo(PkexecPath) { UseShellExecute = false };
        info.ArgumentList.Add("/bin/sh");
        info.ArgumentList.Add("-c");
        info.ArgumentList.Add(InstallScript(vendorId, productId));

        try
        {
            using Process? process = Process.Start(info);
            if (process is null)
            {
                return UdevRuleResult.Failed;
            }

            await process.WaitForExitAsync();
            return process.ExitCode switch
            {
                0 => UdevRuleResult.Installed,
                PkexecDismissed => UdevRuleResult.Cancelled,
                _ => UdevRuleResult.Failed,
            };
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return UdevRuleResult.Failed;
        }
    }
}
