using System;
using System.Web;
using Xunit;
public class Smoke {
  [Fact] public void Env() {
    Assert.Equal("SQLite", Web.Run("nobody", () => ims.DAL.Comm.Vars.DatabaseType));
    Assert.Equal("nobody", Web.Run("nobody", () => HttpContext.Current.User.Identity.Name));
    var r = Web.Get("login.aspx");
    Assert.Equal(200, r.Status);
    Assert.Contains("UserName", r.Text);
  }
}
