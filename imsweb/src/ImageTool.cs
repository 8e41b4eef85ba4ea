/*
 * Saves uploaded images to disk and re-encodes them only when needed. The target extension picks
 * the format, CMYK JPEGs are redrawn as RGB, and oversized images are scaled to fit a bounding
 * box. Further helpers map formats to MIME types and encoders and read the pixel-format flags that
 * the CMYK test uses.
 */
using System;
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ImageQuantization;

namespace ims.web {
	public static class ImageTool {
		/// <summary>   
		/// 保存并缩略上传的图片   
		/// </summary>   
		/// <remarks>   
		/// 主要为从Word,Excel等源文档直接复制并粘贴到HTML编辑器中的图片提供转换支持   
		/// </remarks>   
		public static string SavePostedImage(HttpPostedFile postedFile, string destFileName, int maxHeight, int maxWidth) {
			Bitmap outBmp;
			try {
				// Any failure to decode the upload stream surfaces as one generic exception with a
				// fixed message.
				outBmp = new Bitmap(postedFile.InputStream);
			} catch {
				throw new Exception("无效的图片文件，或不支持的图片格式！");
			}
			//图片格式
			ImageFormat imgFormat;
			// Set whenever the saved bytes must differ from the upload: after a changed extension,
			// a CMYK conversion or a resize.
			bool needresave = false;	//文件名是否需要改变或是否需要重新编码
			switch (Path.GetExtension(destFileName).ToLower()) {
				case ".jpg":
				case ".jpeg":
					imgFormat = ImageFormat.Jpeg; break;
				case ".gif":
					imgFormat = ImageFormat.Gif; break;
				case ".png":
					imgFormat = ImageFormat.Png; break;
				case ".wmf": case ".emf":
					imgFormat = ImageFormat.Png;
					destFileName = Path.ChangeExtension(destFileName, ".png");
					needresave = true;
					break;
				// Unknown extensions are saved as JPEG with ".jpg" on the destination name, just
				// as metafiles become ".png".
				default:
					imgFormat = ImageFormat.Jpeg;
					destFileName = Path.ChangeExtension(destFileName, ".jpg");
					needresave = true;
					break;
			}
			//处理CMYK模式jpg
			if (imgFormat == ImageFormat.Jpeg && IsCMYK(outBmp)) {
				outBmp = ConvertCMYK(outBmp);
				needresave = true;
			}
			if (outBmp.Height > maxHeight || outBmp.Width > maxWidth) {
				// Scaling uses the smaller of the two ratios, so both limits hold and the aspect
				// ratio is kept; for example, a 1200x800 image with limits of 600x600 gives rates
				// of 0.75 and 0.5 and so becomes 600x400. A zero or negative limit turns resizing
				// off.
				if (maxHeight > 0 && maxWidth > 0) {
					double hRate = Convert.ToDouble(maxHeight) / Convert.ToDouble(outBmp.Height);
					double wRate = Convert.ToDouble(maxWidth) / Convert.ToDouble(outBmp.Width);
					double rate = hRate > wRate ? wRate : hRate;
					int outHeight = Convert.ToInt32(outBmp.Height * rate);
					int outWidth = Convert.ToInt32(outBmp.Width * rate);
					// The using block disposes the previous bitmap once the resized copy has been
					// made from it.
					using (Bitmap old = outBmp) outBmp = new Bitmap(old, outWidth, outHeight);
					needresave = true;
				}
			}

			if (needresave) {
				// GIF output is reduced to a palette by the octree quantizer before saving.
				if (imgFormat == ImageFormat.Gif) {
					var quantizer = new OctreeQuantizer(255, 8);
					using (Bitmap old = outBmp) outBmp = quantizer.Quantize(old);
				}
				outBmp.Save(destFileName, imgFormat);
			} else
				postedFile.SaveAs(destFileName);	//没任何修改直接保存
			outBmp.Dispose();
			postedFile.InputStream.Close();
			// Returns only the file name, which may carry a changed extension, so callers need
			// this value rather than the name they passed in.
			return Path.GetFileName(destFileName);
		}

		public static ImageCodecInfo getCodecInfo(System.Drawing.Imaging.ImageFormat imgFormat) {
			string mimeType = getMimeType(imgFormat);
			ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
			// Falls back to the first installed encoder when no MIME type matches, and when
			// several match, the last one wins.
			ImageCodecInfo myImageCodecInfo = encoders[0];
			foreach (ImageCodecInfo item in encoders) {
				if (item.MimeType.ToLower() == mimeType) {
					myImageCodecInfo = item;
				}
			}
			return myImageCodecInfo;
		}

		public static string getMimeType(System.Drawing.Imaging.ImageFormat imgFormat) {
			return imgFormat == ImageFormat.Bmp ? "image/bmp"
				: (imgFormat == ImageFormat.Gif ? "image/gif"
				: (imgFormat == ImageFormat.Jpeg ? "image/jpeg"
				: (imgFormat == ImageFormat.Png ? "image/png"
				: (imgFormat == ImageFormat.Tiff ? "image/tiff"
				: "image/jpeg"))));
		}

		public static string GetImageFlags(Image img) {
			// Round-trips the flag bits through ImageFlags, so the result is a comma-separated
			// list of flag names that IsCMYK can search.
			var enums = (ImageFlags)Enum.Parse(typeof(ImageFlags), img.Flags.ToString());
			return enums.ToString();
		}

		//判断是否为CMYK模式   
		public static bool IsCMYK(Image img) {
			if (GetImageFlags(img).IndexOf("Ycck") > -1 | GetImageFlags(img).IndexOf("Cmyk") > -1)
				return true;
			else
				return false;
		}

		//CMYK转换为RGB   
		public static Bitmap ConvertCMYK(Bitmap bmp) {
			// The input bitmap is disposed below, so callers must use only the returned 24-bit RGB
			// copy.
			var outBitmap = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb);
			//获取图片对象   
			using (Graphics g = Graphics.FromImage(outBitmap)) {
				g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				//还可以参考System.Drawing.Drawing2D类的一些定义   
				var destRectangle = new Rectangle(0, 0, bmp.Width, bmp.Height);
				//绘图   
				g.DrawImage(bmp, destRectangle);
			}
			//释放资源   
			bmp.Dispose();
			//返回转化结果   
			return outBitmap;
		}
	}
}
