<%@ WebHandler Language="C#" Class="ims.web.Thumb" %>
