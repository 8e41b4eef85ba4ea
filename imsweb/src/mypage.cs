/*
 * A base page that runs before any content is built. It sends anonymous users to the login page
 * when the site denies anonymous access, resets per-visit state on first load, shows pop-up help
 * for selected pages and applies the user's theme. It also offers redirects to a shared prompt
 * page.
 */
using System;
using System.Web;
using ims.web;

namespace ims.web {
	public class MyPage : System.Web.UI.Page {

		protected void ToShowMsg(string msg, PromptType type) {
			// Response.Redirect ends the current response, so code after a ToShowMsg call does not
			// run.
			Response.Redirect("~/prompt.aspx?type=" + type.ToString() + "&msg=" + Server.UrlEncode(msg));
		}

		protected void ToShowMsg(string msg, PromptType type, int popSteps) {
			ToShowMsg(msg, type);
		}

		protected void ToShowMsg(string msg, PromptType type, string returnUrl) {
			Response.Redirect("~/prompt.aspx?type=" + type.ToString() + "&returnUrl=" + Server.UrlEncode(returnUrl) + "&msg=" + Server.UrlEncode(msg));
		}

		protected void Page_PreInit(object source, EventArgs e) {
			if (comm.Vars.DenyAnonymous && !this.Page.Request.IsAuthenticated) {
				string pageName = System.IO.Path.GetFileNameWithoutExtension(HttpContext.Current.Request.Url.AbsolutePath);
				if (!ims.Common.funcs.ArrayContains(comm.noAuthPages, pageName, StringComparer.OrdinalIgnoreCase)) {
					// The sidebar and topbar pages receive an empty HTML document instead of a
					// redirect to the login page.
					if (string.Compare(pageName, "sidebar", true) == 0 || string.Compare(pageName, "topbar", true) == 0) {
						Response.ContentType = "text/html";
						Response.Write("<html><head><title></title></head><body></body></html>");
						if (Response.IsClientConnected) {
							Response.Flush();
						}
						Response.End();
					} else
						Response.Redirect("~/login.aspx?top=1");
				}
			}
			if (!IsPostBack) {		//不是回发的时才重置权限
				HttpContext.Current.Session.Remove("oriDataTable");
				#region PopHelper
				if (comm.Vars.AllowPopHelp && comm.UserContext.AllowPopHelper) {
					string pageName = System.IO.Path.GetFileNameWithoutExtension(HttpContext.Current.Request.Url.AbsolutePath).ToLower();
					// viewobj shares the "dir" help, and templets opened with mode=DataAdmin in
					// its URL uses the "dataadmin" help instead.
					if (pageName == "viewobj")
						comm.ProcessPopHelp("dir");
					else if (pageName == "templets") {
						if (HttpContext.Current.Request.RawUrl.IndexOf("mode=DataAdmin", StringComparison.OrdinalIgnoreCase) > -1)
							pageName = "dataadmin";
						comm.ProcessPopHelp(pageName);
					} else if (ims.Common.funcs.ArrayContains(new[] { "dir", "viewdata", "home", "datahome", "templet", "edit", "buildchart", "users" }
						, pageName, StringComparer.OrdinalIgnoreCase)
						)
						comm.ProcessPopHelp(pageName);
				}
				#endregion
			}
			// ASP.NET accepts a Page.Theme assignment only up to PreInit, which is why the theme
			// is set here.
			Theme = comm.UserContext.Theme;
		}
	}
}
