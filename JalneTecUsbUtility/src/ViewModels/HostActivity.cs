namespace JalneTec.UsbUtility.ViewModels;

/// <summary>
/// What one program is doing: whether it is sending, how fast it is going, and a text
/// describing it.
/// </summary>
public sealed record HostActivity(bool Active, double? MessagesPerSecond, string Text);
