<%@ Page Language="C#" Inherits="ims.web.MyPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title><%= Request["type"] == "Error" ? "错误" : "提示" %></title></head>
<body>
    <div class="prompt <%= HttpUtility.HtmlAttributeEncode(Request["type"]) %>"><%= HttpUtility.HtmlEncode(Request["msg"]) %></div>
    <% if (!string.IsNullOrEmpty(Request["returnUrl"])) { %>
    <p><a href="<%= HttpUtility.HtmlAttributeEncode(Request["returnUrl"]) %>">返回</a></p>
    <% } %>
</body>
</html>
