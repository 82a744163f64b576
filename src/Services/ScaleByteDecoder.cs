namespace ZentaVia.Services;

/// <summary>
/// Turns each raw byte from the scale into the ASCII that ScaleFrameAccumulator parses. Scales that
/// send 7-bit data with a parity bit deliver that bit as the high bit, so it is cleared.
/// </summary>
public static class ScaleByteDecoder
{
    public static byte Decode(byte value) => (byte)(value & 0x7F);
}
