using System.Buffers.Binary;

namespace JalneTec.UsbUtility.Device.Firmware;

/// <summary>The UF2 format the boot loaders take: 512-byte blocks, each marked by magic numbers.</summary>
public static class Uf2 {
    const int BlockSize = 512;
    const uint MagicStart0 = 0x0A324655;
    const uint MagicStart1 = 0x9E5D5157;
    const uint MagicEnd = 0x0AB16F30;

    /// <summary>Whether <paramref name="data"/> is a UF2 image: whole blocks, every one with UF2's magic numbers.</summary>
    public static bool IsUf2(byte[] data) {
        if (data.Length == 0 || data.Length % BlockSize != 0) return false;
        for (int offset = 0; offset < data.Length; offset += BlockSize) {
            var block = data.AsSpan(offset, BlockSize);
            if (BinaryPrimitives.ReadUInt32LittleEndian(block) != MagicStart0
                || BinaryPrimitives.ReadUInt32LittleEndian(block[4..]) != MagicStart1
                || BinaryPrimitives.ReadUInt32LittleEndian(block[(BlockSize - 4)..]) != MagicEnd) return false;
        }
        return true;
    }
}
