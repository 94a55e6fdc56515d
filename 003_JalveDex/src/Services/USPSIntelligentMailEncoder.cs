/*
 * Turns a 20-digit tracking code plus an optional routing code into the 65-bar Intelligent Mail
 * pattern, and can also render that pattern as a 24-bit BMP. Encode packs the digits into one
 * large integer and runs an 11-bit frame check over its low 102 bits. It then splits the integer
 * into ten codewords, maps each codeword to a 13-bit character and flips that character where the
 * check demands. The static tables are built once and shared by every call. EncodeToImage depends
 * on Encode and returns null for input that Encode rejects. GenerateDataFromAddress builds the
 * digit string that Encode expects.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;

namespace JalveDex.Services
{
    // USPS Intelligent Mail Barcode (USPS-B-3200): 20-digit tracking code + 0/5/9/11-digit routing code -> 65 bars
    public class USPSIntelligentMailEncoder
    {
        // Codeword -> 13-bit character: the 5-of-13 table (codewords 0-1286), then the 2-of-13 table (1287-1364)
        private static readonly int[] CharacterTable = BuildNof13Table(5, 1287).Concat(BuildNof13Table(2, 78)).ToArray();

        // Bar-to-character mapping, bars 1-65: descender character + bit (hex), ascender character + bit (hex)
        private static readonly string[] BarTable = ("H2E3 BaA0 JcC8 F5Gb I9D1 A1Fc C5B8 E4Jb G3Ia D9H6 FbB4 I5Cc JaA2 H1G7 D6E9 A3I6 G4C7 " +
            "B1J9 HaF2 E0D8 G2A4 IbB0 J8Dc C6H7 F1Ea BcG9 H3I0 F8J7 E6Ca D4A5 I4F7 HbB9 G0J6 A6E8 C1D2 F9Ic EbG1 J5H4 D3B2 " +
            "A7C0 B3E1 GaD5 I7J4 CbF6 A8Hc E2I1 FaD0 J3A9 G5C4 H8B7 F0E5 C3Aa GcJ2 DbB6 I8H9 F4Ab B5C2 J1Ec I3G6 H0D7 E7H5 " +
            "AcBb C9J0 G8F3 DaI2").Split(' ');

        /// <summary>
        /// Collects every 13-bit value with exactly n bits set. A value and its bit-reversal fill
        /// the table in pairs from the front, and values that read the same reversed fill from the
        /// back. C(13,5) = 1287 and C(13,2) = 78, so both fills meet exactly when the table is
        /// full.
        /// </summary>
        private static int[] BuildNof13Table(int n, int length)
        {
            var table = new int[length];
            int lower = 0, upper = length - 1;
            for (int count = 0; count < 8192; count++)
            {
                if (BitOperations.PopCount((uint)count) != n)
                    continue;

                int reverse = 0;
                for (int bit = 0; bit < 13; bit++)
                    reverse |= (count >> bit & 1) << (12 - bit);

                // The pair was already stored when the smaller member came up, so skipping the
                // larger one keeps each value in the table once.
                if (reverse < count)
                    continue;
                if (reverse == count)
                {
                    table[upper--] = count;
                }
                else
                {
                    table[lower++] = count;
                    table[lower++] = reverse;
                }
            }
            return table;
        }

        // Returns 65 bars (A = ascender, D = descender, F = full, T = tracker), or "" if the digits are not a valid IMb
        public string Encode(string digits)
        {
            if (digits.Length - 20 is not (0 or 5 or 9 or 11) || !digits.All(char.IsAsciiDigit) || digits[1] > '4')
                return "";

            var routing = digits.Substring(20);
            // The offsets keep the lengths from overlapping: five digits give 1..100000, nine
            // digits give 100001..1000100000, and eleven digits start at 1000100001. For example,
            // the routing code 12345 gives 12346.
            UInt128 value = routing.Length switch
            {
                0 => 0,
                5 => ulong.Parse(routing) + 1,
                9 => ulong.Parse(routing) + 100001,
                _ => ulong.Parse(routing) + 1000100001
            };

            value = value * 10 + (uint)(digits[0] - '0');
            value = value * 5 + (uint)(digits[1] - '0');
            for (int i = 2; i < 20; i++)
                value = value * 10 + (uint)(digits[i] - '0');

            // CRC-11 frame check sequence over the 102 data bits
            int fcs = 0x7FF;
            // Walks bits 101 down to 0, highest first. Whenever the register's top bit differs
            // from the data bit, the shifted register is XORed with 0xF35. The result is kept to
            // 11 bits.
            for (int bit = 101; bit >= 0; bit--)
            {
                int dataBit = (int)(value >> bit) & 1;
                fcs = ((fcs >> 10) != dataBit ? (fcs << 1) ^ 0xF35 : fcs << 1) & 0x7FF;
            }

            var codewords = new int[10];
            // The last codeword is always even, between 0 and 1270. The eight middle codewords are
            // base-1365 digits, one for each entry of the combined 1287 + 78 table.
            codewords[9] = (int)(value % 636) * 2;
            value /= 636;
            for (int i = 8; i > 0; i--)
            {
                codewords[i] = (int)(value % 1365);
                value /= 1365;
            }
            // The frame check's top bit is carried in the first codeword.
            codewords[0] = (int)value + ((fcs >> 10) != 0 ? 659 : 0);

            var characters = new int[10];
            for (int i = 0; i < 10; i++)
                characters[i] = CharacterTable[codewords[i]] ^ ((fcs >> i & 1) != 0 ? 0x1FFF : 0);

            var bars = new char[65];
            for (int i = 0; i < 65; i++)
            {
                var map = BarTable[i];
                // Each entry has four characters. An entry such as "Cb…" reads bit 0xb = 11 of
                // characters[2]. The letter picks the character from A = 0 up to J = 9, and the
                // hex digit picks the bit.
                int descender = characters[map[0] - 'A'] >> Convert.ToInt32(map.Substring(1, 1), 16) & 1;
                int ascender = characters[map[2] - 'A'] >> Convert.ToInt32(map.Substring(3, 1), 16) & 1;
                // The index is the ascender bit plus twice the descender bit. That gives T for
                // neither, A for ascender only, D for descender only and F for both.
                bars[i] = "TADF"[ascender + 2 * descender];
            }
            return new string(bars);
        }

        // 24-bit BMP of the bars (same layout as the printed IMb), or null if the content is not a valid IMb
        public byte[]? EncodeToImage(string content, int width, int height)
        {
            var bars = Encode(content);
            if (bars.Length == 0)
                return null;

            // Each BMP row is padded to a multiple of 4 bytes, so a width of 10 needs 30 bytes and
            // gets a stride of 32.
            int stride = (width * 3 + 3) / 4 * 4;
            using var ms = new MemoryStream();
            using var writer = new BinaryWriter(ms);
            // The header is 14 bytes of file header and a 40-byte info header, which puts the
            // pixel data at offset 54. It declares 24 bits per pixel and a positive height, which
            // makes the rows run bottom-up.
            writer.Write((short)0x4D42);
            writer.Write(54 + stride * height);
            writer.Write(0);
            writer.Write(54);
            writer.Write(40);
            writer.Write(width);
            writer.Write(height);
            writer.Write((short)1);
            writer.Write((short)24);
            writer.Write(0);
            writer.Write(stride * height);
            writer.Write(2835);
            writer.Write(2835);
            writer.Write(0);
            writer.Write(0);

            // Bars take 60 % of their slot; height split in thirds: ascender part, tracker, descender part
            float barWidth = width / 65f;
            float thinBarWidth = Math.Max(1, barWidth * 0.6f);
            // 10% of the height is left blank at the top and at the bottom. The middle 80% is
            // split into three equal bands.
            float third = height * 0.8f / 3f;
            var row = new byte[stride];
            // Because rows are stored bottom-up, the first row written (the largest y) is the
            // bottom of the image. So part 0, at small y, is the top ascender band and part 2 is
            // the bottom descender band. Rows in the margins get part −1 or 3 and stay white.
            for (int y = height - 1; y >= 0; y--)
            {
                int part = (int)Math.Floor((y - height * 0.1f) / third);
                for (int x = 0; x < width; x++)
                {
                    // At width 650 each bar slot is 10 px and the bar is 6 px wide, centred in the
                    // slot. Bar i is therefore black for x from 10i + 2 to 10i + 7. The Min keeps
                    // rounding at the right edge on bar 64.
                    int i = Math.Min((int)(x / barWidth), 64);
                    float offset = x - i * barWidth - (barWidth - thinBarWidth) / 2;
                    bool black = offset >= 0 && offset < thinBarWidth &&
                        (part == 1 || (part == 0 && bars[i] is 'A' or 'F') || (part == 2 && bars[i] is 'D' or 'F'));
                    row[x * 3] = row[x * 3 + 1] = row[x * 3 + 2] = black ? (byte)0 : (byte)255;
                }
                writer.Write(row);
            }
            return ms.ToArray();
        }

        // Tracking code (barcode id 2, service type 3, mailer id 6 or 9, serial number filling to 20 digits) + ZIP digits
        public static string GenerateDataFromAddress(string barcodeId, string serviceType, string mailerId, string serialNumber, string zip)
        {
            // PadLeft never truncates, so longer inputs make the string longer, and Encode then
            // rejects it. If the first three parts exceed 20 characters, PadLeft gets a negative
            // width and throws. Example: "0", "40", "123456", "1" and "12345-6789" give
            // "00040123456" + "000000001" + "123456789".
            var tracking = barcodeId.PadLeft(2, '0') + serviceType.PadLeft(3, '0') + mailerId;
            return tracking + serialNumber.PadLeft(20 - tracking.Length, '0') + new string(zip.Where(char.IsAsciiDigit).ToArray());
        }
    }
}
