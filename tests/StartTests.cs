/*
 * Exercises the thumbnail handler, the refusal of direct requests for uploaded files, and the
 * saving of default user values. The thumbnail test writes two source images into the upload
 * picture folder. It then requests Thumb.ashx with src and rule query values and decodes each
 * response body as a bitmap, checking scaling, the disk cache, indexed GIF output and the
 * placeholder image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web;
using ims.BLL;
using Db = ims.DAL.Db;
using ims.Model;
using ims.web;
using Xunit;

/// <summary>The store, the site's handlers and the saved environment variables.</summary>
public class StartTests
{
    [Fact]
    public void ThumbScalesCachesQuantizesAndFallsBackToThePlaceholder()
    {
        Web.Run(null, () =>
        {
            string pics = HttpContext.Current.Server.MapPath("~/UploadPicts/SQLite/");
            using (Bitmap b = new Bitmap(800, 600))
                b.Save(pics + "t.jpg", ImageFormat.Jpeg);
            using (Bitmap b = new Bitmap(300, 400))
            {
                for (int x = 0; x < 300; x++)
                    b.SetPixel(x, x, Color.FromArgb(x % 256, 255 - x % 256, 90));
                b.Save(pics + "t.gif", ImageFormat.Gif);
            }
            Func<string, Response> thumb = q =>
            {
                Http.Request("Thumb.ashx?" + q);
                return Http.Send(() => new Thumb().ProcessRequest(HttpContext.Current));
            };
            Func<Response, Bitmap> image = r => new Bitmap(new MemoryStream(r.Body));

            // An 800x600 source at rule 200 comes back as 200x150: the longer side becomes the
            // rule and the other side keeps the 4:3 ratio.
            Response scaled = thumb("src=t.jpg&rule=200");
            Assert.Equal("image/jpeg", scaled.Header("Content-Type"));
            Assert.Equal(new Size(200, 150), image(scaled).Size);

            // A second rule for the same source still scales, giving 100x75. It also leaves a file
            // under ~/Thumbs named after the source, and the third identical request must return
            // exactly that file's bytes.
            Response cached = thumb("src=t.jpg&rule=100");
            Assert.Equal(new Size(100, 75), image(cached).Size);
            string cacheFile = HttpContext.Current.Server.MapPath("~/Thumbs/t.jpg");
            Assert.True(File.Exists(cacheFile));
            Assert.Equal(File.ReadAllBytes(cacheFile), thumb("src=t.jpg&rule=100").Body);

            // Here the taller side governs: at rule 50, the 300x400 source becomes 50 high and
            // 300*50/400 = 37.5 wide, which comes back as 38.
            Bitmap gif = image(thumb("src=t.gif&rule=50"));
            Assert.Equal(new Size(38, 50), gif.Size);
            Assert.Equal(PixelFormat.Format8bppIndexed, gif.PixelFormat);

            byte[] placeholder = File.ReadAllBytes(HttpContext.Current.Server.MapPath("~/images/nopict.gif"));
            // An empty name, a missing file and a path leading out of the picture folder all
            // return the bytes of images/nopict.gif.
            foreach (string q in new[] { "src=", "src=missing.jpg", "src=../web.config" })
                Assert.Equal(placeholder, thumb(q).Body);
        });
    }

    [Fact]
    public void AFileInTheUploadFoldersAskedForDirectlyIsRefused()
    {
        File.WriteAllText(Path.Combine(Web.Root, "UploadFiles/SQLite/doc.txt"), "secret");
        Response r = Web.Get("UploadFiles/SQLite/doc.txt");
        // The body must carry the refusal text and a login link, never the file's content.
        Assert.DoesNotContain("secret", r.Text);
        Assert.Contains("不允许直接下载该文件", r.Text);
        Assert.Contains("href='/login.aspx'", r.Text);
    }

    [Fact]
    public void SaveUserDefaultValueChecksThePasswordAndSavesTheDefaults()
    {
        Web.Run(null, () =>
        {
            // A 4-character password and an 8-character one made only of letters and digits both
            // raise this message, so the length and the non-alphanumeric character are each
            // required.
            const string rule = "密码无效！密码必须不少于6位，并至少包含1个既非字母也非数字的字符！";
            Assert.Equal(rule, Assert.Throws<Exception>(() => UserAndRole.SaveUserDefaultValue("ab!1", true, "", "", "", "", "", "")).Message);
            Assert.Equal(rule, Assert.Throws<Exception>(() => UserAndRole.SaveUserDefaultValue("abcdef12", true, "", "", "", "", "", "")).Message);

            UserAndRole.SaveUserDefaultValue("abc!123", false, "Road 1", "100000", "555", "q?", "a.", "init@example.com");
            // The defaults live as one serialized value in the Settings row named Vars. The
            // boolean is stored as the text False, and getInitData reads back the same values.
            EnvironmentVars saved = Db.Deserialize<EnvironmentVars>(Db.Scalar("SELECT Value FROM Settings WHERE Name='Vars'"));
            Assert.Equal("init@example.com", saved.InitUserData[UserFields.Email]);
            Assert.Equal("abc!123", saved.InitUserData[UserFields.PassWord]);
            Assert.Equal("False", saved.InitUserData[UserFields.Sex]);
            Assert.Equal("Road 1", UserAndRole.getInitData(UserFields.Address));
        });
    }
}
