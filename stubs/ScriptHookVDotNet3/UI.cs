// Stand-in for ScriptHookVDotNet v3's GTA.UI: keeps what the mod posts and draws, so a host can show it.
using System.Collections.Generic;
using System.Drawing;

namespace GTA.UI
{
    public enum Font { ChaletLondon = 0 }

    public enum Alignment { Left = 1 }

    public static class Notification
    {
        public static List<string> Tickers { get; } = new List<string>();

        public static int PostTicker(string message, bool isImportant, bool cacheMessage = true)
        {
            Tickers.Add(message);
            return Tickers.Count;
        }
    }

    public sealed class TextElement
    {
        // What was drawn this frame
        public static List<TextElement> Drawn { get; } = new List<TextElement>();

        /// <summary>
        /// Unlike GTA.UI's TextElement, color, font, alignment, shadow and outline are dropped.
        /// </summary>
        public TextElement(string caption, PointF position, float scale, Color color, Font font, Alignment alignment, bool shadow, bool outline)
        {
            Caption = caption;
            Position = position;
            Scale = scale;
        }

        public string Caption { get; }
        public PointF Position { get; }
        public float Scale { get; }

        public void Draw() => Drawn.Add(this);
    }
}
