/*
 * Renders barcode content of a given type and size to bytes or an ImageSource, shows text by
 * default, and clears its cache.
 */
namespace JalveDex.Services
{
    public interface IBarcodeGeneratorService
    {
        byte[] GenerateBarcode(string content, string barcodeType, int width, int height, bool showText = true);
        ImageSource GenerateBarcodeImageSource(string content, string barcodeType, int width, int height, bool showText = true);
        void ClearCache();
    }
}
