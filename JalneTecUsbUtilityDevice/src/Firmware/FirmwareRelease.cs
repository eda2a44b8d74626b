namespace JalneTec.UsbUtility.Device.Firmware;

/// <summary>
/// A published firmware release: its tag, its version (null when the tag is not one), when it
/// was published, its Markdown notes, and its UF2 files, one per board.
/// </summary>
public sealed record FirmwareRelease(string Tag, FirmwareVersion? Version, DateTimeOffset? Published, string Notes,
    bool Prerelease, IReadOnlyList<FirmwareAsset> Assets) {
    /// <summary>The UF2 for the board, named "jalnetec-usb-&lt;version&gt;-&lt;board&gt;.uf2"; null when there is none.</summary>
    public FirmwareAsset? AssetFor(string board)
        => Assets.FirstOrDefault(a => a.Name.EndsWith($"-{board}.uf2", StringComparison.OrdinalIgnoreCase));
}

/// <summary>A file of a release, and where to download it.</summary>
public sealed record FirmwareAsset(string Name, Uri Url);
