// Stand-in for the commercial Winnovative HTML-to-PDF/image converter, which cannot be had here.
// It holds only the members that HtmlConverter calls. PdfConverter hands the HTML on to
// HtmlRenderer.PdfSharp and honours page size, orientation, margins and width. ImgConverter is a
// plain stand-in for a browser renderer: it draws the page's text on a bitmap of PageWidth.
// LicenseKey is kept and never checked.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using PdfSharp.Fonts;
using TheArtOfDev.HtmlRenderer.PdfSharp;

namespace Winnovative.WnvHtmlConvert {
	public enum PdfPageSize { A4 }
	public enum PDFPageOrientation { Portrait, Landscape }
	public enum PdfCompressionLevel { Normal }
	public enum PdfStandardSubset { Full }

	public class PdfDocumentOptions {
		public PdfPageSize PdfPageSize { get; set; }
		public PdfCompressionLevel PdfCompressionLevel { get; set; }
		public PDFPageOrientation PdfPageOrientation { get; set; }
		public bool ShowHeader { get; set; }
		public bool ShowFooter { get; set; }
		public int LeftMargin { get; set; }
		public int RightMargin { get; set; }
		public int TopMargin { get; set; }
		public int BottomMargin { get; set; }
		public bool LiveUrlsEnabled { get; set; }
		public bool AutoSizePdfPage { get; set; }
		public bool EmbedFonts { get; set; }
		public bool JpegCompressionEnabled { get; set; }
		public bool GenerateSelectablePdf { get; set; }
	}

	public class PdfHeaderOptions {
		public bool DrawHeaderLine { get; set; }
	}

	public class PdfFooterOptions {
		public string FooterText { get; set; }
		public Color FooterTextColor { get; set; }
		public bool DrawFooterLine { get; set; }
		public string PageNumberText { get; set; }
		public bool ShowPageNumber { get; set; }
	}

	public class PdfBookmarkOptions {
		public string[] TagNames { get; set; }
	}

	public class PdfConverter {
		public int PageWidth { get; set; }
		public PdfStandardSubset PdfStandardSubset { get; set; }
		public bool ScriptsEnabled { get; set; }
		public bool ScriptsEnabledInImage { get; set; }
		public bool AvoidImageBreak { get; set; }
		public PdfDocumentOptions PdfDocumentOptions { get; private set; }
		public PdfHeaderOptions PdfHeaderOptions { get; private set; }
		public PdfFooterOptions PdfFooterOptions { get; private set; }
		public PdfBookmarkOptions PdfBookmarkOptions { get; private set; }

		public PdfConverter() {
			PdfDocumentOptions = new PdfDocumentOptions();
			PdfHeaderOptions = new PdfHeaderOptions();
			PdfFooterOptions = new PdfFooterOptions();
			PdfBookmarkOptions = new PdfBookmarkOptions();
		}

		/// <summary>
		/// Only the orientation, the margins, PageWidth and AutoSizePdfPage affect the output of
		/// this stub. The header, footer, page-number, bookmark, script, compression,
		/// font-embedding and selectable-text settings are never read, whereas Winnovative applies
		/// them to the PDF it makes.
		/// </summary>
		public byte[] GetPdfBytesFromHtmlString(string html) {
			DebianFontResolver.Install();
			var options = PdfDocumentOptions;
			var config = new PdfGenerateConfig();
			// The page size is always A4 here, whatever PdfDocumentOptions.PdfPageSize holds,
			// since that option is never read.
			config.PageSize = PdfSharp.PageSize.A4;
			config.PageOrientation = options.PdfPageOrientation == PDFPageOrientation.Landscape
				? PdfSharp.PageOrientation.Landscape : PdfSharp.PageOrientation.Portrait;
			config.MarginLeft = options.LeftMargin;
			config.MarginRight = options.RightMargin;
			config.MarginTop = options.TopMargin;
			config.MarginBottom = options.BottomMargin;
			// The page is laid out at PageWidth pixels (0.75 point each); a wider page than A4 gets a
			// page as wide as it when AutoSizePdfPage is on.
			if (PageWidth > 0) {
				html = "<div style='width:" + PageWidth + "px'>" + html + "</div>";
				double width = PageWidth * 0.75 + options.LeftMargin + options.RightMargin;
				var a4 = PdfSharp.PageSizeConverter.ToSize(PdfSharp.PageSize.A4);
				bool landscape = config.PageOrientation == PdfSharp.PageOrientation.Landscape;
				double pageWidth = landscape ? a4.Height : a4.Width, pageHeight = landscape ? a4.Width : a4.Height;
				if (options.AutoSizePdfPage && width > pageWidth) {
					config.PageSize = PdfSharp.PageSize.Undefined;
					config.PageOrientation = PdfSharp.PageOrientation.Portrait;
					config.ManualPageSize = new PdfSharp.Drawing.XSize(width, pageHeight * width / pageWidth);
				}
			}
			using (var doc = PdfGenerator.GeneratePdf(DebianFontResolver.MarkCjkRuns(html), config))
			using (var ms = new MemoryStream()) {
				doc.Save(ms, false);
				return ms.ToArray();
			}
		}
	}

	public class ImgConverter {
		public string LicenseKey { get; set; }
		public bool ScriptsEnabled { get; set; }
		public int PageWidth { get; set; }

		/// <summary>
		/// ScriptsEnabled is never read in this stub. Script and style blocks are dropped rather
		/// than run, and images, colours and markup layout are lost, unlike the real converter,
		/// which renders the page as a browser would.
		/// </summary>
		public byte[] GetImageBytesFromHtmlString(string html, ImageFormat format) {
			string text = Regex.Replace(html ?? "", @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			text = Regex.Replace(text, @"<br\s*/?>|</(p|div|tr|h\d|li)>", "\n", RegexOptions.IgnoreCase);
			text = HttpUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")).Trim();
			int width = PageWidth > 0 ? PageWidth : 1024;
			using (var font = new Font(FontFamily.GenericSansSerif, 10.5f))
			using (var measure = Graphics.FromImage(new Bitmap(1, 1))) {
				var layout = new SizeF(width - 20, 100000);
				SizeF size = measure.MeasureString(text, font, layout);
				using (var bmp = new Bitmap(width, Math.Max(1, (int)Math.Ceiling(size.Height) + 20)))
				using (var g = Graphics.FromImage(bmp))
				using (var ms = new MemoryStream()) {
					g.Clear(Color.White);
					g.DrawString(text, font, Brushes.Black, new RectangleF(new PointF(10, 10), layout));
					bmp.Save(ms, format);
					return ms.ToArray();
				}
			}
		}
	}

	/// <summary>
	/// PdfSharp's own font lookup asks Windows under Mono, so fonts are read from Debian's font
	/// packages: DejaVu Sans for Latin text, Droid Sans Fallback for the CJK runs.
	/// </summary>
	internal class DebianFontResolver : IFontResolver {
		const string Fallback = "Droid Sans Fallback";
		const string FontDir = "/usr/share/fonts/truetype/";

		internal static void Install() {
			if (!(GlobalFontSettings.FontResolver is DebianFontResolver))
				GlobalFontSettings.FontResolver = new DebianFontResolver();
		}

		internal static string MarkCjkRuns(string html) {
			return Regex.Replace(html, @"(?<=^|>)[^<]+", text => Regex.Replace(text.Value,
				@"[\u2E80-\u9FFF\uF900-\uFAFF\uFE30-\uFE4F\uFF00-\uFFEF]+",
				m => "<span style=\"font-family:'" + Fallback + "'\">" + m.Value + "</span>"));
		}

		public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) {
			if (familyName == Fallback)
				return new FontResolverInfo("droid/DroidSansFallbackFull.ttf");
			string face = "dejavu/DejaVuSans" + (isBold || isItalic ? "-" : "") + (isBold ? "Bold" : "") + (isItalic ? "Oblique" : "") + ".ttf";
			return new FontResolverInfo(face);
		}

		public byte[] GetFont(string faceName) {
			return File.ReadAllBytes(FontDir + faceName);
		}
	}
}
