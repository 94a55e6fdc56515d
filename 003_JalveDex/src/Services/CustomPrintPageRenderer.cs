/*
 * Prints one label image on a single page. The constructor stores the bitmap and the label size in
 * whole centimetres. DrawPage swaps width and height for a landscape printable area and converts
 * the size to points. It then either draws the bitmap centred at its pixel size, or scales it to
 * fill a label-sized area via SkiaSharp and draws the result across the printable area. The bitmap
 * and the last converted image are disposed with the renderer.
 */
using SkiaSharp;
using UIKit;

namespace JalveDex.Services
{
    public class CustomPrintPageRenderer : UIPrintPageRenderer
    {
        /// <summary>
        /// Owned by the renderer once passed in; Dispose frees it, so the caller must not use it
        /// afterwards.
        /// </summary>
        private SKBitmap _sourceBitmap;
        /// <summary>
        /// Holds the image from the unscaled path between calls so the next call or Dispose can
        /// release it.
        /// </summary>
        private UIImage _uIImage;
        private int _heightInCM;
        private int _widthInCM;
        private float _aspectRatio = 1.0f;

        public CustomPrintPageRenderer(float aspectRatio, SKBitmap sourceBitmap, int widthInCM, int heightInCM)
        {
            _aspectRatio = aspectRatio;
            _sourceBitmap = sourceBitmap;
            _heightInCM = heightInCM;
            _widthInCM = widthInCM;

        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose of any managed resources
                _uIImage?.Dispose();
                _uIImage = null;

                _sourceBitmap?.Dispose();
                _sourceBitmap = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// pageIndex is not used, since NumberOfPages is always 1.
        /// </summary>
        public override void DrawPage(nint pageIndex, CoreGraphics.CGRect printableRect)
        {
            var _isLandscape = printableRect.Width > printableRect.Height;
            var _pageWidthInCm = _widthInCM;
            var _pageHeightInCm = _heightInCM;

            if (_isLandscape)
            {
                var _temps = _pageWidthInCm;
                _pageWidthInCm = _pageHeightInCm;
                _pageHeightInCm = _temps;
            }


            // Convert cm to points (72 per inch)
            var _pageSize = new CoreGraphics.CGSize(_pageWidthInCm * 28.3465, _pageHeightInCm * 28.3465);

            // The bitmap prints unscaled only when both label axes, multiplied by 1.333, exceed
            // its pixel size; otherwise it is resized to fill the label.
            var _wantSmaller = _pageSize.Width * 1.333 > _sourceBitmap.Width && _pageSize.Height * 1.333 > _sourceBitmap.Height;

            if (_wantSmaller)
            {
                var _offsetX = ((nfloat)printableRect.Width - _sourceBitmap.Width) / 2 + printableRect.X;
                var _offsetY = ((nfloat)printableRect.Height - _sourceBitmap.Height) / 2 + printableRect.Y;

                // Releases the image from an earlier call before replacing it.
                _uIImage?.Dispose();
                using (var _skImage = SKImage.FromBitmap(_sourceBitmap))
                {
                    _uIImage = ToUIImage(_skImage);
                }


                // Define the rectangle to print the bitmap
                var _rectToPrint = new CoreGraphics.CGRect
                {
                    X = _offsetX,
                    Y = _offsetY,
                    Width = _sourceBitmap.Width,
                    Height = _sourceBitmap.Height
                };

                _uIImage.Draw(_rectToPrint);
            }
            else
            {
                // Offsets centre the label in the printable area: for a 500x700 area and a 10x15
                // cm label (about 283.5x425.2 points), they are about 108.3 and 137.4.
                var _offsetX = ((nfloat)printableRect.Width - _pageSize.Width) / 2;
                var _offsetY = ((nfloat)printableRect.Height - _pageSize.Height) / 2;

                // Working coordinates are ten times the point values, so the example label spans
                // about 1082.7 to 3917.3 horizontally and 1374.0 to 5626.0 vertically.
                var _outRect = new SKRect(
                    (float)(_offsetX * 10),
                    (float)(_offsetY * 10),
                    (float)(_offsetX * 10 + _pageSize.Width * 10),
                    (float)(_offsetY * 10 + _pageSize.Height * 10)
                );

                // Label-sized bitmap at ten times scale, about 2834x4251 pixels in the example.
                using (var _targetBitmap = new SKBitmap((int)_outRect.Width, (int)_outRect.Height))
                {
                    // The larger of the two ratios covers the whole label, centring the bitmap and
                    // cutting off whatever extends past either edge.
                    float _scale = Math.Max((float)_targetBitmap.Width / _sourceBitmap.Width, (float)_targetBitmap.Height / _sourceBitmap.Height);

                    float _scaledBitmapWidth = _sourceBitmap.Width * _scale;
                    float _scaledBitmapHeight = _sourceBitmap.Height * _scale;

                    float _left = (_targetBitmap.Width - _scaledBitmapWidth) / 2;
                    float _top = (_targetBitmap.Height - _scaledBitmapHeight) / 2;

                    var _scaledBitmapRect = new SKRect(_left, _top, _left + _scaledBitmapWidth, _top + _scaledBitmapHeight);

                    using (var _canvas = new SKCanvas(_targetBitmap))
                    {

                        _canvas.Clear(SKColors.White);
                        _canvas.DrawBitmap(_sourceBitmap, _scaledBitmapRect, null);
                    }

                    // Get image from page Area
                    using (var _sizedPageBitmap = new SKBitmap((int)(printableRect.Width * 10), (int)(printableRect.Height * 10)))
                    {
                        // Page-sized canvas at ten times scale, with the label pasted at its
                        // centred offset and white margins around it.
                        using (var _sizedPageCanvas = new SKCanvas(_sizedPageBitmap))
                        {
                            _sizedPageCanvas.Clear(SKColors.White);
                            _sizedPageCanvas.DrawBitmap(_targetBitmap, _outRect, null);

                        }
                        using (var _skImage = SKImage.FromBitmap(_sizedPageBitmap))
                        {
                            var _pageImage = ToUIImage(_skImage);

                            // Drawing into printableRect scales the ten-times bitmap back down to
                            // the printable area.
                            _pageImage.Draw(printableRect);

                            _pageImage.Dispose();
                        }
                    }
                }
            }

        }
        /// <summary>
        /// PNG round trip into a UIKit image; the caller disposes the result.
        /// </summary>
        public static UIImage ToUIImage(SKImage skImage)
        {
            using (var data = skImage.Encode(SKEncodedImageFormat.Png, 100))
            {
                using (var imageData = Foundation.NSData.FromBytes(data.Data, (nuint)data.Size))
                {
                    return UIImage.LoadFromData(imageData);
                }
            }
        }

        public override nint NumberOfPages => 1;
    }
}
