namespace JalneTec.UsbUtility.Device.Protocol;

/// <summary>
/// The outcome of one RDM request, after the device's own retries.
/// </summary>
/// <param name="State">What the device concluded from the wire.</param>
/// <param name="Outcome">How the request ended.</param>
/// <param name="Kind">Which kind of response the request expected back.</param>
/// <param name="Data">The parameter data (PDL), which the caller decodes per PID.</param>
public sealed record RdmResult(RdmResultState State, RdmOutcome Outcome, RdmRequestKind Kind, byte[] Data);
