// Stand-in of SharpDX.DirectWrite: text formats that carry what the Direct2D stand-in records of a text.
namespace SharpDX.DirectWrite
{
    public enum FontWeight
    {
        Bold
    }

    public enum FontStyle
    {
        Normal
    }

    public enum TextAlignment
    {
        Leading,
        Trailing,
        Center
    }

    public enum ParagraphAlignment
    {
        Near,
        Center
    }

    public class Factory
    {
    }

    public class TextFormat : DisposeBase
    {
        public TextFormat(Factory factory, string fontFamilyName, float fontSize)
        {
            FontSize = fontSize;
        }

        /// <summary>
        /// Font family, weight and style are ignored here; DirectWrite uses them to choose the
        /// font.
        /// </summary>
        public TextFormat(Factory factory, string fontFamilyName, FontWeight fontWeight, FontStyle fontStyle, float fontSize)
        {
            FontSize = fontSize;
        }

        public float FontSize { get; }
        public TextAlignment TextAlignment { get; set; }
        public ParagraphAlignment ParagraphAlignment { get; set; }

        protected override void Dispose(bool disposing)
        {
        }
    }
}
