/*
 * Tests the site's page base class, helper functions, mailing, HTML conversion, image uploads and
 * a validator. Some write small .aspx pages into the temporary web root and request them through
 * Web.Get or Web.Post; others call helpers directly inside Web.Run, where Http supplies the
 * current request. Helpers from the sibling test classes build users, templates and records in the
 * shared database. Every test shares one host, so tests that change global settings or users undo
 * that in finally blocks. Responses sent from inside Run are captured with Http.Send after
 * Http.Request starts a fresh request in the same session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Security;
using System.Web.UI.WebControls;
using ims.Model;
using ims.web;
using Xunit;

/// <summary>The site: MyPage, the pages, UserContext, comm.cs's helpers, mail, HtmlConverter, ImageTool, the validator.</summary>
public class WebTests
{
    /// <summary>Writes a page into the test web root; body goes into a form of a page inheriting MyPage.</summary>
    private static void Page(string name, string script, string body = "")
    {
        // Touching the host first makes Web.Root valid and the application running before the file
        // is written.
        Web.Run(null, () => { });
        // EnableEventValidation is off, so postbacks with made-up fields from PostBack are
        // accepted; ASP.NET compiles the new page on its first request.
        File.WriteAllText(Path.Combine(Web.Root, name), "<%@ Page Language=\"C#\" Inherits=\"ims.web.MyPage\" EnableEventValidation=\"false\" %>\n<script runat=\"server\">"
            + script + "</script>\n<html><head runat=\"server\"><title></title></head><body><form id=\"f\" runat=\"server\">" + body + "</form></body></html>");
    }

    /// <summary>Posts the page back with its hidden fields and the given fields.</summary>
    private static Response PostBack(string url, string fields, string cookie = null)
    {
        // The page is fetched first to read its hidden "__" fields; each is URL-encoded and
        // appended after the given fields, e.g. "x=1" becomes "x=1&__VIEWSTATE=...".
        string form = Web.Get(url, cookie).Text;
        StringBuilder data = new StringBuilder(fields);
        // The pattern relies on ASP.NET rendering hidden inputs with name, id and value in that
        // order.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(form, "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\""))
            data.Append("&" + m.Groups[1].Value + "=" + HttpUtility.UrlEncode(m.Groups[2].Value));
        // A non-null body makes Get send a POST.
        return Web.Get(url, cookie, null, data.ToString());
    }

    [Fact]
    public void MyPageSendsAnonymousUsersToLoginAndAppliesThemeMessagesAndHelp()
    {
        Page("sidebar.aspx", "");
        Page("home.aspx", "");
        // The page's load calls ToShowMsg with an error message and a return page.
        Page("msg.aspx", "void Page_Load(object s, EventArgs e) { ToShowMsg(\"出错了\", ims.web.PromptType.Error, \"home.aspx\"); }");
        // A theme with its own stylesheet, which the profile selects later in this test.
        Directory.CreateDirectory(Path.Combine(Web.Root, "App_Themes/Blue"));
        File.WriteAllText(Path.Combine(Web.Root, "App_Themes/Blue/blue.css"), "body{}");
        // The flag lives in the host domain, so it is set through Run, and the finally block turns
        // it off again for the other tests.
        Web.Run(null, () => { ims.DAL.Comm.Vars.DenyAnonymous = true; });
        try
        {
            // With anonymous access denied, ordinary pages redirect to the login with top=1, on a
            // GET and on a postback alike.
            Assert.Equal("/login.aspx?top=1", Web.Get("home.aspx").Header("Location"));
            Assert.Equal("/login.aspx?top=1", Web.Get("home.aspx", null, null, "__VIEWSTATE=").Header("Location"));
            // sidebar.aspx, login.aspx and prompt.aspx stay reachable while anonymous access is
            // denied, and sidebar's head gets no stylesheet or script.
            Assert.Equal("<html><head><title></title></head><body></body></html>", Web.Get("sidebar.aspx").Text);
            Assert.Equal(200, Web.Get("login.aspx").Status);
            Assert.Equal(200, Web.Get("prompt.aspx?msg=x").Status);
        }
        finally
        {
            Web.Run(null, () => { ims.DAL.Comm.Vars.DenyAnonymous = false; });
        }
        // ToShowMsg redirects to prompt.aspx with the type, the return URL and the message
        // URL-encoded as UTF-8.
        Assert.Equal("/prompt.aspx?type=Error&returnUrl=home.aspx&msg=%e5%87%ba%e9%94%99%e4%ba%86", Web.Get("msg.aspx").Header("Location"));
        Response home = Web.Get("home.aspx");
        // Anonymous visitors get the Default theme's stylesheet and a ShowPopHelp call naming the
        // page.
        Assert.Contains("App_Themes/Default/style.css", home.Text);
        Assert.Contains("ShowPopHelp('home', 3000);", home.Text);

        // The user must exist before signing in; the finally block cleans it up through WithUsers.
        Web.Run(null, () => UserTests.EnsureUser("theo", "西奥"));
        try
        {
            string cookie = Web.Login("theo", "pass!1");
            Web.Run(null, () =>
            {
                // Profile values saved here for theo must be picked up by the next request made
                // with theo's cookie.
                ProfileCommon p = (ProfileCommon)System.Web.Profile.ProfileBase.Create("theo");
                p.Theme = "Blue";
                p.PopHelper = new PopHelper { Enabled = false };
                p.Save();
            });
            home = Web.Get("home.aspx", cookie);
            // The stored theme's stylesheet replaces the default one, and a disabled PopHelper
            // removes the help script.
            Assert.Contains("App_Themes/Blue/blue.css", home.Text);
            Assert.DoesNotContain("ShowPopHelp", home.Text);
        }
        finally
        {
            Web.Run(null, () => UserTests.WithUsers(new[] { "theo" }, () => { }));
        }
    }

    [Fact]
    public void ExampleMakesTheFirstAdministratorWhoSignsIn()
    {
        Web.Run(null, () =>
        {
            // Each existing user is passed through WithUsers first, so example.aspx runs against
            // an emptied user list, as the count check below relies on.
            foreach (MembershipUser u in Membership.GetAllUsers())
                UserTests.WithUsers(new[] { u.UserName }, () => { });
        });
        // example.aspx creates the user given in the query and redirects to the login.
        Assert.Equal("/login.aspx", Web.Get("example.aspx?user=first&password=first!1&email=first@example.com").Header("Location"));
        try
        {
            // A second call adds nobody once a user exists: the count stays at 1.
            Assert.Equal("/login.aspx", Web.Get("example.aspx?user=second&password=x").Header("Location"));
            Assert.Equal(1, Web.Run(null, () => Membership.GetAllUsers().Count));
            string cookie = Web.Login("first", "first!1");
            // A correct sign-in sets the .MONOAUTH forms cookie; a wrong password sets none.
            Assert.Contains(".MONOAUTH=", cookie);
            Assert.DoesNotContain(".MONOAUTH", Web.Login("first", "wrong!1"));
            Web.Run("first", () =>
            {
                // The first access builds the UserContext and keeps it in session, so the second
                // access returns the same object.
                UserContext uc = comm.UserContext;
                Assert.Equal("first", uc.RealName);
                Assert.True(uc.DataAdmin && uc.TempletAdmin && uc.RolePower.SysAdmin);
                Assert.Equal("Default", uc.Theme);
                Assert.Same(uc, comm.UserContext);
                // ClearPowerCache also drops the cached UserContext from the session.
                comm.ClearPowerCache();
                Assert.Null(HttpContext.Current.Session["UserContext"]);
            });
        }
        finally
        {
            Web.Run(null, () => UserTests.WithUsers(new[] { "first" }, () => { }));
        }
    }

    [Fact]
    public void MakeValueHtmlForEveryDataTypeAndTheInnerLinkTooltip()
    {
        Web.Run(null, () =>
        {
            // Builds a template with one field per data type, looked up below by the type's name.
            var f = RecordTests.AllTypes("网页显示", OperatePower.Read);
            int tid = f["文本"].TempletId;
            // makeValueHtml takes the field, a record id (7) and a raw value; the id reappears in
            // inner links below.
            Func<string, object, string> html = (type, v) => comm.makeValueHtml(f[type], 7, v);
            // Plain text is HTML-encoded, while the body type passes markup through.
            Assert.Equal("&lt;b&gt;", html("文本", "<b>"));
            Assert.Equal("<b>", html("正文", "<b>"));
            // Numbers get digit grouping and one decimal before the suffix shown, e.g. 1234.56
            // becomes 1,234.6.
            Assert.Equal("1,234.6元", html("数字", 1234.56));
            Assert.Equal("2026-03-04", html("日期时间", new DateTime(2026, 3, 4)));
            // Multi-select values are stored between '|' marks; each item is encoded and the items
            // are joined with '、'.
            Assert.Equal("A、&lt;b&gt;", html("多选列表", "|A|<b>|"));
            Assert.Equal("<img src=\"images/true.gif\" />", html("是否", true));
            // Image and file values are "display name#stored name"; the thumbnail and the download
            // use the stored name.
            Assert.Contains("Thumb.ashx?src=s1.jpg", html("图片", "猫.jpg#s1.jpg"));
            Assert.Contains("down(\"s3.doc\",\"合同.doc\")", html("文件", "合同.doc#s3.doc"));
            Assert.Equal("<a href='http://example.com' target='_blank'>例子</a>", html("超链接", "example.com|例子"));
            Assert.Equal("a***@b.c", html("特殊文本", "a@b.c"));
            Assert.Equal("&nbsp;", html("数字", null));
            // The security-level field renders an image picked by the byte value, 2 giving
            // sec2.gif.
            Assert.Equal("<img src='images/sec2.gif' />", comm.makeValueHtml(ims.DAL.Field.getField(tid, "保密级别"), 7, (byte)2));

            ims.Model.Field linked = f["单选列表"];
            // An inner link to a template turns the value into a link to view.aspx with the field
            // and record id, titled with the target template's name.
            linked.InnerLink = new InnerLink { Target = InnerLinkTarget.Templet, TempletTable = ims.DAL.Templet.getTempletById(tid).TableName };
            Assert.Equal("<a href='view.aspx?fid=" + linked.ID + "&rid=7' title='链接到：『网页显示』' target='_self'>甲</a>", html("单选列表", "甲"));
            // With dynamic conditions, the tooltip spells out each condition, joined by the logic
            // operator.
            linked.InnerLink = new InnerLink { Target = InnerLinkTarget.Templet, TempletTable = linked.InnerLink.Value.TempletTable, LogicOperators = new List<LogicOperator> { LogicOperator.And },
                DynConditions = new List<DynCondition> { new DynCondition { SourceField = f["日期时间"].FieldName, Operator = CondOperator.小于 }, new DynCondition { SourceField = f["日期时间"].FieldName, Operator = CondOperator.大于 } } };
            Assert.Equal("链接到：“日期时间”早于“甲”，并且“日期时间”晚于“甲”的『网页显示』", comm.getInnerLinkToolTip(linked, "甲", linked.InnerLink.Value));
            // Marking the number field hidden in this template's permissions, then clearing the
            // power cache so the change is read, makes its value render masked.
            ims.DAL.Db.Execute("UPDATE TempletPowers SET HiddenFields=@p1 WHERE TempletID=@p0", tid, f["数字"].ID.ToString());
            ims.DAL.Power.ClearPowerCache();
            Assert.Equal("<div class='hideValue'>******</div>", html("数字", 1.0));
        });
    }

    [Fact]
    public void DetailHtmlFillsFieldsRelatedRowsCapitalsAndVariables()
    {
        Web.Run(null, () =>
        {
            var f = RecordTests.AllTypes("详细", OperatePower.Read);
            List<ObjIndex> r;
            var sales = QueryTests.Sales("明细", out r);
            // Anonymous users need read rights on the related template for its rows to appear.
            TempletTests.Grant("匿名用户", r[0].TempletID, OperatePower.Read);
            ims.Model.Templet t = ims.DAL.Templet.getTempletById(f["文本"].TempletId);
            // A related query named $d1, sorted by quantity descending, matching rows whose name
            // starts with this record's text field.
            RelatedQuery q = new RelatedQuery { RefName = "$d1", TempletTable = ims.DAL.Templet.getTempletById(r[0].TempletID).TableName, SortField = sales["数量"].FieldName, SortDirection = SortDirection.Descending };
            q.DynConditions.Add(new DynCondition { SourceField = sales["名称"].FieldName, Operator = CondOperator.开始于, TargetField = f["文本"].FieldName });
            t.ViewSetting.Querys.Add(q);
            ims.DAL.Templet.Update(t);
            ims.Model.ObjItem o = RecordTests.Save(f, "苹果", 120);

            // [field] inserts a value, [_field] the capitals form of the number in a span, and
            // $ID$ and $SysName$ are system variables, while unknown $Nope$ is left alone. A table
            // row with $d1 columns repeats once per related row.
            string html = comm.getDetailHtml("<p>[" + f["文本"].FieldName + "] [_" + f["数字"].FieldName + "] $ID$ $SysName$ $Nope$</p>"
                + "<table ><tr><td>$d1.OrderNumber</td><td>$d1.[" + sales["名称"].FieldName + "].R</td></tr></table>", o);
            // Two related rows match, with OrderNumber counting 1 and 2 in the query's sort order.
            Assert.Equal("<p>苹果 <span>壹佰贰拾元整</span> " + o.ID + " " + ims.DAL.Comm.Vars.SysName + " $Nope$</p>"
                + "<table ><tr><td>1</td><td>苹果派</td></tr><tr><td>2</td><td>苹果</td></tr></table>", html);
        });
    }

    [Fact]
    public void CompletionListsForAFieldWithAContextAndForUserNames()
    {
        Web.Run(null, () => UserTests.WithUsers(new[] { "uli", "ulla" }, () =>
        {
            List<ObjIndex> r;
            var src = QueryTests.Sales("补全源", out r);
            TempletTests.Grant("匿名用户", r[0].TempletID, OperatePower.Read);
            int tid = TempletTests.NewTemplet("补全", 0);
            ims.Model.Field region = TempletTests.NewField(tid, "地区", DataType.文本);
            // Completions for the new field come from the source template's name field, sorted by
            // quantity descending.
            AutoComplete ac = new AutoComplete { TempletTable = ims.DAL.Templet.getTempletById(r[0].TempletID).TableName, FieldName = src["名称"].FieldName, SortField = src["数量"].FieldName, SortDirection = SortDirection.Descending, LogicOperators = new List<LogicOperator>(), DynConditions = new List<DynCondition>() };
            ims.Model.Field name = new ims.Model.Field { Name = "名称", DataType = DataType.文本, AutoComplete = ac };
            ims.BLL.Field.addField(name, tid, false);
            // GetCompletionList takes a prefix, a maximum count, the field id and a context.
            Assert.Equal(new[] { "苹果派", "苹果" }, comm.GetCompletionList("苹", 10, name.ID.ToString(), null));

            // The added condition makes completions depend on the region field's value on the
            // form.
            ac.DynConditions.Add(new DynCondition { SourceField = src["地区"].FieldName, Operator = CondOperator.开始于, TargetField = region.FieldName });
            name.AutoComplete = ac;
            // The serialized field is written straight into the Fields table, so the new condition
            // takes effect.
            ims.DAL.Db.Execute("UPDATE Fields SET Data=@p1 WHERE ID=@p0", name.ID, ims.DAL.Db.Serialize(name));
            // The context is "fieldId:" followed by that field's current value as Base64 of its
            // UTF-8 bytes; an empty prefix returns every value meeting the condition.
            string context = region.ID + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes("西"));
            Assert.Equal(new[] { "梨", "香蕉" }, comm.GetCompletionList("", 10, name.ID.ToString(), context));

            UserTests.EnsureUser("uli", null);
            UserTests.EnsureUser("ulla", null);
            // The key UserName completes from user names instead of a field, e.g. "ull" matches
            // only ulla.
            Assert.Equal(new[] { "ulla" }, comm.GetCompletionList("ull", 10, "UserName", null));
            // An unknown field id gives null, not an empty array.
            Assert.Null(comm.GetCompletionList("x", 10, "-1", null));
        }));
    }

    [Fact]
    public void ToShowDataRedirectsForEachWay()
    {
        Web.Run(null, () =>
        {
            List<ObjIndex> r;
            Sales("展示", out r);
            int tid = r[0].TempletID;
            // Each call starts a fresh request, and Http.Send catches the abort from the redirect,
            // so its Location header can be read.
            Func<getData_setting, string> show = s => { Http.Request("test.aspx"); return Http.Send(() => comm.toShowData(s)).Header("Location"); };
            // Each way of getting data maps to its own page; one template goes to viewData.aspx
            // with a timestamp parameter.
            Assert.StartsWith("/viewData.aspx?timestamp=", show(new getData_setting(GettingDataWay.FromOneTemplet, tid)));
            Assert.Equal("/dir.aspx?id=3", show(new getData_setting(GettingDataWay.FromOneDirectory, 3)));
            // The filter name is URL-encoded as UTF-8.
            Assert.Equal("/advSearch.aspx?tid=" + tid + "&mode=applyFilter&FilterName=%e5%a4%a7", show(new getData_setting(GettingDataWay.FromOneFilterByNameInTemplet, new KeyValuePair<int, string>(tid, "大"))));
            Assert.StartsWith("/viewData.aspx", show(new getData_setting(GettingDataWay.FromObjIndexes, r)));
            Assert.Equal("/overview.aspx", show(new getData_setting(GettingDataWay.FromCrossSearch, new SearchSetting { Keyword = "zzz" })));
            // A cross search goes to overview.aspx, and an empty list of indexes goes to
            // viewObj.aspx.
            Assert.Equal("/viewObj.aspx", show(new getData_setting(GettingDataWay.FromObjIndexes, new List<ObjIndex>())));
        });
    }

    private static Dictionary<string, ims.Model.Field> Sales(string name, out List<ObjIndex> r)
    {
        return QueryTests.Sales(name, out r);
    }

    [Fact]
    public void ListBindersPagerTimeSpansLicenceShortcutsAndDownloads()
    {
        Web.Run(null, () =>
        {
            // bind fills a new DropDownList through a binder and returns the item texts joined by
            // commas.
            Func<Action<ListControl>, string> bind = b => { DropDownList l = new DropDownList(); b(l); return string.Join(",", ItemTexts(l)); };
            Assert.Equal("一级,二级,三级", bind(comm.BindSecLevelList));
            Assert.Equal("文本,数字,日期时间,单选列表,多选列表,是/否,图片,文件,超链接,公式,查询,自动编号,特殊文本,变量,属性", bind(comm.BindDataTypeList));
            Assert.Equal("合计,平均值,最大值,最小值,方差,标准偏差,计数", bind(l => comm.BindComputeFuncsList((DropDownList)l)));
            Assert.Equal("Not使用,大于,大于等于,小于,小于等于,开始于", bind(comm.BindCondOperators));
            Assert.Equal("日,周,月,季,年", bind(comm.GenerateDateSectionList));
            Assert.Equal("更新时间,创建人,更新人", bind(l => comm.AppendAttrItems(l, true)));
            // With 30 pages and page 3 current, the expected list holds every page from 1 to 22,
            // then only even pages up to 30.
            Assert.Equal("第1页,第2页,第3页,第4页,第5页,第6页,第7页,第8页,第9页,第10页,第11页,第12页,第13页,第14页,第15页,第16页,第17页,第18页,第19页,第20页,第21页,第22页,第24页,第26页,第28页,第30页",
                bind(l => comm.GeneratePagerList(l, 30, 3)));

            // A one-day span shows just the date and a whole month shows year and month; other
            // spans show both ends with their times.
            Assert.Equal("2026-1-1", comm.getTimeSpanText(new DateTime(2026, 1, 1), new DateTime(2026, 1, 2), ItemLocation.Front));
            Assert.Equal("2026年3月", comm.getTimeSpanText(new DateTime(2026, 3, 1), new DateTime(2026, 4, 1), ItemLocation.Front));
            Assert.Equal("26-3-1 9:30～26-3-5 10:00", comm.getTimeSpanText(new DateTime(2026, 3, 1, 9, 30, 0), new DateTime(2026, 3, 5, 10, 0, 0), ItemLocation.Front));
            Assert.Equal("未注册", comm.getLicenseTypeText(LicenseType.Free));
            Assert.Equal("已注册", comm.getLicenseTypeText(LicenseType.Network));

            // Two shortcuts with the same URL leave a single entry in the profile's list.
            comm.AddShortcut(new Shortcut { Name = "a", Url = "dir.aspx?id=1" });
            comm.AddShortcut(new Shortcut { Name = "b", Url = "dir.aspx?id=1" });
            Assert.Single((List<Shortcut>)HttpContext.Current.Profile.GetPropertyValue("MyShortcuts"));

            // ForDownload sends the object serialized with BinaryFormatter as an attachment, and
            // '/' and ':' in the file name become '_'.
            Response download = Http.Send(() => comm.ForDownload(new List<string> { "x" }, "a/b:c.dat"));
            Assert.Equal("attachment;filename=a_b_c.dat", download.Header("Content-Disposition"));
            Assert.Equal("x", ((List<string>)new BinaryFormatter().Deserialize(new MemoryStream(download.Body)))[0]);
            // Starts a fresh request, since the download's response has already been sent.
            Http.Request("test.aspx");
            // A missing file throws an Exception carrying this message.
            Assert.Equal("文件不存在!", Assert.Throws<Exception>(() => comm.ToDownloadFile("/nonexistent/file")).Message);
        });
    }

    public static List<string> ItemTexts(ListControl l)
    {
        List<string> texts = new List<string>();
        foreach (ListItem i in l.Items)
            texts.Add(i.Text);
        return texts;
    }

    [Fact]
    public void MailArrivesAtTheSinkOrFallsBackOrIsLogged()
    {
        string sunk = Web.Run(null, () =>
        {
            // Python's smtpd DebuggingServer on port 2525 prints every message it receives to
            // stdout, which the handler below collects into received.
            Process sink = Process.Start(new ProcessStartInfo("python3", "-u -m smtpd -n -c DebuggingServer 127.0.0.1:2525") { UseShellExecute = false, RedirectStandardOutput = true });
            StringBuilder received = new StringBuilder();
            sink.OutputDataReceived += (s, e) => { lock (received) received.AppendLine(e.Data); };
            sink.BeginOutputReadLine();
            string log = HttpContext.Current.Server.MapPath("~/App_Data/ErrorLog.txt");
            EnvironmentVars v = ims.DAL.Comm.Vars;
            // Polls up to 100 times at 100 ms, about 10 seconds, for text in either the sink's
            // output or the error log.
            Func<string, bool> wait = text =>
            {
                for (int i = 0; i < 100; i++, Thread.Sleep(100))
                    lock (received)
                        if (received.ToString().Contains(text) || File.Exists(log) && File.ReadAllText(log).Contains(text))
                            return true;
                return false;
            };
            try
            {
                // Gives the sink time to start listening before the first send.
                Thread.Sleep(1000);
                v.SmtpInfo = new SmtpInfo { Host = "127.0.0.1", Port = 2525, Email = "admin@localhost" };
                v.EmailNotifyOnError = true;
                // With error notification on, ErrorNotify mails the configured address.
                comm.ErrorNotify("第一个错误");
                Assert.True(wait("To: admin@localhost"));
                // Nothing listens on 2599, so the direct send fails; with the last argument true,
                // the assert shows the message still reaches the sink.
                v.SmtpInfo.Port = 2599;
                comm.AsynSendMail("user@localhost", "内容", "fallback", "ims", true);
                Assert.True(wait("To: user@localhost"));
                // With false, the failure is written to the error log under the sender's name
                // instead.
                comm.AsynSendMail("lost@localhost", "内容", "lost", "寄件人", false);
                Assert.True(wait("寄件人 邮件发送失败："));
                return received.ToString();
            }
            finally
            {
                // Restores the global setting and stops the sink even when an assert fails.
                v.EmailNotifyOnError = false;
                sink.Kill();
            }
        });
        Assert.Contains("From: ", sunk);
        // The collected output must hold a delivered message but never the lost recipient.
        Assert.DoesNotContain("lost@localhost", sunk);
    }

    [Fact]
    public void HtmlConverterDownloadsEachFormat()
    {
        Web.Run(null, () =>
        {
            HtmlConverter c = new HtmlConverter("<h1>Hello 资料</h1>", true, 800);
            // The extension of the name picks the output format, and each download starts a fresh
            // request.
            Func<string, Response> download = name => { Http.Request("test.aspx"); return Http.Send(() => c.DownloadAs(name)); };
            Response pdf = download("报告 1.pdf");
            Assert.Equal("binary/octet-stream", pdf.Header("Content-Type"));
            // In Content-Disposition the name's space appears as a full-width space, and size
            // equals the body length.
            Assert.Equal("attachment; filename=报告　1.pdf; size=" + pdf.Body.Length, pdf.Header("Content-Disposition"));
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, pdf.Body);
            // pdftotext writes the PDF's text to stdout, which must contain the heading.
            Process p = Process.Start(new ProcessStartInfo("pdftotext", file + " -") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Contains("Hello 资料", p.StandardOutput.ReadToEnd());

            Assert.Equal("application/ms-word", download("a.doc").Header("Content-Type"));
            Assert.Equal("<h1>Hello 资料</h1>", Encoding.UTF8.GetString(download("a.htm").Body));
            // PNG output has the width passed to the converter, 800; jpg and unknown extensions
            // both give JPEG data, recognized by its FF D8 start marker.
            Assert.Equal(800, new Bitmap(new MemoryStream(download("a.png").Body)).Width);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, new List<byte>(download("a.jpg").Body).GetRange(0, 2).ToArray());
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, new List<byte>(download("a.xyz").Body).GetRange(0, 2).ToArray());
            // ToHexString percent-encodes the name's UTF-8 bytes in lowercase hex, the space
            // included as %20.
            Assert.Equal("%e6%8a%a5%e5%91%8a%201.pdf", HtmlConverter.ToHexString("报告 1.pdf"));
        });
    }

    [Fact]
    public void SavePostedImageScalesConvertsQuantizesAndRefuses()
    {
        // On postback the page saves the first posted file under Temp with the limits 100 and 200
        // and writes back the returned name, or "refused: " and the error message.
        Page("upload.aspx", "void Page_Load(object s, EventArgs e) { if (IsPostBack) try { Response.Write(ims.web.ImageTool.SavePostedImage(Request.Files[0], Server.MapPath(\"~/Temp/\" + Request.Files[0].FileName), 100, 200)); } catch (Exception ex) { Response.Write(\"refused: \" + ex.Message); } }");
        Func<string, byte[], string> upload = (name, bytes) =>
        {
            MemoryStream body = new MemoryStream();
            // Hand-built multipart body with boundary B: an empty __VIEWSTATE part makes the
            // request a postback, followed by the file part.
            byte[] head = Encoding.UTF8.GetBytes("--B\r\nContent-Disposition: form-data; name=\"__VIEWSTATE\"\r\n\r\n\r\n--B\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + name + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--B--\r\n");
            body.Write(head, 0, head.Length);
            body.Write(bytes, 0, bytes.Length);
            body.Write(tail, 0, tail.Length);
            string text = Web.Post("upload.aspx", body.ToArray(), "multipart/form-data; boundary=B").Text;
            // The page writes before its HTML, so the result is the text up to the markup.
            return text.Substring(0, text.IndexOf("\n<html>"));
        };
        Func<string, Bitmap> saved = name => new Bitmap(new MemoryStream(File.ReadAllBytes(Path.Combine(Web.Root, "Temp", name))));
        Func<int, int, System.Drawing.Imaging.ImageFormat, byte[]> image = (w, h, format) =>
        {
            MemoryStream ms = new MemoryStream();
            using (Bitmap b = new Bitmap(w, h))
                b.Save(ms, format);
            return ms.ToArray();
        };

        Assert.StartsWith("refused: ", upload("a.jpg", Encoding.UTF8.GetBytes("not an image")));
        Assert.False(File.Exists(Path.Combine(Web.Root, "Temp", "a.jpg")));
        // An 800×200 image is saved at 200×50, keeping its 4:1 ratio.
        Assert.Equal("big.jpg", upload("big.jpg", image(800, 200, System.Drawing.Imaging.ImageFormat.Jpeg)));
        Assert.Equal(new Size(200, 50), saved("big.jpg").Size);
        Assert.Equal("cmyk.jpg", upload("cmyk.jpg", File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(new Uri(typeof(WebTests).Assembly.CodeBase).LocalPath), "cmyk.jpg"))));
        byte[] rgb = File.ReadAllBytes(Path.Combine(Web.Root, "Temp", "cmyk.jpg"));
        // Searches for the JPEG SOF0 marker FF C0; 9 bytes after it comes the component count,
        // which must be 3 in the saved file.
        int sof = 0;
        while (!(rgb[sof] == 0xFF && rgb[sof + 1] == 0xC0))
            sof++;
        Assert.Equal(3, rgb[sof + 9]);
        Assert.Equal("anim.gif", upload("anim.gif", image(400, 100, System.Drawing.Imaging.ImageFormat.Gif)));
        // GIF output is saved as 8-bit indexed.
        Assert.Equal(System.Drawing.Imaging.PixelFormat.Format8bppIndexed, saved("anim.gif").PixelFormat);
        // A BMP upload is saved as JPEG under a .jpg name, and that name is what the page reports.
        Assert.Equal("pic.jpg", upload("pic.bmp", image(20, 20, System.Drawing.Imaging.ImageFormat.Bmp)));
        Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, saved("pic.jpg").RawFormat);
    }

    [Fact]
    public void TheValidatorNeedsACheckedItem()
    {
        Page("check.aspx", "void Page_Load(object s, EventArgs e) { if (IsPostBack) { Validate(); Response.Write(\"valid=\" + IsValid + \";\"); } }",
            "<asp:CheckBoxList ID=\"List\" runat=\"server\"><asp:ListItem>A</asp:ListItem><asp:ListItem>B</asp:ListItem></asp:CheckBoxList>"
            + "<ims:CheckBoxListRequiredValidator ID=\"V\" ControlToValidate=\"List\" ErrorMessage=\"请选择\" runat=\"server\" />");
        string page = File.ReadAllText(Path.Combine(Web.Root, "check.aspx"));
        // Registers the ims.web tag prefix right after the Page directive, so the validator tag
        // resolves.
        File.WriteAllText(Path.Combine(Web.Root, "check.aspx"), page.Replace("%>\n", "%>\n<%@ Register TagPrefix=\"ims\" Namespace=\"ims.web\" Assembly=\"imsweb\" %>\n"));
        // The page's output includes cb_vefify from the validator.
        Assert.Contains("cb_vefify", Web.Get("check.aspx").Text);
        // Posting with no item checked fails validation; posting List$1=B, checking the second
        // item, passes.
        Assert.Contains("valid=False;", PostBack("check.aspx", "x=1").Text);
        Assert.Contains("valid=True;", PostBack("check.aspx", "List%241=B").Text);
    }
}
