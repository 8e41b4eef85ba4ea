/*
 * Answers every request mapped to it with a red notice that direct download is refused, and a
 * login link.
 */
using System;
using System.Web;

namespace ims.web
{
    public class DownloadHandlerReferrer : IHttpHandler
    {
        public DownloadHandlerReferrer()
        {
        }

        public bool IsReusable
        {
            get
            {
                // The handler keeps no state, so one instance can serve many requests.
                return true;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            // TrimEnd('/') avoids "//login.aspx" when the application path is the root "/".
            context.Response.Write("<div style='text-align:center;color:#f00;margin:3em;font-size:10.5pt'>不允许直接下载该文件！请登录系统后点击链接来下载。<br /><br /><a href='" + context.Request.ApplicationPath.TrimEnd('/') + "/login.aspx' target='_self'>立即登录</a></div>");
        }

    }
}
