<%@ Page Language="C#" Inherits="ims.web.MyPage" %>
<script runat="server">
    protected void Login_Click(object sender, EventArgs e)
    {
        if (Membership.ValidateUser(UserName.Text, Password.Text))
        {
            ims.web.comm.ClearPowerCache();     // the session's UserContext was built for the anonymous user
            FormsAuthentication.RedirectFromLoginPage(UserName.Text, false);
        }
        else
            Message.Text = "用户名或密码错误！";
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title>登录</title></head>
<body>
    <form id="form1" runat="server">
        <p>用户名：<asp:TextBox ID="UserName" runat="server" /></p>
        <p>密　码：<asp:TextBox ID="Password" TextMode="Password" runat="server" /></p>
        <p><asp:Button ID="LoginButton" Text="登录" OnClick="Login_Click" runat="server" />
            <asp:Label ID="Message" CssClass="prompt Error" runat="server" EnableViewState="false" /></p>
    </form>
</body>
</html>
