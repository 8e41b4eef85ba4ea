/*
 * Turns an HTML string into a downloadable file whose format is picked from the extension of the
 * requested file name. The converter library renders PDF and image output, while .doc and .htm
 * send the HTML text itself as UTF-8. DownloadAs builds the bytes, writes them to the current HTTP
 * response as an attachment and ends that response, so it must run inside a request. The file name
 * in the header is percent-encoded for user agents containing "msie".
 */
using System;
using System.Linq;
using System.Web;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;
using Winnovative.WnvHtmlConvert;
using System.IO;
using System.Drawing.Printing;
using System.Data;
using System.Text;

namespace ims.web {
	/// <summary>
	/// Holds one HTML document plus the page width and PDF text option, and each DownloadAs call
	/// renders it afresh.
	/// </summary>
	public class HtmlConverter {
		private string html;
		bool pdfSelectable;
		int pageWidth;

		/// <summary>
		/// HtmlConverter
		/// </summary>
		/// <param name="strHtml">html内容（html字符串）</param>
		/// <param name="selectableInPdf">PDF中的文字是否可选</param>
		/// <param name="width">文档宽度（也可理解为在多宽度的页面上转换）</param>
		public HtmlConverter(string strHtml,bool selectableInPdf, int width) {
			html = strHtml;
			// Used as the rendering width for PDF and image output, and above 1024 it also
			// switches PDF pages to landscape.
			pageWidth = width;
			pdfSelectable = selectableInPdf;
		}

		#region Create file

		/// <summary>
		/// 创建PDF文件
		/// </summary>
		private Byte[] CreatPdf() {
			PdfConverter pdfConverter = GetPdfConverter();

			pdfConverter.PageWidth = pageWidth;
			// Overrides the portrait default set in GetPdfConverter; for example a width of 1200
			// gives landscape, while 1024 stays portrait.
			if (pageWidth > 1024)
				pdfConverter.PdfDocumentOptions.PdfPageOrientation = PDFPageOrientation.Landscape;
			pdfConverter.PdfDocumentOptions.GenerateSelectablePdf = pdfSelectable;

			return pdfConverter.GetPdfBytesFromHtmlString(html);
		}

		/// <summary>
		/// 获取PDF转换器实例
		/// </summary>
		private PdfConverter GetPdfConverter() {
			// Shared defaults are A4 portrait, fixed margins, no header, no footer text and no
			// scripts. CreatPdf then sets width, orientation and selectable text on top of them.
			PdfConverter pdfConverter = new PdfConverter();
			//设置纸张的大小为 A4，方向是纵向
			//不然会转换后的PDF文档大小合HTML文档大小完全一致，导致画面被截取
			pdfConverter.PdfDocumentOptions.PdfPageSize = PdfPageSize.A4;
			//设置压缩比
			pdfConverter.PdfDocumentOptions.PdfCompressionLevel = PdfCompressionLevel.Normal;
			//设置纸张方向
			pdfConverter.PdfDocumentOptions.PdfPageOrientation = PDFPageOrientation.Portrait;
			//设置PDF标准子集
			pdfConverter.PdfStandardSubset = PdfStandardSubset.Full;
			//是否显示页眉
			pdfConverter.PdfDocumentOptions.ShowHeader = false;
			//是否显示页脚
			pdfConverter.PdfDocumentOptions.ShowFooter = false;

			//文档边界
			pdfConverter.PdfDocumentOptions.LeftMargin = 14;
			pdfConverter.PdfDocumentOptions.RightMargin = 10;
			pdfConverter.PdfDocumentOptions.TopMargin = 10;
			pdfConverter.PdfDocumentOptions.BottomMargin = 10;

			//活动链接可使用
			pdfConverter.PdfDocumentOptions.LiveUrlsEnabled = true;
			//自动适应PDF页面大小
			pdfConverter.PdfDocumentOptions.AutoSizePdfPage = true;
			//PDF中嵌入字体可以实现搜索
			pdfConverter.PdfDocumentOptions.EmbedFonts = true;
			//关闭图像压缩（去掉此行会导致PDF中的图片变得模煳，以及文字的选中状态显示不正确）
			pdfConverter.PdfDocumentOptions.JpegCompressionEnabled = false;
			//禁用脚本
			pdfConverter.ScriptsEnabled = pdfConverter.ScriptsEnabledInImage = false;
			//避免图片断页
			pdfConverter.AvoidImageBreak = true;
			//是否显示页眉分隔线
			pdfConverter.PdfHeaderOptions.DrawHeaderLine = false;
			//去掉页脚文字
			pdfConverter.PdfFooterOptions.FooterText = "";
			//页脚区域的颜色
			pdfConverter.PdfFooterOptions.FooterTextColor = Color.Brown;
			//是否显示页脚分隔线
			pdfConverter.PdfFooterOptions.DrawFooterLine = false;
			//去掉页码显示
			pdfConverter.PdfFooterOptions.PageNumberText = "";
			//显示页码
			pdfConverter.PdfFooterOptions.ShowPageNumber = true;
			// 设置PDF内容的书签选项
			pdfConverter.PdfBookmarkOptions.TagNames = new string[] { "h1", "h2" };

			return pdfConverter;
		}

		/// <summary>
		/// 创建Word文件
		/// </summary>
		private Byte[] CreatDoc() {
			// No conversion takes place here: the same UTF-8 bytes serve both the .doc and the
			// .htm download, which differ only in media type.
			return System.Text.Encoding.UTF8.GetBytes(html);
		}

		/// <summary>
		/// 创建图像文件
		/// </summary>
		private Byte[] CreatImage(ImageFormat imgFormat) {
			ImgConverter converter = new ImgConverter();
			converter.LicenseKey = "YOUR-LICENSE-KEY"; //(请访问官网获取)
			// 禁用脚本
			converter.ScriptsEnabled = false;
			converter.PageWidth = pageWidth;
			// Scripts are off and the width matches the PDF path, and the image format comes from
			// the extension mapping in DownloadAs.
			return converter.GetImageBytesFromHtmlString(html, imgFormat);
		}
		#endregion

		#region 下载文件
		/// <summary>
		/// 将转换后的格式文件下载到客户端
		/// </summary>
		/// <param name="fileName">要下载的文件名</param>
		public void DownloadAs(string fileName) {
			Byte[] outBuffer;
			string mediaType = "application/octet-stream";
			// An extension outside the listed cases, including no extension at all, falls into the
			// image branch and ends as JPEG.
			string _ext = Path.GetExtension(fileName).ToLower();
			switch (_ext) {
				case ".pdf":
					outBuffer = CreatPdf();
					mediaType = "binary/octet-stream"; break;
				case ".doc":
					outBuffer = CreatDoc();
					mediaType = "application/ms-word"; break;
				case ".htm":
					outBuffer = CreatDoc();
					mediaType = "text/html"; break;
				default:
					ImageFormat format;
					switch (_ext) {
						case ".gif":
							format = ImageFormat.Gif; break;
						case ".jpg":
						case ".jpeg":
							format = ImageFormat.Jpeg; break;
						case ".png":
							format = ImageFormat.Png; break;
						case ".bmp":
							format = ImageFormat.Bmp; break;
						default:
							format = ImageFormat.Jpeg; break;
					}
					outBuffer = CreatImage(format); break;
			}

			HttpResponse Response = HttpContext.Current.Response;
			Response.Clear();
			Response.AddHeader("Content-Type", mediaType);
			// The size parameter carries the byte count of the generated buffer.
			Response.AddHeader("Content-Disposition", "attachment; filename=" + ProcessFileName(fileName) + "; size=" + outBuffer.Length.ToString());
			Response.BinaryWrite(outBuffer);
			Response.Flush();
			// Response.End stops the rest of the request, so nothing the caller places after this
			// call runs.
			Response.End();
		}

		private string ProcessFileName(string fileName) {
			// A missing user agent is treated as empty, so it takes the non-encoding branch, which
			// only swaps every ASCII space for a full-width space.
			if ((HttpContext.Current.Request.UserAgent ?? "").ToLower().Contains("msie")) {
				return ToHexString(fileName);
			} else {
				return fileName.Replace(" ", "　");
			}
		}

		/// <summary>
		/// Percent-encodes a string in UTF-8, character by character, leaving ASCII letters, digits
		/// and the reserved set unchanged; for example "a b.pdf" becomes "a%20b.pdf".
		/// </summary>
		public static string ToHexString(string s) {
			char[] chars = s.ToCharArray();
			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < chars.Length; i++) {
				if (NeedToEncode(chars[i])) {
					builder.Append(ToHexString(chars[i]));
				} else {
					builder.Append(chars[i]);
				}
			}
			return builder.ToString();
		}
		private static bool NeedToEncode(char chr) {
			string sReserved = "$-_.+!*'(),@=&";
			// Every non-ASCII character is encoded, and among ASCII characters only letters,
			// digits and the listed punctuation stay literal.
			if (chr > 127) {
				return true;
			}

			if (Char.IsLetterOrDigit(chr) || sReserved.IndexOf(chr) >= 0) {
				return false;
			}
			return true;
		}

		private static string ToHexString(char chr) {
			UTF8Encoding utf8 = new UTF8Encoding();
			byte[] encodedBytes = utf8.GetBytes(chr.ToString());
			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < encodedBytes.Length; i++) {
				// Each byte is written as lowercase hexadecimal after a percent sign, so a
				// three-byte UTF-8 character produces three percent groups.
				builder.AppendFormat("%{0}", Convert.ToString(encodedBytes[i], 16));
			}
			return builder.ToString();
		}
		#endregion
	}
}
