// Stand-in for the octree GIF quantizer sample the web code was written against, which is not
// served as a package. It keeps the sample's constructor and Quantize call and hands the work on to
// SixLabors.ImageSharp's octree quantizer, returning an 8-bit paletted System.Drawing bitmap.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing.Processors.Quantization;
using ImageSharpImage = SixLabors.ImageSharp.Image;

namespace ImageQuantization {
	public class OctreeQuantizer {
		private readonly int maxColors;

		/// <summary>
		/// maxColorBits is the sample's octree depth; ImageSharp's octree always uses all eight bits.
		/// </summary>
		public OctreeQuantizer(int maxColors, int maxColorBits) {
			this.maxColors = maxColors;
		}

		/// <summary>
		/// Returns a new Format8bppIndexed bitmap of at most maxColors palette entries.
		/// </summary>
		public Bitmap Quantize(Image source) {
			using (var png = new MemoryStream()) {
				source.Save(png, ImageFormat.Png);
				png.Position = 0;
				using (var image = ImageSharpImage.Load<Rgba32>(png))
				using (var quantizer = new SixLabors.ImageSharp.Processing.Processors.Quantization.OctreeQuantizer(
					new QuantizerOptions { MaxColors = maxColors, Dither = null })
					.CreatePixelSpecificQuantizer<Rgba32>(SixLabors.ImageSharp.Configuration.Default))
				using (var indexed = quantizer.BuildPaletteAndQuantizeFrame(image.Frames.RootFrame, new SixLabors.ImageSharp.Rectangle(0, 0, image.Width, image.Height))) {
					var result = new Bitmap(indexed.Width, indexed.Height, PixelFormat.Format8bppIndexed);
					ColorPalette palette = result.Palette;
					var colors = indexed.Palette.Span;
					for (int i = 0; i < colors.Length && i < palette.Entries.Length; i++)
						palette.Entries[i] = Color.FromArgb(colors[i].A, colors[i].R, colors[i].G, colors[i].B);
					result.Palette = palette;

					BitmapData data = result.LockBits(new Rectangle(0, 0, result.Width, result.Height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
					try {
						for (int y = 0; y < indexed.Height; y++)
							Marshal.Copy(indexed.DangerousGetRowSpan(y).ToArray(), 0, data.Scan0 + y * data.Stride, indexed.Width);
					} finally {
						result.UnlockBits(data);
					}
					return result;
				}
			}
		}
	}
}
