/*
 * Prints a batch of label images, one per page, through UIKit's print renderer. The caller passes
 * three lists matched by index (bitmap, aspect ratio, label size in whole centimetres), and the
 * page count follows the bitmap list. DrawPage picks the entries for the requested page, and
 * DrawSingleLabel either draws the bitmap at its pixel size or scales it through SkiaSharp onto a
 * white page image. The renderer frees the bitmaps when it is disposed.
 */
using SkiaSharp;
using UIKit;

namespace JalveDex.Services
{
    public class CustomBatchPrintPageRenderer : UIPrintPageRenderer
    {
        /// <summary>
        /// Owned by the renderer: Dispose frees each bitmap and clears this list, which is the same
        /// list object the caller passed in.
        /// </summary>
        private readonly List<SKBitmap> _bitmaps;
        private readonly List<float> _aspectRatios;
        private readonly List<(int widthCm, int heightCm)> _sizes;

        public override nint NumberOfPages => _bitmaps.Count;

        public CustomBatchPrintPageRenderer(
            List<SKBitmap> bitmaps,
            List<float> aspectRatios,
            List<(int, int)> sizes)
        {
            _bitmaps = bitmaps;
            _aspectRatios = aspectRatios;
            _sizes = sizes;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var bmp in _bitmaps)
                    bmp?.Dispose();
                _bitmaps.Clear();
            }

            base.Dispose(disposing);
        }

        public override void DrawPage(nint pageIndex, CoreGraphics.CGRect printableRect)
        {
            // An out-of-range index leaves the page blank instead of throwing; the other two lists
            // must be at least as long as this one.
            if (pageIndex < 0 || pageIndex >= _bitmaps.Count)
                return;

            var sourceBitmap = _bitmaps[(int)pageIndex];
            var aspectRatio = _aspectRatios[(int)pageIndex];
            var (wCm, hCm) = _sizes[(int)pageIndex];

            DrawSingleLabel(sourceBitmap, aspectRatio, wCm, hCm, printableRect);
        }

        private void DrawSingleLabel(
            SKBitmap _sourceBitmap,
            float _aspectRatio,
            int _widthInCM,
            int _heightInCM,
            CoreGraphics.CGRect printableRect)
        {
            // When the printable area is wider than tall, the label's width and height swap, so a
            // 10x15 cm label is laid out as 15x10 cm.
            var _isLandscape = printableRect.Width > printableRect.Height;
            var _pageWidthInCm = _widthInCM;
            var _pageHeightInCm = _heightInCM;

            if (_isLandscape)
            {
                var _temps = _pageWidthInCm;
                _pageWidthInCm = _pageHeightInCm;
                _pageHeightInCm = _temps;
            }

            // Centimetres to points at 72 per inch (72 / 2.54 ≈ 28.3465), so a 10x15 cm label
            // becomes about 283.5x425.2 points.
            var _pageSize = new CoreGraphics.CGSize(_pageWidthInCm * 28.3465, _pageHeightInCm * 28.3465);
            // The unscaled path is taken only if the bitmap is smaller than 1.333 times the label
            // size on both axes: for 283.5x425.2 points the limits are about 377.9x566.8 pixels,
            // so a 300x400 bitmap qualifies and a 400x400 one does not.
            var _wantSmaller = _pageSize.Width * 1.333 > _sourceBitmap.Width && _pageSize.Height * 1.333 > _sourceBitmap.Height;

            if (_wantSmaller)
            {
                // Centres the bitmap in the printable area, taking each pixel as one point.
                var _offsetX = ((nfloat)printableRect.Width - _sourceBitmap.Width) / 2 + printableRect.X;
                var _offsetY = ((nfloat)printableRect.Height - _sourceBitmap.Height) / 2 + printableRect.Y;

                UIImage _uiImage;
                using (var _skImage = SKImage.FromBitmap(_sourceBitmap))
                    _uiImage = ToUIImage(_skImage);

                var _rectToPrint = new CoreGraphics.CGRect
                {
                    X = _offsetX,
                    Y = _offsetY,
                    Width = _sourceBitmap.Width,
                    Height = _sourceBitmap.Height
                };

                _uiImage.Draw(_rectToPrint);
                _uiImage.Dispose();
            }
            else
            {
                var _offsetX = ((nfloat)printableRect.Width - _pageSize.Width) / 2;
                var _offsetY = ((nfloat)printableRect.Height - _pageSize.Height) / 2;
                // From here on, layout works at ten times the point coordinates, and this
                // rectangle is the label's centred position in that space.
                var _outRect = new SKRect(
                    (float)(_offsetX * 10),
                    (float)(_offsetY * 10),
                    (float)(_offsetX * 10 + _pageSize.Width * 10),
                    (float)(_offsetY * 10 + _pageSize.Height * 10));

                using (var _targetBitmap = new SKBitmap((int)_outRect.Width, (int)_outRect.Height))
                {
                    // Taking the larger ratio makes the bitmap cover the whole label and crops the
                    // overflow: a 1000x1000 bitmap into 2834x4251 scales by about 4.25 to
                    // 4251x4251, with left about -708, so the sides are cut.
                    float _scale = Math.Max((float)_targetBitmap.Width / _sourceBitmap.Width, (float)_targetBitmap.Height / _sourceBitmap.Height);
                    float _scaledBitmapWidth = _sourceBitmap.Width * _scale;
                    float _scaledBitmapHeight = _sourceBitmap.Height * _scale;
                    float _left = (_targetBitmap.Width - _scaledBitmapWidth) / 2;
                    float _top = (_targetBitmap.Height - _scaledBitmapHeight) / 2;
                    var _scaledBitmapRect = new SKRect(_left, _top, _left + _scaledBitmapWidth, _top + _scaledBitmapHeight);

                    using (var _canvas = new SKCanvas(_targetBitmap))
                    {
                        _canvas.Clear(SKColors.White);
                        _canvas.DrawBitmap(_sourceBitmap, _scaledBitmapRect);
                    }

                    // A white canvas the size of the printable area at ten times scale gets the
                    // label at its centred offset, and is then drawn back into printableRect.
                    using (var _sizedPageBitmap = new SKBitmap((int)(printableRect.Width * 10), (int)(printableRect.Height * 10)))
                    using (var _sizedPageCanvas = new SKCanvas(_sizedPageBitmap))
                    {
                        _sizedPageCanvas.Clear(SKColors.White);
                        _sizedPageCanvas.DrawBitmap(_targetBitmap, _outRect);

                        UIImage _uiImage;
                        using (var _skImage = SKImage.FromBitmap(_sizedPageBitmap))
                            _uiImage = ToUIImage(_skImage);

                        _uiImage.Draw(printableRect);
                        _uiImage.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Goes through PNG bytes and NSData to get a UIKit image; the caller disposes the result
        /// after drawing.
        /// </summary>
        private static UIImage ToUIImage(SKImage skImage)
        {
            using (var data = skImage.Encode(SKEncodedImageFormat.Png, 100))
            using (var imageData = Foundation.NSData.FromBytes(data.Data, (nuint)data.Size))
                return UIImage.LoadFromData(imageData);
        }
    }
}
