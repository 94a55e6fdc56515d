/*
 * Renders barcode content into an in-memory BMP image and keeps each successful image keyed by its
 * full set of parameters. GenerateBarcode is the entry point: it sends IMB-style type names to the
 * IMB encoder, and otherwise maps the name to a ZXing format and draws the bars. ConvertToBmp then
 * writes the pixels as a BMP and adds an optional 20-pixel caption strip drawn with SkiaSharp.
 * GenerateBarcodeImageSource wraps the bytes for MAUI, and the static lists supply display names
 * that the type matching accepts.
 */
using ZXing;
using System;
using System.Collections.Generic;
using System.IO;

namespace JalveDex.Services
{
    public class BarcodeGeneratorService : IBarcodeGeneratorService
    {
        /// <summary>
        /// Keyed by the combined parameter string. Entries are added only on success and stay until
        /// ClearCache, so a repeated request returns the same array instance.
        /// </summary>
        private readonly Dictionary<string, byte[]> _barcodeCache = new();
        private readonly USPSIntelligentMailEncoder _imbEncoder = new();

        /// <summary>
        /// Returns null for empty content, for an IMB encode that yields null, and for any
        /// exception; none of these results are cached.
        /// </summary>
        public byte[] GenerateBarcode(string content, string barcodeType, int width, int height, bool showText = true)
        {
            if (string.IsNullOrEmpty(content))
                return null;

            // Example: content 123, type EAN-13 and 200x80 with text give the key
            // 123_EAN-13_200_80_True. The type string is used as given, so Code 128 and CODE128
            // get separate entries although they map to the same format.
            var cacheKey = $"{content}_{barcodeType}_{width}_{height}_{showText}";
            if (_barcodeCache.TryGetValue(cacheKey, out var cached))
                return cached;

            try
            {
                // IMB types are tested first by substring, so a name such as Intelligent Mail
                // (USPS) never reaches the ZXing path below.
                if (IsIMBType(barcodeType))
                {
                    var imbImage = _imbEncoder.EncodeToImage(content, width, height);
                    if (imbImage != null)
                    {
                        _barcodeCache[cacheKey] = imbImage;
                    }
                    return imbImage;
                }

                var format = GetBarcodeFormat(barcodeType);
                
                // With text, the bars are requested 20 pixels shorter than the full height (80
                // becomes 60), leaving room for the caption strip that ConvertToBmp appends;
                // PureBarcode is the opposite of showText.
                var writer = new BarcodeWriterPixelData
                {
                    Format = format,
                    Options = new ZXing.Common.EncodingOptions
                    {
                        Width = width,
                        Height = showText ? height - 20 : height,
                        Margin = 2,
                        PureBarcode = !showText
                    }
                };

                var pixelData = writer.Write(content);
                // The BMP height is the caller's full height, not the writer's returned height, so
                // ConvertToBmp fills the caption strip and pads any barcode rows the writer did
                // not produce with white.
                var imageBytes = ConvertToBmp(pixelData.Pixels, pixelData.Width, pixelData.Height, content, showText, height);
                
                _barcodeCache[cacheKey] = imageBytes;
                return imageBytes;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive substring match, so any name containing USPS, IMB, ONECODE, INTELLIGENT
        /// MAIL or 4-STATE counts; null or empty returns false.
        /// </summary>
        private static bool IsIMBType(string barcodeType)
        {
            if (string.IsNullOrEmpty(barcodeType))
                return false;
                
            var type = barcodeType.ToUpperInvariant();
            return type.Contains("IMB") || type.Contains("INTELLIGENT MAIL") || 
                   type.Contains("USPS") || type.Contains("ONECODE") ||
                   type.Contains("4-STATE");
        }

        /// <summary>
        /// Exact, case-insensitive match on the listed spellings; null or any unlisted name falls
        /// back to Code 128 instead of failing.
        /// </summary>
        private BarcodeFormat GetBarcodeFormat(string barcodeType)
        {
            return barcodeType?.ToUpperInvariant() switch
            {
                "CODE128" or "CODE 128" => BarcodeFormat.CODE_128,
                "CODE 39" or "CODE39" => BarcodeFormat.CODE_39,
                "CODE 93" or "CODE93" => BarcodeFormat.CODE_93,
                "EAN-13" or "EAN13" => BarcodeFormat.EAN_13,
                "EAN-8" or "EAN8" => BarcodeFormat.EAN_8,
                "UPC-A" or "UPCA" => BarcodeFormat.UPC_A,
                "UPC-E" or "UPCE" => BarcodeFormat.UPC_E,
                "ITF-14" or "ITF" or "INTERLEAVED 2 OF 5" => BarcodeFormat.ITF,
                "CODABAR" => BarcodeFormat.CODABAR,
                "QR CODE" or "QRCODE" or "QR" => BarcodeFormat.QR_CODE,
                "DATAMATRIX" or "DATA MATRIX" => BarcodeFormat.DATA_MATRIX,
                "PDF417" => BarcodeFormat.PDF_417,
                "AZTEC" => BarcodeFormat.AZTEC,
                "USPS" or "IMB" or "INTELLIGENT MAIL" or "INTELLIGENT MAIL (USPS)" => BarcodeFormat.IMB,
                _ => BarcodeFormat.CODE_128
            };
        }

        /// <summary>
        /// Builds a 24-bit uncompressed BMP that is totalHeight rows tall: the top
        /// barcodeAreaHeight rows come from the ZXing pixel buffer and the rest from a rendered
        /// text strip.
        /// </summary>
        private byte[] ConvertToBmp(byte[] pixels, int width, int height, string content, bool showText, int totalHeight)
        {
            using var ms = new MemoryStream();

            int barcodeAreaHeight = showText ? totalHeight - 20 : totalHeight;
            int rows = totalHeight;
            // Each BMP row is padded to a multiple of 4 bytes, e.g. width 101 gives 303 bytes,
            // rounded up to 304.
            int stride = (width * 3 + 3) / 4 * 4;
            int imageSize = stride * rows;
            // 54 is the combined size of the two headers written below, which is also the offset
            // of the pixel data.
            int fileSize = 54 + imageSize;

            ms.Write(new byte[] { 66, 77 });
            ms.Write(BitConverter.GetBytes(fileSize));
            ms.Write(new byte[] { 0, 0, 0, 0 });
            ms.Write(BitConverter.GetBytes(54));
            ms.Write(BitConverter.GetBytes(40));
            ms.Write(BitConverter.GetBytes(width));
            // The positive height written here means rows are stored bottom-up, which is why the
            // loop below starts at the last row.
            ms.Write(BitConverter.GetBytes(rows));
            ms.Write(BitConverter.GetBytes((short)1));
            ms.Write(BitConverter.GetBytes((short)24));
            ms.Write(BitConverter.GetBytes(0));
            ms.Write(BitConverter.GetBytes(imageSize));
            ms.Write(BitConverter.GetBytes(2835));
            ms.Write(BitConverter.GetBytes(2835));
            ms.Write(BitConverter.GetBytes(0));
            ms.Write(BitConverter.GetBytes(0));

            // The content, written centred in the strip below the barcode
            using var textStrip = new SkiaSharp.SKBitmap(width, Math.Max(totalHeight - barcodeAreaHeight, 1));
            using (var stripCanvas = new SkiaSharp.SKCanvas(textStrip))
            using (var textPaint = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black, TextSize = 14, IsAntialias = true, TextAlign = SkiaSharp.SKTextAlign.Center })
            {
                stripCanvas.Clear(SkiaSharp.SKColors.White);
                // The text is centred horizontally with its baseline 15 pixels down the strip;
                // text wider than the image is clipped.
                stripCanvas.DrawText(content, width / 2f, 15, textPaint);
            }

            var row = new byte[stride];
            // Going from y = rows - 1 down to 0 writes the bottom image row first, as bottom-up
            // storage needs. The row is cleared on each pass so the stride padding bytes stay
            // zero.
            for (int y = rows - 1; y >= 0; y--)
            {
                Array.Clear(row, 0, row.Length);
                if (y < barcodeAreaHeight)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // The ZXing buffer has 4 bytes per pixel; bytes 2, 1 and 0 go into the
                        // three BMP slots in that order, swapping the first and third channel.
                        // Indices past the buffer, such as rows beyond the writer's output height,
                        // become white.
                        int idx = (y * width + x) * 4;
                        if (idx + 3 < pixels.Length)
                        {
                            row[x * 3] = pixels[idx + 2];
                            row[x * 3 + 1] = pixels[idx + 1];
                            row[x * 3 + 2] = pixels[idx];
                        }
                        else
                        {
                            row[x * 3] = 255;
                            row[x * 3 + 1] = 255;
                            row[x * 3 + 2] = 255;
                        }
                    }
                }
                else
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Strip coordinates start at the first row below the barcode area, so y -
                        // barcodeAreaHeight runs from 0 to 19 when text is shown.
                        var pixel = textStrip.GetPixel(x, y - barcodeAreaHeight);
                        row[x * 3] = pixel.Blue;
                        row[x * 3 + 1] = pixel.Green;
                        row[x * 3 + 2] = pixel.Red;
                    }
                }
                ms.Write(row, 0, stride);
            }

            return ms.ToArray();
        }

        /// <summary>
        /// The stream factory creates a new MemoryStream over the same bytes on each call, so the
        /// image can be loaded again from the cached array.
        /// </summary>
        public Microsoft.Maui.Controls.ImageSource GenerateBarcodeImageSource(string content, string barcodeType, int width, int height, bool showText = true)
        {
            var bytes = GenerateBarcode(content, barcodeType, width, height, showText);
            if (bytes == null)
                return null;

            return Microsoft.Maui.Controls.ImageSource.FromStream(() => new MemoryStream(bytes));
        }

        /// <summary>
        /// Display names; each one, once upper-cased, matches either IsIMBType or a case in
        /// GetBarcodeFormat.
        /// </summary>
        public static List<string> Get1DBarcodeTypes()
        {
            return new List<string>
            {
                "Code 128",
                "Code 39",
                "Code 93",
                "EAN-13",
                "EAN-8",
                "UPC-A",
                "UPC-E",
                "ITF",
                "Codabar",
                "Intelligent Mail (USPS)"
            };
        }

        public static List<string> Get2DBarcodeTypes()
        {
            return new List<string>
            {
                "QR Code",
                "Data Matrix",
                "PDF417",
                "Aztec"
            };
        }

        /// <summary>
        /// Builds a new list on each call: the ten 1D names followed by the four 2D names.
        /// </summary>
        public static List<string> GetAllBarcodeTypes()
        {
            var result = new List<string>();
            result.AddRange(Get1DBarcodeTypes());
            result.AddRange(Get2DBarcodeTypes());
            return result;
        }

        /// <summary>
        /// Substring test on the upper-cased name, with null treated as empty and so false. Any
        /// name containing QR, MATRIX, PDF417 or AZTEC counts, whatever else it contains.
        /// </summary>
        public static bool Is2DBarcode(string barcodeType)
        {
            var type = barcodeType?.ToUpperInvariant() ?? "";
            return type.Contains("QR") || type.Contains("MATRIX") || 
                   type.Contains("PDF417") || type.Contains("AZTEC");
        }

        /// <summary>
        /// After clearing, later calls render and cache every image again.
        /// </summary>
        public void ClearCache()
        {
            _barcodeCache.Clear();
        }
    }
}
