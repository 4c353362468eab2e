// Stand-in for the audio library's spectrum drawing (Un4seen.Bass.Misc.Visuals).
// It decodes no audio, so every channel has a level of 0: each style draws its background and
// a flat line in its first colour at the bottom (the text style draws its text).
using System.Drawing;

namespace Un4seen.Bass.Misc
{
    public class Visuals
    {
        private Bitmap Flat(int width, int height, Color color1, Color background)
        {
            Bitmap bitmap = new Bitmap(System.Math.Max(width, 1), System.Math.Max(height, 1));
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(background);
                g.DrawLine(new Pen(color1), 0, bitmap.Height - 1, bitmap.Width, bitmap.Height - 1);
            }
            return bitmap;
        }

        public Bitmap CreateSpectrum(int channel, int width, int height, Color color1, Color color2, Color background, bool linear, bool fullSpectrum, bool highQuality)
        {
            return Flat(width, height, color1, background);
        }

        public Bitmap CreateSpectrumLine(int channel, int width, int height, Color color1, Color color2, Color background, int lineWidth, int distance, bool linear, bool fullSpectrum, bool highQuality)
        {
            return Flat(width, height, color1, background);
        }

        public Bitmap CreateSpectrumEllipse(int channel, int width, int height, Color color1, Color color2, Color background, int lineWidth, int distance, bool linear, bool fullSpectrum, bool highQuality)
        {
            return Flat(width, height, color1, background);
        }

        public Bitmap CreateSpectrumDot(int channel, int width, int height, Color color1, Color color2, Color background, int dotWidth, int distance, bool linear, bool fullSpectrum, bool highQuality)
        {
            return Flat(width, height, color1, background);
        }

        public Bitmap CreateSpectrumLinePeak(int channel, int width, int height, Color color1, Color color2, Color color3, Color background, int lineWidth, int peakWidth, int distance, int peakDelay, bool linear, bool fullSpectrum, bool highQuality)
        {
            return Flat(width, height, color1, background);
        }

        public Bitmap CreateSpectrumWave(int channel, int width, int height, Color color1, Color color2, Color background, int lineWidth, bool linear, bool fullSpectrum, bool highQuality)
        {
            return Flat(width, height, color1, background);
        }

        public Bitmap CreateSpectrumBean(int channel, int width, int height, Color color1, Color color2, Color background, int beanWidth, bool linear, bool fullSpectrum, bool highQuality)
        {
            return Flat(width, height, color1, background);
        }

        public Bitmap CreateSpectrumText(int channel, int width, int height, Color color1, Color color2, Color background, string text, bool linear, bool fullSpectrum, bool highQuality)
        {
            Bitmap bitmap = Flat(width, height, color1, background);
            using (Graphics g = Graphics.FromImage(bitmap))
                g.DrawString(text, SystemFonts.DefaultFont, new SolidBrush(color1), 0, 0);
            return bitmap;
        }

        public Bitmap CreateWaveForm(int channel, int width, int height, Color color1, Color color2, Color color3, Color background, int lineWidth, bool fullSpectrum, bool mono, bool highQuality)
        {
            return Flat(width, height, color1, background);
        }

        public bool CreateSpectrum3DVoicePrint(int channel, Graphics g, Rectangle clipRectangle, Color color1, Color color2, int pos, bool linear, bool fullSpectrum)
        {
            g.DrawLine(new Pen(color1), pos, clipRectangle.Bottom - 1, pos, clipRectangle.Bottom - 1);
            return true;
        }

        public float DetectFrequency(int channel, int freq1, int freq2, bool linear)
        {
            return 0f;
        }

        public void ClearPeaks()
        {
        }
    }
}
