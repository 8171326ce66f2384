namespace Commons.Utils;

public class CRC16CCITT
{
    // CCITT-16 CRC
    // Preset: 0xFFFF
    // X16 + X12 + X5 + X0
    // Reflect input: no
    // XOR output with: No
    // Poly: 0x1021

    private const int POLYNOMIAL = 0x1021;
    /// <summary>
    /// Running remainder, preset to all ones; one instance accumulates across every Update call
    /// until discarded.
    /// </summary>
    private ushort crc = 0xFFFF;

    public void Update(byte b)
    {
        for (int i = 0; i < 8; i++)
        {
            // Feeds bits most significant first, so input is not reflected.
            var bit = (b >> (7 - i) & 1) == 1;
            var c15 = (crc >> 15 & 1) == 1;

            crc <<= 1;

            // if coefficient of highest order bit of remainder BEFORE shift
            // is different from current bit being processed then XOR remender with
            // CRC polynomial
            if (c15 ^ bit)
                crc ^= POLYNOMIAL;
        }
    }

    public ushort GetValue()
    {
        return crc;
    }

    /// <summary>
    /// Empty input returns the 0xFFFF preset unchanged.
    /// </summary>
    public static ushort Calc(byte[] bytes)
    {
        var crc = new CRC16CCITT();

        foreach (var b in bytes)
        {
            crc.Update(b);
        }

        return crc.GetValue();
    }
}
