/*
 * An HTTP handler that serves picture thumbnails. The "src" query value names the file, "rule"
 * gives the longest side in pixels with a default of 100, and "temp=1" reads from the temp folder
 * instead of the upload folder for the current database type. At rule 100, a cached copy under
 * Thumbs is sent when one exists, and most rendering paths at that size write such a copy; every
 * other size is rendered on each request. An empty, missing or out-of-folder name gets a
 * placeholder GIF.
 */
using System;
using System.Web;
using System.IO;
using System.Drawing;
using ImageQuantization;
using ims.web;
using System.Drawing.Imaging;

namespace ims.web {
	public class Thumb : IHttpHandler {

		#region IHttpHandler Members

		/// <summary>
		/// ASP.NET creates a new handler instance for each request rather than reusing one.
		/// </summary>
		public bool IsReusable {
			get { return false; }
		}

		public void ProcessRequest(HttpContext context) {
			HttpResponse Response = context.Response;
			int rule = 100;
			if (context.Request["rule"] != null)
				int.TryParse(context.Request["rule"], out rule);
			string pictname = context.Request["src"];
			if (string.IsNullOrEmpty(pictname)) {
				Response.ContentType = "image/gif";
				Response.TransmitFile(context.Server.MapPath("~/images/nopict.gif"));
				return;
			}
			string fileName = context.Server.MapPath("~/Thumbs/" + pictname);
			// Rejects names that resolve outside the Thumbs folder, such as names containing "..".
			if (!IsUnderFolder(fileName, context.Server.MapPath("~/Thumbs/"))) {
				Response.ContentType = "image/gif";
				Response.TransmitFile(context.Server.MapPath("~/images/nopict.gif"));
				return;
			}
			ImageFormat imgFormat;
			string _ext = Path.GetExtension(pictname).ToLower();
			switch (_ext) {
				case ".gif":
					imgFormat = ImageFormat.Gif; break;
				case ".png":
					imgFormat = ImageFormat.Png; break;
				case ".wmf": case ".emf":
					imgFormat = ImageFormat.Png;
					// The cache file's extension is changed to match the output format, so "a.bmp"
					// is cached as "a.jpg".
					fileName = Path.ChangeExtension(fileName, ".png"); break;
				default:
					imgFormat = ImageFormat.Jpeg;
					fileName = Path.ChangeExtension(fileName, ".jpg"); break;
			}
			Response.ContentType = ImageTool.getMimeType(imgFormat);
			bool fullsize = rule == 100;
			if (fullsize && File.Exists(fileName)) {
				Response.TransmitFile(fileName);	//读取事先做好的原尺寸图片
			} else {
				string sPictPath;
				string sPictFolder;
				if (context.Request["temp"] == "1") {
					sPictFolder = context.Server.MapPath("~/Temp/");
					sPictPath = context.Server.MapPath("~/Temp/" + pictname);
				} else {
					sPictFolder = context.Server.MapPath("~/UploadPicts/" + comm.Vars.DatabaseType.ToString() + "/");
					sPictPath = context.Server.MapPath("~/UploadPicts/" + comm.Vars.DatabaseType.ToString() + "/" + pictname);
				}
				if (IsUnderFolder(sPictPath, sPictFolder) && File.Exists(sPictPath)) {
					Bitmap myBitmap = new Bitmap(sPictPath);
					try {
						bool resized = false;
						if (myBitmap.Height > rule || myBitmap.Width > rule) {
							if (rule > 0) {
								double newWidth, newHeight;
								//如果宽大于高   
								if (myBitmap.Width > myBitmap.Height) {
									newWidth = rule;
									// Sizes by the longer side: an 800x600 source with rule 100
									// gives a width of 100 and a height of 100/800*600+0.5 = 75.5,
									// which is truncated to 75.
									newHeight = newWidth / myBitmap.Width * myBitmap.Height + 0.5;
								} else {
									newHeight = rule;
									newWidth = newHeight / myBitmap.Height * myBitmap.Width + 0.5;
								}
								//使用GetThumbnailImage方法返回真实图片的指定大小的缩略图.   
								Image newImage = myBitmap.GetThumbnailImage((int)newWidth, (int)newHeight, null, new IntPtr());
								myBitmap.Dispose();
								myBitmap = new Bitmap(newImage); //to reset resolution;
								newImage.Dispose();
								resized = true;
							}
						}

						// Unresized GIF and JPEG sources are streamed as decoded, without
						// quantizing and without writing the cache, while PNG falls through so the
						// cache still gets filled.
						if (!resized && (imgFormat == ImageFormat.Gif || imgFormat == ImageFormat.Jpeg)) {
							myBitmap.Save(Response.OutputStream, imgFormat);
							return;
						}

						if (imgFormat == ImageFormat.Gif) {
							OctreeQuantizer quantizer = new OctreeQuantizer(255, 8);
							using (Bitmap old = myBitmap) myBitmap = quantizer.Quantize(old);
							myBitmap.Save(Response.OutputStream, imgFormat);
							if (fullsize) {
								myBitmap.Save(fileName, imgFormat);
							}
						} else if (imgFormat == ImageFormat.Png) {
							// The PNG encoder needs a seekable stream, which the response output
							// stream is not, so the image is buffered in memory first.
							using (MemoryStream ms = new MemoryStream()) {
								myBitmap.Save(ms, imgFormat);
								ms.WriteTo(Response.OutputStream);
								if (fullsize) {
									myBitmap.Save(fileName, imgFormat);
								}
							}
						} else if (imgFormat == ImageFormat.Jpeg) {
							if (ImageTool.IsCMYK(myBitmap))
								myBitmap = ImageTool.ConvertCMYK(myBitmap);
							ImageCodecInfo codecInfo = ImageTool.getCodecInfo(imgFormat);
							System.Drawing.Imaging.EncoderParameters encoderParams = new System.Drawing.Imaging.EncoderParameters();
							// The parameter collection holds one slot by default, and it is filled
							// here with maximum JPEG quality.
							encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);
							myBitmap.Save(Response.OutputStream, codecInfo, encoderParams);
							if (fullsize) {	//原尺寸图片
								myBitmap.Save(fileName, codecInfo, encoderParams);
							}
						}
					} finally {
						myBitmap.Dispose();
					}
				} else {
					Response.ContentType = "image/gif";
					Response.TransmitFile(context.Server.MapPath("~/images/nopict.gif"));
				}
			}
		}

		private static bool IsUnderFolder(string path, string folder) {
			string fullPath = Path.GetFullPath(path);
			// Appending a separator to the root keeps a sibling folder such as "Thumbs2" from
			// matching the "Thumbs" prefix, and the comparison ignores case.
			string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}
		#endregion
	}
}
