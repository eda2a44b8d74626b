namespace JalneTec.UsbUtility.Device.Protocol;

/// <summary>
/// One problem the firmware has found with the device.
/// </summary>
public sealed record HealthProblem(ushort Code, HealthSeverity Severity, string Text)
{
    /// <summary>The device's storage has no partition table.</summary>
    public const ushort NoPartitionTable = 1;

    /// <summary>
    /// Whether the device cannot send lighting: anything more serious than Info or Warning.
    /// Info and Warning are operational notes only.
    /// </summary>
    public bool IsError => Severity is not (HealthSeverity.Info or HealthSeverity.Warning);
}
