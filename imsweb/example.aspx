<%@ Page Language="C#" Inherits="ims.web.MyPage" %>
<script runat="server">
    // The library's example: while no user exists, example.aspx?user=admin&password=admin!23&email=admin@localhost
    // makes the first system administrator the way the code makes one, then sends the browser to login.aspx.
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Membership.GetAllUsers().Count == 0)
        {
            ims.BLL.UserAndRole.SaveUserDefaultValue(Request["password"] ?? "", true, "", "", "", "", "", Request["email"]);
            ims.BLL.UserAndRole.CreateInitUser(Request["user"], 0, "系统管理员");
        }
        Response.Redirect("login.aspx");
    }
</script>
<!DOCTYPE html>
<html><head runat="server"><title>ims</title></head><body></body></html>
