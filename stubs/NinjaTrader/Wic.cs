// Stand-in of SharpDX.WIC: reads a JPEG file's pixel size; the pixels themselves are never drawn here.
using System;
using System.IO;

namespace SharpDX.WIC
{
    public enum DecodeOptions
    {
        CacheOnLoad
    }

    public enum PixelFormat
    {
        Format32bppPBGRA
    }

    public class ImagingFactory : DisposeBase
    {
        protected override void Dispose(bool disposing)
        {
        }
    }

    public abstract class BitmapSource : DisposeBase
    {
        public Size2 Size { get; protected set; }

        protected override void Dispose(bool disposing)
        {
        }
    }

    public class BitmapFrameDecode : BitmapSource
    {
        internal BitmapFrameDecode(Size2 size)
        {
            Size = size;
        }
    }

    public class FormatConverter : BitmapSource
    {
        public FormatConverter(ImagingFactory factory)
        {
        }

        public void Initialize(BitmapSource source, PixelFormat format)
        {
            // Only the size carries over: the pixel format is ignored and no pixels are converted.
            Size = source.Size;
        }
    }

    public class BitmapDecoder : DisposeBase
    {
        private readonly Size2 size;

        // Walks the JPEG markers to the start of frame, which holds the height and width.
        public BitmapDecoder(ImagingFactory factory, string filename, DecodeOptions options)
        {
            var data = File.ReadAllBytes(filename);
            var isJpeg = data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8;
            var pos = 2;
            while (isJpeg && pos + 8 < data.Length && data[pos] == 0xFF)
            {
                var marker = data[pos + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    size = new Size2((data[pos + 7] << 8) | data[pos + 8], (data[pos + 5] << 8) | data[pos + 6]);
                    return;
                }
                pos += 2 + ((data[pos + 2] << 8) | data[pos + 3]);
            }
            // Anything that is not a JPEG is refused here, while WIC also decodes PNG, BMP and GIF
            // images.
            throw new NotSupportedException("Not a JPEG image: " + filename);
        }

        public BitmapFrameDecode GetFrame(int index)
        {
            return new BitmapFrameDecode(size);
        }

        protected override void Dispose(bool disposing)
        {
        }
    }
}
