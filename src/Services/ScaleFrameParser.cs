/*
 * Turns raw scale bytes into weights. ScaleFrameAccumulator gathers bytes until an EndOfFrame
 * byte. ScaleFrameParser accepts the frame only when its trimmed ASCII text is a positive kilogram
 * weight with exactly three decimals.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZentaVia.Services;

internal static partial class ScaleFrameParser
{
    public const byte EndOfFrame = 0x03;
    private const int MaximumFrameLength = 32;

    [GeneratedRegex(
        "^(?<weight>[0-9]+\\.[0-9]{3})kg$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex FrameRegex();

    /// <summary>
    /// Empty frames and frames over 32 bytes fail. Example: " 12.345kg " and "12.345KG" give
    /// 12.345, while "12.34kg" and "0.000kg" fail.
    /// </summary>
    public static bool TryParse(IReadOnlyList<byte> frame, out decimal weight)
    {
        weight = 0;
        if (frame.Count is 0 or > MaximumFrameLength)
        {
            return false;
        }

        var bytes = new byte[frame.Count];
        for (var index = 0; index < frame.Count; index++)
        {
            bytes[index] = frame[index];
        }

        var value = Encoding.ASCII.GetString(bytes).Trim();
        var match = FrameRegex().Match(value);
        return match.Success &&
               decimal.TryParse(
                   match.Groups["weight"].Value,
                   NumberStyles.AllowDecimalPoint,
                   CultureInfo.InvariantCulture,
                   out weight) &&
               weight > 0;
    }
}

internal sealed class ScaleFrameAccumulator
{
    private const int MaximumBufferedBytes = 64;
    private readonly List<byte> _buffer = [];

    /// <summary>
    /// Returns the weight of the last valid frame completed during this call. The buffer is cleared
    /// at every terminator, whether or not its frame was valid, and also after 64 bytes arrive
    /// without one. Bytes after the last terminator carry over to the next call.
    /// </summary>
    public bool TryAppend(byte[] bytes, out decimal weight)
    {
        weight = 0;
        var found = false;

        foreach (var value in bytes)
        {
            if (value == ScaleFrameParser.EndOfFrame)
            {
                if (ScaleFrameParser.TryParse(_buffer, out var parsed))
                {
                    weight = parsed;
                    found = true;
                }

                _buffer.Clear();
                continue;
            }

            if (_buffer.Count >= MaximumBufferedBytes)
            {
                _buffer.Clear();
            }

            _buffer.Add(value);
        }

        return found;
    }
}
