/*
 * Shared helpers for the web pages: binding enum-based lists, building pager lists, turning stored
 * field values into display HTML, filling detail templates, redirecting to data views, downloads,
 * auto-complete suggestions and background mail. Almost everything reads HttpContext.Current, so
 * it works only inside a request. The static constructor needs one too, because it records the
 * application URL the first time comm is touched. makeValueHtml is the central renderer:
 * getValueByField and therefore getDetailHtml send every field value through it, and it recurses
 * for 查询 fields. Per-user state lives in the session (UserContext) and in the profile (shortcuts,
 * pop help).
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.IO;
using System.Threading;
using System.Security.Principal;
using System.Net.Mail;
using ims.Model;
using ims.Common;
using ims.BLL;
using ims.DAL;

namespace ims.web
{
    public class comm
    {
        internal static readonly string[] noAuthPages = new string[] { "login", "prompt", "reg" };
        public static Dictionary<string, Dictionary<string, string>> UploadedFiles = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Refers to the same object as ims.DAL.Comm.Vars, captured once. Changes to its members
        /// are shared, but later assigning a new object to the DAL field is not seen here.
        /// </summary>
        public static EnvironmentVars Vars = ims.DAL.Comm.Vars;

        /// <summary>
        /// Runs once per application domain, on the first use of comm. AppUrl therefore keeps the
        /// scheme, host, path and query of whichever request came first.
        /// </summary>
        static comm()
        {
            Vars.HideCopyright = ConfigurationManager.AppSettings["HideCR"] == "True";
            HttpContext.Current.Application["AppUrl"] = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Query);
        }

        public static UserContext UserContext
        {
            get
            {
                // Creates the UserContext lazily and stores it in the session, so later calls in
                // the same session share one instance. ClearPowerCache removes it to force a new
                // one.
                if (HttpContext.Current.Session["UserContext"] == null)
                {
                    UserContext uc = new UserContext();
                    HttpContext.Current.Session["UserContext"] = uc;
                    return uc;
                }
                else
                {
                    return (UserContext)HttpContext.Current.Session["UserContext"];
                }
            }
        }

        public static void ClearPowerCache()
        {
            // Dropping the session entry together with the power and templet caches makes the next
            // UserContext access build a new context.
            HttpContext.Current.Session.Remove("UserContext");
            Power.ClearPowerCache();
            ims.BLL.Templet.ClearTempletCache();
        }

        public static void BindSecLevelList(ListControl list)
        {
            list.Items.Clear();
            Type t = typeof(SecLevels);
            string[] names = Enum.GetNames(t);
            ListItem item;
            foreach (string sl in names)
            {
                // Each level shows as its name followed by 级, with the numeric value as item
                // value: member 二 gives text 二级 and value 2.
                item = new ListItem(sl + "级");
                item.Value = ((byte)(SecLevels)Enum.Parse(t, sl)).ToString();
                list.Items.Add(item);
            }
        }

        /// <summary>
        /// Item values are member names, so getDataTypeName(string) or Enum.Parse can turn a posted
        /// value back into a DataType.
        /// </summary>
        public static void BindDataTypeList(ListControl list)
        {
            list.Items.Clear();
            DataType dt;
            ListItem item;
            foreach (string name in Enum.GetNames(typeof(DataType)))
            {
                dt = (DataType)Enum.Parse(typeof(DataType), name);
                item = new ListItem(getDataTypeName(dt), name);
                list.Items.Add(item);
            }
        }

        public static string getDataTypeName(DataType type)
        {
            // Every DataType member needs a case. A new member without one makes this method and
            // BindDataTypeList throw.
            switch (type)
            {
                case DataType.文本: return "文本";
                case DataType.数字: return "数字";
                case DataType.日期时间: return "日期时间";
                case DataType.单选列表: return "单选列表";
                case DataType.多选列表: return "多选列表";
                // 是否 is the only name shown differently from its member name.
                case DataType.是否: return "是/否";
                case DataType.图片: return "图片";
                case DataType.文件: return "文件";
                case DataType.超链接: return "超链接";
                case DataType.公式: return "公式";
                case DataType.查询: return "查询";
                case DataType.自动编号: return "自动编号";
                case DataType.特殊文本: return "特殊文本";
                case DataType.变量: return "变量";
                case DataType.属性: return "属性";
                default: throw new Exception("意外的DataType枚举值！");
            }
        }

        /// <summary>
        /// Follows the BindDataTypeList pattern: the member name is the value and the display text
        /// comes from getComputeFuncsText.
        /// </summary>
        public static void BindComputeFuncsList(DropDownList ddl)
        {
            ddl.Items.Clear();
            string[] cfs = Enum.GetNames(typeof(ComputeFunction));
            ComputeFunction cf;
            foreach (string fn in cfs)
            {
                cf = (ComputeFunction)Enum.Parse(typeof(ComputeFunction), fn);
                ddl.Items.Add(new ListItem(getComputeFuncsText(cf), fn));
            }
        }

        public static string getComputeFuncsText(ComputeFunction cf)
        {
            switch (cf)
            {
                case ComputeFunction.合计: return "合计";
                case ComputeFunction.平均值: return "平均值";
                case ComputeFunction.最大值: return "最大值";
                case ComputeFunction.最小值: return "最小值";
                case ComputeFunction.方差: return "方差";
                case ComputeFunction.标准偏差: return "标准偏差";
                case ComputeFunction.计数: return "计数";
                default: throw new Exception("意外的计算函数枚举值！");
            }
        }

        public static string getDataTypeName(string strType)
        {
            // Enum.Parse here is case-sensitive and throws on an unknown name.
            DataType dt = (DataType)Enum.Parse(typeof(DataType), strType);
            return getDataTypeName(dt);
        }

        public static void BindCondOperators(ListControl list)
        {
            // Text and value are both the member name, Not使用 included. BetweenAnd is removed after
            // binding by that name.
            list.DataSource = Enum.GetNames(typeof(CondOperator));
            list.DataBind();
            list.Items.Remove(CondOperator.BetweenAnd.ToString());
        }

        public static void SetVisibility(bool visible, params Control[] ctls)
        {
            foreach (Control ctl in ctls)
            {
                ctl.Visible = visible;
            }
        }

        public static void GeneratePagerList(ListControl list, int count, int curPageIndex)
        {
            list.Items.Clear();
            // Clamps the current page to the last one. With count 0 it becomes -1, end becomes -1,
            // and the list stays empty.
            curPageIndex = Math.Min(count - 1, curPageIndex);
            // The dense window starts ten pages before the current page and spans up to twenty
            // more, cut at the last page. With count 100 and current index 50, start is 40 and end
            // is 60.
            int start = Math.Max(curPageIndex - 10, 0);
            int end = Math.Min(start + 20, count - 1);

            if (start > 0)
            {
                // Pages before the window are sampled at a step of ceil(start / 5). Start 40 gives
                // step 8 and indexes 0, 8, 16, 24, 32, shown as pages 1, 9, 17, 25, 33.
                for (int i = 0; i < start; i += Convert.ToInt32(Math.Ceiling(start / 5.0)))
                {
                    list.Items.Add(new ListItem("第" + (i + 1) + "页", i.ToString()));
                }
            }
            for (int i = start; i <= end; i++)
            {
                list.Items.Add(new ListItem("第" + (i + 1) + "页", i.ToString()));
            }

            if (end < count - 1)
            {
                // Pages after the window are sampled at a step of ceil((count - 1 - end) / 5).
                // Count 100 and end 60 give step 8 and indexes 61, 69, 77, 85, 93.
                int j = end + 1;
                bool HasLast = false;
                while (j <= count - 1)
                {
                    if (j == count - 1) { HasLast = true; }
                    list.Items.Add(new ListItem("第" + (j + 1) + "页", j.ToString()));
                    j += Convert.ToInt32(Math.Ceiling((count - 1 - end) / 5.0));
                }
                // The sampling can miss the last index, so it is appended when not hit. In the
                // example, index 99 is added as page 100.
                if (!HasLast)
                {
                    list.Items.Add(new ListItem("第" + count + "页", (count - 1).ToString()));
                }
            }
        }

        /// <summary>
        /// 计算分页数
        /// </summary>
        /// <param name="itemsCount">总记录数</param>
        /// <param name="pageSize">每页条数</param>
        /// <returns>返回页数</returns>
        public static int getPageCount(int itemsCount, int pageSize)
        {
            // Rounds up: 31 items at 15 per page give 3 pages, and 0 items give 0.
            return (int)Math.Ceiling((double)itemsCount / pageSize);
        }

        /// <summary>
        /// 生成文件格式的值显示代码Html
        /// </summary>
        /// <param name="f"></param>
        /// <param name="rid"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static string makeValueHtml(ims.Model.Field f, int rid, object val)
        {
            // Permission is checked first. A field the user may not read renders as asterisks
            // before val is even looked at.
            TempletPower tp = Power.getTempletPower(f.TempletId);
            if (!Power.IsReadableField(f, tp))
            {
                return "<div class='hideValue'>******</div>";
            }

            // re collects the plain rendering. Branches that build complete markup (links,
            // thumbnails, file lists) return directly and skip the empty check, text escaping and
            // inner-link wrapping below.
            string re = "";
            // Values that funcs.IsNullOrEmpty rejects skip the switch, leave re empty and render
            // as &nbsp;.
            if (!funcs.IsNullOrEmpty(val))
            {
                switch (f.DataType)
                {
                    case DataType.文本:
                    case DataType.单选列表:
                    case DataType.自动编号:
                        // These types hold strings, and the cast throws on any other type.
                        re = (string)val;
                        break;
                    case DataType.数字:
                    case DataType.公式:
                        // 数字 is always treated as Double. 公式 uses the result DbType stored in
                        // Argument.
                        DbType dt = f.DataType == DataType.数字 ? DbType.Double : (DbType)f.Argument;
                        if (dt == DbType.Double)
                        {
                            double temp;
                            // A value that will not convert to double shows as its string form
                            // instead of failing the page.
                            try
                            {
                                temp = Convert.ToDouble(val);
                                re = ims.BLL.Comm.getDoubleTxt(temp, f.NumberFormat, true);
                            }
                            catch
                            {
                                re = funcs.ObjectToString(val);
                            }
                        }
                        else if (dt == DbType.DateTime)
                        {
                            // Requires a DateTime value; the field's DateTimeType decides how much
                            // of it is shown.
                            re = ims.BLL.Comm.getDateTimeString((DateTime)val, f.DateTimeType);
                        }
                        else if (dt == DbType.Boolean)
                        {
                            bool b;
                            // Accepts a real bool or text that funcs.TryParseBool understands.
                            // Anything else shows as false.
                            if (val is bool)
                            {
                                b = (bool)val;
                            }
                            else if (!funcs.TryParseBool(val.ToString(), out b))
                            {
                                b = false;
                            }
                            re = "<img src=\"" + (b ? "images/true.gif" : "images/false.gif") + "\" />";
                        }
                        else
                        {
                            re = (string)val;
                        }
                        break;
                    case DataType.查询:
                        // Renders through the merged query source field, so the value is formatted
                        // by the queried field's type. The recursion also applies the read check
                        // for that source field.
                        return makeValueHtml(ims.BLL.Field.MergeQuerySource(f), rid, val);
                    case DataType.日期时间:
                        re = ims.BLL.Comm.getDateTimeString((DateTime)val, f.DateTimeType);
                        break;
                    case DataType.多选列表:
                        // A 多选列表 with an inner link whose single condition targets this field
                        // becomes one link per option. If the target templet or its source field
                        // is missing, or any other setup applies, it falls through to the plain
                        // text below.
                        if (f.InnerLink != null)
                        {
                            InnerLink il = (InnerLink)f.InnerLink;
                            string strVals = (string)val;
                            // Options are stored joined by |, so "|a|b|" splits into a and b.
                            string[] vals = strVals.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            if (il.UseOneDynCondition)
                            {
                                // An empty TargetField counts as this field, the same test the
                                // single-value link uses below.
                                if (string.IsNullOrEmpty(il.DynConditions[0].TargetField) || il.DynConditions[0].TargetField == f.FieldName)
                                {
                                    ims.Model.Templet t1 = ims.DAL.Templet.getTemplet(il.TempletTable);
                                    if (t1 != null)
                                    {
                                        string fnm = il.DynConditions[0].SourceField;
                                        // The tooltip names the target's source field. If that
                                        // field or the target templet cannot be found, the plain
                                        // rendering is used instead.
                                        ims.Model.Field f1 = ims.DAL.Field.getField(t1.ID, fnm);
                                        if (f1 != null)
                                        {
                                            StringBuilder code = new StringBuilder();
                                            if (f != null)
                                            {
                                                fnm = f1.Name;
                                            }
                                            else
                                            {
                                                BaseAttribute attr = (BaseAttribute)Enum.Parse(typeof(BaseAttribute), fnm, true);
                                                fnm = ims.DAL.Field.getBaseAttrName(attr);
                                            }
                                            // The operator appears in the tooltip by its member
                                            // name, such as 大于.
                                            string ttip = "查看“" + fnm + "”" + il.DynConditions[0].Operator + "“";
                                            for (int i = 0; i < vals.Length; i++)
                                            {
                                                // Each link sends this field's ID and the
                                                // URL-encoded option to view.aspx. The title is
                                                // attribute-encoded and the text HTML-encoded, and
                                                // links are separated by 、.
                                                code.Append("<a href='view.aspx?fid=")
                                                    .Append(f.ID).Append("&value=")
                                                    .Append(HttpContext.Current.Server.UrlEncode(vals[i]))
                                                    .Append("' title='").Append(attrEncode(ttip + vals[i] + "”的『" + t1.Name + "』"))
                                                    .Append("' target='_self'>")
                                                    .Append(HttpUtility.HtmlEncode(vals[i])).Append("</a>");
                                                if (i < vals.Length - 1)
                                                {
                                                    code.Append("、");
                                                }
                                            }
                                            return code.ToString();
                                        }
                                    }
                                }
                            }
                        }
                        // The plain fallback strips outer bars and separates options with 、, so
                        // "|a|b|" gives a、b.
                        re = HttpUtility.HtmlEncode(((string)val).Trim('|').Replace('|', '、'));
                        break;
                    case DataType.是否:
                        // val must be a bool here; it picks the true or false image.
                        re = "<img src=\"" + ((bool)val ? "images/true.gif" : "images/false.gif") + "\" />";
                        break;
                    case DataType.图片:
                        // Pictures are stored as |-separated entries of the form name#storedFile.
                        // The viewData branch skips entries that do not have exactly two parts.
                        string[] photos = ((string)val).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        if (photos.Length > 0)
                        {
                            // On viewData.aspx pictures become a file list unless ShowAlbumInTable
                            // is set; everywhere else they become thumbnails. Both forms use a rel
                            // group built from record and field ID, so one cell's pictures belong
                            // together.
                            bool inViewData = HttpContext.Current.Request.FilePath.EndsWith("viewData.aspx", StringComparison.OrdinalIgnoreCase);
                            if (inViewData)
                            {
                                if (Vars.ShowAlbumInTable)
                                {
                                    return makeThumbsHtml(photos, rid + "_" + f.ID);
                                }
                                StringBuilder photoTable = new StringBuilder("<ul class='ulimg'>");
                                string[] vs;
                                foreach (string photo in photos)
                                {
                                    vs = photo.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (vs.Length == 2)
                                    {
                                        // The icon is chosen by the stored name's extension, the
                                        // text after the last dot. A name with no dot uses the
                                        // whole name.
                                        photoTable.Append("<li><img src='images/fileico/" + attrEncode(vs[1].Substring(vs[1].LastIndexOf(".") + 1)) + ".gif' class='fileico' />");
                                        // Pictures are served from UploadPicts in a subfolder
                                        // named after DatabaseType.
                                        photoTable.Append("<a href='UploadPicts/" + Vars.DatabaseType + "/" + attrEncode(vs[1]) + "' rel='lytebox[" + rid + "_" + f.ID + "]' target='_blank'>" + HttpUtility.HtmlEncode(vs[0]) + "</a></li>");
                                    }
                                }
                                return photoTable.Append("</ul>").ToString();
                            }
                            else
                            {
                                return makeThumbsHtml(photos, rid + "_" + f.ID);
                            }
                        }
                        break;
                    case DataType.文件:
                        // Files use the same name#storedFile form, and blocks after the first are
                        // preceded by 、.
                        string[] files = ((string)val).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        if (files.Length > 0)
                        {
                            // Outside viewData.aspx the icon also gets an onerror fallback to
                            // unknown.gif and bottom alignment.
                            bool inViewData = HttpContext.Current.Request.FilePath.EndsWith("viewData.aspx", StringComparison.OrdinalIgnoreCase);
                            StringBuilder fileTable = new StringBuilder();
                            string[] ss;
                            foreach (string file in files)
                            {
                                ss = file.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                                if (ss.Length == 2)
                                {
                                    if (fileTable.Length > 0)
                                    {
                                        fileTable.Append("、");
                                    }
                                    fileTable.Append("<div class='fileBlock'>");
                                    fileTable.Append("<img src='images/fileico/" + attrEncode(ss[1].Substring(ss[1].LastIndexOf(".") + 1)) + ".gif'"
                                        + (inViewData ? "" : " align='absBottom' onerror=\"this.src='images/fileico/unknown.gif'\"")
                                        + " class='fileico' />");
                                    // The link calls the page's down script with the stored name
                                    // and the display name. Both are escaped for a JavaScript
                                    // string and then for the attribute.
                                    fileTable.Append("<a href='#' onclick='return down(\"" + jsArgEncode(ss[1]) + "\",\"" + jsArgEncode(ss[0]) + "\");' target='_self'>"
                                        + HttpUtility.HtmlEncode(ss[0]) + "</a>");
                                    fileTable.Append("</div>");
                                }
                            }
                            return fileTable.ToString();
                        }
                        break;
                    case DataType.超链接:
                        // Hyperlinks are stored as url|text. The text is optional, and without it
                        // the URL itself is shown.
                        string[] vals1 = ((string)val).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        if (vals1.Length > 0)
                        {
                            string url = vals1[0];
                            //add protocol when not exists
                            if (!Regex.IsMatch(url, @"^(\w{3,}://)") || url.TrimStart().StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
                            {
                                // Runs when the value lacks a scheme of three or more word
                                // characters before ://. It also runs when the value starts with
                                // javascript:, which then becomes an http address instead.
                                url = "http://" + url;
                            }
                            // The target is attribute-encoded and the text HTML-encoded.
                            return "<a href='" + attrEncode(url) + "' target='_blank'>"
                                + HttpUtility.HtmlEncode(vals1.Length > 1 ? vals1[1] : vals1[0])
                                + "</a>";
                        }
                        break;
                    case DataType.特殊文本:
                        // For this type, Argument holds the SpecialText kind.
                        SpecialText st = (SpecialText)f.Argument;
                        switch (st)
                        {
                            case SpecialText.邮件地址:
                                // Mail and mobile values become links to the page's toSend script
                                // only when the user's role may send. Otherwise they show as text.
                                if (UserContext.RolePower.MailPower.AllowSend)
                                {
                                    return "<a href='###' onclick=\"toSend('mail', '" + jsArgEncode((string)val) + "');\">" + HttpUtility.HtmlEncode((string)val) + "</a>";
                                }
                                return funcs.GetEmailDisplayValue((string)val);
                            case SpecialText.手机号码:
                                if (UserContext.RolePower.SmsPower.AllowSend)
                                {
                                    return "<a href='###' onclick=\"toSend('sms', '" + jsArgEncode((string)val) + "');\">" + HttpUtility.HtmlEncode((string)val) + "</a>";
                                }
                                return HttpUtility.HtmlEncode((string)val);
                            case SpecialText.QQ号码:
                                // QQ and MSN values become protocol links, attribute-encoded in
                                // the href and HTML-encoded in the text.
                                return "<a href='tencent://message/?uin=" + attrEncode((string)val) + "' target='_blank'>" + HttpUtility.HtmlEncode((string)val) + "</a>";
                            case SpecialText.MSN号码:
                                return "<a href='msnim:chat?contact=" + attrEncode((string)val) + "' target='_blank'>" + HttpUtility.HtmlEncode((string)val) + "</a>";
                            case SpecialText.用户名:
                                return HttpUtility.HtmlEncode((string)val);
                            default: return HttpUtility.HtmlEncode((string)val);
                        }
                    case DataType.变量:
                        // A variable value is either a DateTime, shown to the minute, or a string.
                        if (val is DateTime)
                        {
                            re = ims.BLL.Comm.getDateTimeString((DateTime)val, DateTimeType.Minute);
                        }
                        else
                        {
                            re = (string)val;
                        }
                        break;
                    case DataType.属性:
                        // For this type, Argument holds which BaseAttribute the field shows.
                        BaseAttribute ba = (BaseAttribute)f.Argument;
                        switch (ba)
                        {
                            case BaseAttribute.息录时间:
                                re = ims.BLL.Comm.getDateTimeString((DateTime)val, DateTimeType.Minute);
                                break;
                            case BaseAttribute.息录人员:
                            case BaseAttribute.最后修改人员:
                                // Creator and last editor show the real name looked up from the
                                // stored user name.
                                re = ims.DAL.UserAndRole.getRealName((string)val);
                                break;
                            case BaseAttribute.保密级别:
                                // A level shows as an image named after its number, so level 2
                                // uses images/sec2.gif. Convert.ToByte accepts any numeric type.
                                re = "<img src='images/sec" + Convert.ToByte(val) + ".gif' />";
                                break;
                            case BaseAttribute.对象ID:
                                re = val.ToString();
                                break;
                            default: re = (string)val; break;
                        }
                        break;
                    default:
                        // A new DataType must get a case here, or every value of that type throws.
                        throw new Exception("意外的字段数据类型！");
                }
            }
            // An empty result becomes &nbsp;. getValueByField turns this marker back into an empty
            // string for detail templates.
            if (string.IsNullOrEmpty(re))
            {
                return "&nbsp;";
            }
            // Only 文本 is escaped. Fields with EnEditor keep their stored markup.
            if (f.DataType == DataType.文本 && !f.EnEditor)
            {
                //没有启用编辑器时，将字符串里的Html代码转义
                re = funcs.ToHtml(re);
            }

            //添加值链接
            if (f.InnerLink != null)
            {
                // Wraps the rendered value in a link to view.aspx, with the tooltip taken from
                // getInnerLinkToolTip.
                InnerLink il = (InnerLink)f.InnerLink;
                string strVal = funcs.ObjectToString(val);
                string url;
                // Multi-tag values get one link per tag. This needs auto-complete with TopN above
                // 1, delimiters set, more than one tag, and a single condition that targets this
                // field; otherwise one link covers the whole value.
                if (f.AutoComplete != null && f.AutoComplete.Value.TopN > 1)
                {
                    AutoComplete ac = (AutoComplete)f.AutoComplete;
                    string dc = ac.DelimiterChars;
                    if (!string.IsNullOrEmpty(dc))
                    {
                        // Every delimiter character splits. With delimiters ",;" the value "a,b;c"
                        // gives a, b and c, rejoined with ";", the last delimiter.
                        string[] mutiTags = strVal.Split(dc.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        if (mutiTags.Length > 1 && il.UseOneDynCondition)
                        {
                            if (string.IsNullOrEmpty(il.DynConditions[0].TargetField)
                                || il.DynConditions[0].TargetField == f.FieldName)
                            {
                                StringBuilder sb = new StringBuilder();
                                char chrSp = dc[dc.Length - 1];
                                foreach (string tg in mutiTags)
                                {
                                    url = "view.aspx?fid=" + f.ID + "&value=" + HttpContext.Current.Server.UrlEncode(tg);
                                    sb.Append("<a href='").Append(url).Append("' title='")
                                        .Append(attrEncode(getInnerLinkToolTip(f, tg, il)))
                                        .Append("' target='_self'>")
                                        .Append(HttpUtility.HtmlEncode(tg)).Append("</a>").Append(chrSp);
                                }
                                // Trims the separator left after the last link.
                                return sb.ToString().TrimEnd(chrSp);
                            }
                        }
                    }
                }
                // A link carries the value itself only when the single condition compares against
                // this field. Every other case passes the record ID instead.
                if (il.UseOneDynCondition)
                {
                    if (string.IsNullOrEmpty(il.DynConditions[0].TargetField)
                                || il.DynConditions[0].TargetField == f.FieldName)
                    {
                        url = "view.aspx?fid=" + f.ID + "&value=" + HttpContext.Current.Server.UrlEncode(strVal);
                    }
                    else
                    {
                        url = "view.aspx?fid=" + f.ID + "&rid=" + rid;
                    }
                }
                else
                {
                    url = "view.aspx?fid=" + f.ID + "&rid=" + rid;
                }
                // For 是否 the tooltip says 是 or 否 instead of the raw value.
                if (f.DataType == DataType.是否)
                {
                    strVal = (bool)val ? "是" : "否";
                }
                return "<a href='" + url + "' title='" + attrEncode(getInnerLinkToolTip(f, strVal, il))
                    + "' target='_self'>" + re + "</a>";
            }
            return re;
        }

        private static string attrEncode(string s)
        {
            // Attributes in this file are written in single quotes, so the Replace makes sure
            // single quotes end up as &#39;.
            return HttpUtility.HtmlAttributeEncode(s).Replace("'", "&#39;");
        }

        private static string jsArgEncode(string s)
        {
            // Escapes backslashes first so later escapes are not doubled, then quotes and line
            // breaks for a JavaScript string, then applies attribute encoding for the onclick. For
            // example, a'b becomes a\'b and then a\&#39;b.
            return attrEncode(s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"")
                .Replace("\r", "\\r").Replace("\n", "\\n"));
        }

        /// <summary>
        /// Builds the tooltip for an inner link. A directory target names the directory. A templet
        /// target names the templet, the filter and one phrase per dynamic condition, joined by 并且
        /// or 或者. Any exception while building a templet tooltip, such as a missing templet, yields
        /// an empty string.
        /// </summary>
        public static string getInnerLinkToolTip(ims.Model.Field curField, string value, InnerLink innerLink)
        {
            //目录提示
            StringBuilder ttip = new StringBuilder();
            if (innerLink.Target == InnerLinkTarget.Directory)
            {
                ims.Model.Dir d = ims.BLL.Dir.getDirById(innerLink.TargetDirID);
                // A missing directory leaves the tooltip empty.
                if (d != null)
                {
                    ttip.Append("链接到：“" + d.DirName + "”目录");
                }
            }
            else
            {
                //链接查询提示
                ims.Model.Templet t = ims.DAL.Templet.getTemplet(innerLink.TempletTable);
                try
                {
                    // There are three shapes: filter only, conditions only, or filter followed by
                    // conditions. With neither, the bare templet name returns at once.
                    bool hasCond = innerLink.DynConditions != null && innerLink.DynConditions.Count > 0;
                    if (!string.IsNullOrEmpty(innerLink.Filter))
                    {
                        ttip.Append("链接到：『" + t.Name + "』的“" + innerLink.Filter + "”");
                    }
                    else if (!hasCond)
                    {
                        return "链接到：『" + t.Name + "』";
                    }
                    if (hasCond)
                    {
                        ims.Model.Field sf, tf;
                        DynCondition dc;
                        string op;
                        for (int i = 0; i < innerLink.DynConditions.Count; i++)
                        {
                            dc = innerLink.DynConditions[i];
                            // The operator's member name is the default wording. Date source
                            // fields use 早于, 不早于, 晚于 or 不晚于 for the four comparisons; 开始于 and the
                            // others keep their names.
                            op = dc.Operator.ToString();
                            sf = ims.DAL.Field.getField(t.ID, dc.SourceField);
                            // A condition whose source field no longer exists adds no phrase.
                            if (sf == null) { continue; }
                            // An empty TargetField, or this field's own name, means the condition
                            // compares with the clicked value.
                            if (string.IsNullOrEmpty(dc.TargetField) || dc.TargetField == curField.FieldName)
                            {
                                tf = curField;
                            }
                            else
                            {
                                tf = ims.DAL.Field.getField(curField.TempletId, dc.TargetField);
                            }
                            if (ims.DAL.Field.getDbtype(sf) == DbType.DateTime)
                            {
                                switch (dc.Operator)
                                {
                                    case CondOperator.小于: op = "早于"; break;
                                    case CondOperator.大于等于: op = "不早于"; break;
                                    case CondOperator.大于: op = "晚于"; break;
                                    case CondOperator.小于等于: op = "不晚于";break;
                                }
                            }
                            if (ttip.Length > 0)
                            {
                                // With a leading filter phrase, the connector before condition i
                                // is LogicOperators[i]. Without one it is LogicOperators[i - 1],
                                // and the first written condition gets no connector because ttip
                                // is still empty.
                                LogicOperator lo = string.IsNullOrEmpty(innerLink.Filter)
                                        ? innerLink.LogicOperators[i - 1]
                                        : innerLink.LogicOperators[i];
                                ttip.Append("，" + (lo == LogicOperator.And ? "并且" : "或者"));
                            }
                            if (tf != null)
                            {
                                // A condition on the clicked field quotes the value. A condition
                                // on another field says 当前 followed by that field's name.
                                if (tf.ID == curField.ID)
                                {
                                    ttip.Append("“" + sf.Name + "”" + op + "“" + value + "”");
                                }
                                else
                                {
                                    ttip.Append("“" + sf.Name + "”" + op + "当前“" + tf.Name + "”");
                                }
                            }
                        }
                        if (string.IsNullOrEmpty(innerLink.Filter))
                        {
                            // Without a filter the phrase is framed afterwards. Source field A,
                            // operator 大于, value 5 and templet T give 链接到：“A”大于“5”的『T』.
                            ttip.Insert(0, "链接到：").Append("的『" + t.Name + "』");
                        }
                    }
                }
                catch
                {
                    // Any failure gives an empty tooltip instead of breaking the page.
                    return "";
                }
            }
            return ttip.ToString();
        }

        /// <summary>
        /// 制作缩图信息
        /// </summary>
        /// <param name="photos"></param>
        /// <param name="groupName"></param>
        /// <returns></returns>
        private static string makeThumbsHtml(string[] photos, string groupName)
        {
            // Returns an empty string when no entry has exactly two parts.
            StringBuilder sb = new StringBuilder();
            string[] vs;
            foreach (string photo in photos)
            {
                // StringSplitOptions.None keeps empty parts, so an entry with an empty name still
                // counts as two parts.
                vs = photo.Split(new char[] { '#' }, StringSplitOptions.None);
                if (vs.Length == 2)
                {
                    sb.Append("<a href='UploadPicts/" + Vars.DatabaseType + "/" + attrEncode(vs[1]) + "' title='"
                        + attrEncode(vs[0]) + "' rel='lyteshow[" + groupName + "]' target='_blank'>");
                    // The stored name is URL-encoded as the src query value of the Thumb.ashx
                    // handler, which draws the centred background.
                    sb.Append("<div class='imgBlock' style='background:url(Thumb.ashx?src=" + HttpUtility.UrlEncode(vs[1]) + ") no-repeat 50% 50%'></div></a>");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 将对象序列化为二进制流写到客户端
        /// </summary>
        /// <param name="obj">要序列化的对象</param>
        /// <param name="filename">客户端接收到的文件名</param>
        public static void ForDownload(object obj, string fileName)
        {
            // The name goes through funcs.SpecificCharsProcess and is then URL-encoded before it
            // is put into Content-Disposition.
            fileName = funcs.SpecificCharsProcess(fileName, funcs.SpecificCharsClass.All, funcs.SpecificCharsProcessMode.Replace);
            fileName = HttpContext.Current.Server.UrlEncode(fileName);
            HttpResponse hr = HttpContext.Current.Response;
            hr.ClearContent();
            hr.AppendHeader("Content-Disposition", "attachment;filename=" + fileName);
            hr.ContentType = "application/x-msdownload";
            hr.Charset = "";
            // BinaryFormatter writes the whole object graph, so every object reachable from obj
            // must be marked Serializable.
            BinaryFormatter b = new BinaryFormatter();
            using (MemoryStream ms = new MemoryStream())
            {
                b.Serialize(ms, obj);
                // Rewinding lets the single Read copy the whole stream into a buffer of its full
                // length.
                ms.Position = 0;
                byte[] bBuffer = new byte[ms.Length];
                ms.Read(bBuffer, 0, bBuffer.Length);
                hr.BinaryWrite(bBuffer);
            }
            // Response.End stops the request, so nothing after this call runs.
            hr.End();
        }

        /// <summary>
        /// 下载指定的磁盘文件流
        /// </summary>
        /// <param name="filePath">文件路径</param>
        public static void ToDownloadFile(string filePath)
        {
            // Clears anything already buffered, so the file is the only output.
            HttpContext.Current.Response.Clear();

            if (!File.Exists(filePath))
            {
                throw new Exception("文件不存在!");
            }

            // Sends the file in 10000-byte chunks, flushing each one, and stops early if the
            // client disconnects.
            int fileSize = 10000;
            byte[] fileByte = new byte[fileSize];

            using (FileStream stream = File.OpenRead(filePath))
            {
                long contentLength = stream.Length;
                HttpContext.Current.Response.ContentType = "application/octet-stream";
                // Firefox gets the raw file name; other browsers get it URL-encoded.
                if (HttpContext.Current.Request.Browser.Browser.IndexOf("Firefox", StringComparison.OrdinalIgnoreCase) == -1)
                {
                    HttpContext.Current.Response.AddHeader("Content-Disposition", "attachment;filename="
                        + HttpContext.Current.Server.UrlEncode(System.IO.Path.GetFileName(filePath)));
                }
                else
                {
                    HttpContext.Current.Response.AddHeader("Content-Disposition", "attachment;filename="
                        + System.IO.Path.GetFileName(filePath));
                }
                while (contentLength > 0 && HttpContext.Current.Response.IsClientConnected)
                {
                    int curBytes = stream.Read(fileByte, 0, fileSize);
                    HttpContext.Current.Response.OutputStream.Write(fileByte, 0, curBytes);
                    HttpContext.Current.Response.Flush();
                    // Counts down by the bytes actually read, so a short final read ends the loop.
                    contentLength -= curBytes;
                }
            }
            HttpContext.Current.Response.End();
        }

        public static string getLicenseTypeText(LicenseType licenseType)
        {
            switch (licenseType)
            {
                // Free shows as 未注册; every other listed value shows as 已注册.
                case LicenseType.Free: return "未注册";
                case LicenseType.Personal:
                case LicenseType.Commercial:
                case LicenseType.Network:
                case LicenseType.DisguiseCracked: return "已注册";
                default: throw new Exception("意外的许可类型！");
            }
        }

        #region 数据查询

        /// <summary>
        /// 查看对象或模板表数据
        /// </summary>
        /// <param name="setting">获取数据的配置</param>
        public static void toShowData(getData_setting setting)
        {
            // Every way except the named filter calls GetObjIndexes with true before it redirects.
            // The named filter instead goes to advSearch.aspx with the filter name.
            switch (setting.Way)
            {
                case GettingDataWay.FromOneTemplet:
                    ims.BLL.ObjItem.GetObjIndexes(setting, true);
                    // Here Argument is the templet ID, whose default view is opened.
                    ToViewPage((int)setting.Argument);
                    break;
                case GettingDataWay.FromOneDirectory:
                    ims.BLL.ObjItem.GetObjIndexes(setting, true);
                    // A directory without filters goes to dir.aspx. With filters, the first
                    // filter's templet decides the view page.
                    if (setting.Filters == null || setting.Filters.Count == 0)
                    {
                        HttpContext.Current.Response.Redirect("dir.aspx?id=" + (int)setting.Argument);
                        return;
                    }
                    Filter df = setting.Filters[0];
                    ToViewPage(df.TempletID);
                    break;
                case GettingDataWay.FromOneFilterByNameInTemplet:
                    // Here Argument is a pair of templet ID and filter name, and the name is
                    // URL-encoded into the query string.
                    KeyValuePair<int, string> tidAndFilterName = (KeyValuePair<int, string>)setting.Argument;
                    HttpContext.Current.Response.Redirect("advSearch.aspx?tid=" + tidAndFilterName.Key
                            + "&mode=applyFilter&FilterName=" + HttpContext.Current.Server.UrlEncode(tidAndFilterName.Value));
                    break;
                case GettingDataWay.FromOneFilter:
                case GettingDataWay.FromInnerLink:
                case GettingDataWay.FromCrossSearch:
                case GettingDataWay.FromObjIndexes:
                    ims.BLL.ObjItem.GetObjIndexes(setting, true);
                    // When all results share one templet, that templet's default view is used.
                    // Mixed results go to the overview for cross searches and to the object list
                    // otherwise.
                    KeyValuePair<bool, int> ret = ims.BLL.ObjItem.InSameTemplet();
                    if (ret.Key)
                    {
                        ToViewPage(ret.Value);
                    }
                    else
                    {
                        if (setting.Way == GettingDataWay.FromCrossSearch)
                        {
                            ToViewPage(DataViews.Overview);
                        }
                        else
                        {
                            ToViewPage(DataViews.Object);
                        }
                    }
                    break;
                default: throw new Exception("意外的GettingDataWay枚举值！");
            }
        }

        /// <summary>
        /// 跳到模板数据显示页
        /// </summary>
        /// <param name="tid"></param>
        public static void ToViewPage(int tid)
        {
            // A deleted templet throws instead of redirecting to an empty page.
            ims.Model.Templet t = ims.DAL.Templet.getTempletById(tid);
            if (t == null)
            {
                throw new Exception("指定的模板不存在，可能已被删除！");
            }
            ToViewPage(t.ViewSetting.DefaultView);
        }

        public static void ToViewPage(DataViews view)
        {
            string url;
            switch (view)
            {
                case DataViews.Object:
                    url = "viewObj.aspx";
                    break;
                case DataViews.Data:
                    // The timestamp part changes from call to call, so successive redirects use
                    // different URLs.
                    url = "viewData.aspx?timestamp=" + DateTime.Now.GetHashCode();
                    break;
                case DataViews.Overview:
                    url = "overview.aspx";
                    break;
                case DataViews.Detail:
                    url = "detail.aspx";
                    break;
                case DataViews.Chart:
                    url = "BuildChart.aspx";
                    break;
                case DataViews.Report:
                    url = "report.aspx";
                    break;
                default: throw new Exception("意外的DataViews枚举值！");
            }
            // Response.Redirect with one argument ends the response, so code after any ToViewPage
            // call does not run.
            HttpContext.Current.Response.Redirect(url);
        }

        #endregion

        ///   <summary>
        /// 添加一条快捷会话记录
        /// </summary>
        public static void AddShortcut(Shortcut shortcut)
        {
            // The profile value is null until the first shortcut is saved. A new list is then
            // created.
            List<Shortcut> mySC = (List<Shortcut>)HttpContext.Current.Profile.GetPropertyValue("MyShortcuts");
            if (mySC == null)
            {
                mySC = new List<Shortcut>(1);
            }
            // Only a new Url is added and written back, so the profile changes only when something
            // was added.
            if (!mySC.Contains(shortcut))
            {
                mySC.Add(shortcut);
                // Setting the property marks it dirty, and DbProfileProvider.SetPropertyValues
                // writes dirty properties when the profile is saved.
                HttpContext.Current.Profile.SetPropertyValue("MyShortcuts", mySC);
            }
        }

        public static void GenerateDateSectionList(ListControl list)
        {
            list.Items.Clear();
            string[] names = Enum.GetNames(typeof(DateSection));
            DateSection ds;
            ListItem item;
            foreach (string n in names)
            {
                ds = (DateSection)Enum.Parse(typeof(DateSection), n);
                // Values are member names and texts come from getDateSectionDisplayText, so 季度
                // shows as 季.
                item = new ListItem(getDateSectionDisplayText(ds), n);
                list.Items.Add(item);
            }
        }

        public static string getDatePartDisplayText(DatePart datePart)
        {
            switch (datePart)
            {
                // 前几, 当前 and 后几 become the prefixes 上, 本 and 下, which combine with a date section
                // such as 月. 过去 and 未来 keep their names.
                case DatePart.前几: return "上";
                case DatePart.当前: return "本";
                case DatePart.后几: return "下";
                case DatePart.过去: return "过去";
                case DatePart.未来: return "未来";
                default: throw new Exception("意外的DatePart枚举值！");
            }
        }

        public static string getDateSectionDisplayText(DateSection dateSection)
        {
            switch (dateSection)
            {
                case DateSection.月: return "月";
                case DateSection.周: return "周";
                case DateSection.季度: return "季";
                case DateSection.年: return "年";
                case DateSection.日: return "日";
                default: throw new Exception("意外的DateSection枚举值！");
            }
        }

        /// <summary>
        /// 调用弹出式帮助
        /// </summary>
        /// <param name="subject"></param>
        public static void ProcessPopHelp(string subject)
        {
            // Registers a startup call ShowPopHelp(subject, 3000) under the key ShowPopHelp, so it
            // is added at most once per page. The current handler must be a Page for the cast.
            if (AllowShowPopHelp(subject))
            {
                Page pg = (Page)HttpContext.Current.Handler;
                pg.ClientScript.RegisterStartupScript(typeof(Page), "ShowPopHelp",
                    "ShowPopHelp('" + subject + "', 3000);", true);
            }
        }

        public static bool AllowShowPopHelp(string subject)
        {
            // Both the system switch and the user's context must allow help. A user with no saved
            // PopHelper sees every subject.
            if (!Vars.AllowPopHelp || !UserContext.AllowPopHelper)
            {
                return false;
            }
            PopHelper ph = (PopHelper)HttpContext.Current.Profile.GetPropertyValue("PopHelper");
            return ph == null || ph.AllowShow(subject);
        }

        /// <summary>
        /// Makes clicking or focusing each input check btn on the client. The jQuery selector
        /// matches only while btn is enabled, and controls of other types are ignored.
        /// </summary>
        public static void SetAutoCheck(Control btn, params Control[] ctls)
        {
            foreach (Control ctl in ctls)
            {
                if (ctl is DropDownList)
                {
                    ((DropDownList)ctl).Attributes["onclick"] = "$('#" + btn.ClientID + ":enabled').prop('checked', true);";
                }
                else if (ctl is TextBox)
                {
                    ((TextBox)ctl).Attributes["onfocus"] = "$('#" + btn.ClientID + ":enabled').prop('checked', true);";
                }
                else if (ctl is RadioButton)
                {
                    ((RadioButton)ctl).Attributes["onclick"] = "$('#" + btn.ClientID + ":enabled').prop('checked', true);";
                }
            }
        }

        /// <summary>
        /// Formats the period from dt1 to dt2 as short text. If the period spans at most one
        /// minute, hour, day, month or year and the chosen end lies on that unit, only dt1 is
        /// returned in that unit's format. Otherwise both ends are returned in the coarsest format
        /// they both sit on, joined by ～. Front tests dt2 and Behind tests dt1; an exact full-unit
        /// span starting on a boundary also qualifies.
        /// </summary>
        public static string getTimeSpanText(DateTime dt1, DateTime dt2, ItemLocation location)
        {
            TimeSpan ts = dt2.Subtract(dt1);
            if (ts.TotalMinutes <= 1)
            {
                // && binds tighter than ||, so each clause is either the exact-span test or one
                // location test. For example, 10:05:00 to 10:06:00 is one whole minute from a
                // whole minute, so dt1 is shown in yy-M-d H:mm form.
                if (ts.TotalMinutes == 1 && dt1.Second == 0 || location == ItemLocation.Front && dt2.Second == 0 || location == ItemLocation.Behind && dt1.Second == 0)
                {
                    return dt1.ToString("yy-M-d H:mm");
                }
            }
            else if (ts.TotalHours <= 1)
            {
                if (ts.TotalHours == 1 && dt1.Second == 0 && dt1.Minute == 0 || location == ItemLocation.Front && dt2.Second == 0 && dt2.Minute == 0 || location == ItemLocation.Behind && dt1.Second == 0 && dt1.Minute == 0)
                {
                    return dt1.ToString("yy-M-d H时");
                }
            }
            else if (ts.TotalDays <= 1)
            {
                if (ts.TotalDays == 1 && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0 || location == ItemLocation.Front && dt2.Hour == 0 && dt2.Minute == 0 && dt2.Second == 0 || location == ItemLocation.Behind && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0)
                {
                    return dt1.ToString("yyyy-M-d");
                }
            }
            else if (dt1.AddMonths(1) >= dt2)
            {
                if (dt1.AddMonths(1) == dt2 && dt1.Day == 1 && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0 || location == ItemLocation.Front && dt2.Day == 1 && dt2.Hour == 0 && dt2.Minute == 0 && dt2.Second == 0 || location == ItemLocation.Behind && dt1.Day == 1 && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0)
                {
                    return dt1.ToString("yyyy年M月");
                }
            }
            else if (dt1.AddYears(1) >= dt2)
            {
                if (dt1.AddYears(1) == dt2 && dt1.Month == 1 && dt1.Day == 1 && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0 || location == ItemLocation.Front && dt2.Month == 1 && dt2.Day == 1 && dt2.Hour == 0 && dt2.Minute == 0 && dt2.Second == 0 || location == ItemLocation.Behind && dt1.Month == 1 && dt1.Day == 1 && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0)
                {
                    return dt1.ToString("yyyy年");
                }
            }

            string formatStr;
            // The fallback picks the coarsest unit both ends sit on. For example, 08:00:00 to
            // 17:30:00 has zero seconds but not zero minutes on both ends, so both show as yy-M-d
            // H:mm.
            if (dt1.Month == 1 && dt1.Day == 1 && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0
                 && dt2.Month == 1 && dt2.Day == 1 && dt2.Hour == 0 && dt2.Minute == 0 && dt2.Second == 0)
            {
                formatStr = "yyyy";
            }
            else if (dt1.Day == 1 && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0
                    && dt2.Day == 1 && dt2.Hour == 0 && dt2.Minute == 0 && dt2.Second == 0)
            {
                formatStr = "yy年M月";
            }
            else if (dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0
                    && dt2.Hour == 0 && dt2.Minute == 0 && dt2.Second == 0)
            {
                formatStr = "yy-M-d";
            }
            else if (dt1.Minute == 0 && dt1.Second == 0 && dt2.Minute == 0 && dt2.Second == 0)
            {
                formatStr = "yy-M-d H时";
            }
            else if (dt1.Second == 0 && dt2.Second == 0)
            {
                formatStr = "yy-M-d H:mm";
            }
            else
            {
                formatStr = "yy-M-d H:mm:ss";
            }

            // The ends are joined by the full-width ～.
            return dt1.ToString(formatStr) + "～" + dt2.ToString(formatStr);
        }

        /// <summary>
        /// Serves auto-complete suggestions. A numeric srcId is a field ID whose AutoComplete
        /// setting names the source templet and field. The result is that field's values starting
        /// with prefixText, narrowed by the named filter and by dynamic conditions filled from
        /// context. srcId UserName lists user names, or real names when EnRealName is set. An
        /// unknown field or templet, an unreadable source field or any other srcId gives null.
        /// </summary>
        public static string[] GetCompletionList(string prefixText, int count, string srcId, string context)
        {
            int fid;
            if (int.TryParse(srcId, out fid))
            {
                ims.Model.Field f = ims.DAL.Field.getFieldById(fid);
                if (f == null) { return null; }
                // .Value throws if the field has no AutoComplete setting.
                AutoComplete ac = f.AutoComplete.Value;
                ims.Model.Templet t = ims.DAL.Templet.getTemplet(ac.TempletTable);
                if (t != null)
                {
                    ims.Model.Field f1 = ims.DAL.Field.getField(t.ID, ac.FieldName);
                    // The source field must be readable by the current user, or nothing is
                    // returned.
                    if (f1 != null && Power.IsReadableField(f1))
                    {
                        Filter fl = null;
                        if (!string.IsNullOrEmpty(context))
                        {
                            // context is a |-separated list of key:base64 pairs, where keys are
                            // field IDs or attribute field names. Pairs with an empty value are
                            // dropped, so "12:v|13:" keeps key 12 with v decoded and drops 13.
                            string[] kvs = context.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            Dictionary<string, string> tags = new Dictionary<string, string>(kvs.Length);
                            string[] kv;
                            string v;
                            foreach (string kvp in kvs)
                            {
                                kv = kvp.Split(new char[] { ':' });
                                v = kv[1];
                                if (!string.IsNullOrEmpty(v))
                                {
                                    // A repeated key makes Dictionary.Add throw.
                                    tags.Add(kv[0], funcs.DecodeBase64(v));
                                }
                            }

                            // A named filter is cloned with funcs.FullClone before conditions are
                            // appended, so the templet's own filter is not changed. An unknown
                            // name falls back to an empty filter.
                            if (string.IsNullOrEmpty(ac.Filter))
                            {
                                fl = new Filter();
                            }
                            else
                            {
                                fl = t.Filters.Find(item => item.Name == ac.Filter);
                                if (fl == null)
                                {
                                    fl = new Filter();
                                }
                                else
                                {
                                    fl = (Filter)funcs.FullClone(fl);
                                }
                            }
                            // The logic operators are appended after the named filter's own, in
                            // step with the conditions that follow.
                            fl.LogicOperators.AddRange(ac.LogicOperators);
                            foreach (DynCondition dc in ac.DynConditions)
                            {
                                ims.Model.Field f2 = ims.DAL.Field.getField(f.TempletId, dc.TargetField);
                                // Attribute targets take their value as follows: 息录人员 uses the
                                // sent value or else the current user; 最后修改人员 always the current
                                // user; 息录时间 the current time; 保密级别 and 对象ID only a sent value.
                                if (f2.DataType == DataType.属性)
                                {
                                    switch ((BaseAttribute)f2.Argument)
                                    {
                                        case BaseAttribute.息录人员:
                                            if (tags.ContainsKey(f2.FieldName))
                                            {
                                                v = tags[f2.FieldName];
                                            }
                                            else
                                            {
                                                v = funcs.getCurrentUserName();
                                            }
                                            break;
                                        case BaseAttribute.最后修改人员: v = funcs.getCurrentUserName(); break;
                                        case BaseAttribute.息录时间: v = DateTime.Now.ToString(); break;
                                        case BaseAttribute.保密级别:
                                        case BaseAttribute.对象ID:
                                            if (!tags.ContainsKey(f2.FieldName))
                                            {
                                                continue;
                                            }
                                            v = tags[f2.FieldName];
                                            break;
                                        default: continue;
                                    }
                                }
                                else
                                {
                                    // Ordinary fields are looked up in context by field ID. A
                                    // condition whose field was not sent is left out.
                                    if (!tags.ContainsKey(f2.ID.ToString()))
                                    {
                                        continue;
                                    }
                                    v = tags[f2.ID.ToString()];
                                }
                                FilterCondition fc = new FilterCondition();
                                fc.FieldName = dc.SourceField;
                                fc.Operator = dc.Operator;
                                fc.Value1 = v;
                                fl.Filters.Add(fc);
                            }
                        }
                        else if (!string.IsNullOrEmpty(ac.Filter))
                        {
                            fl = t.Filters.Find(item => item.Name == ac.Filter);
                            if (fl == null)
                            {
                                fl = new Filter();
                            }
                            else
                            {
                                fl = (Filter)funcs.FullClone(fl);
                            }
                        }
                        else
                        {
                            fl = new Filter();
                        }
                        // The prefix condition is joined with And. An empty prefix gets Not使用, so
                        // the values are not restricted by prefix.
                        fl.LogicOperators.Add(LogicOperator.And);
                        FilterCondition c = new FilterCondition();
                        c.DataType = f1.DataType;
                        c.FieldName = f1.FieldName;
                        c.Operator = string.IsNullOrEmpty(prefixText) ? CondOperator.Not使用 : CondOperator.开始于;
                        c.Value1 = prefixText;
                        fl.Filters.Add(c);
                        fl.TempletID = t.ID;

                        SortSetting ss;
                        // An attribute field name parses straight to the SortAccording member of
                        // the same name. Any other name sorts by that custom field.
                        if (ims.DAL.Field.IsAttrField(ac.SortField))
                        {
                            ss = new SortSetting((SortAccording)Enum.Parse(typeof(SortAccording), ac.SortField), ac.SortField, ac.SortDirection);
                        }
                        else
                        {
                            ss = new SortSetting(SortAccording.自定义字段, ac.SortField, ac.SortDirection);
                        }

                        // count limits how many values are returned.
                        StringCollection sc = ims.DAL.ObjItem.getFieldValues(fl, f1.FieldName, ss, count, true);
                        return funcs.StringCollToArray(sc);
                    }
                }
            }
            else if (srcId == "UserName")
            {
                Dictionary<string, string> users = ims.DAL.UserAndRole.getUsers();
                StringCollection sc = new StringCollection();
                // With EnRealName the real names are searched, otherwise the user names. Matching
                // uses a case-sensitive Contains anywhere in the name, and the loop stops once
                // count names are collected.
                if (Vars.EnRealName)
                {
                    if (string.IsNullOrEmpty(prefixText))
                    {
                        foreach (KeyValuePair<string, string> kvp in users)
                        {
                            if (!string.IsNullOrEmpty(kvp.Value))
                            {
                                sc.Add(kvp.Value);
                            }
                            if (sc.Count >= count)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        foreach (KeyValuePair<string, string> kvp in users)
                        {
                            if (kvp.Value.Contains(prefixText))
                            {
                                sc.Add(kvp.Value);
                            }
                            if (sc.Count >= count)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(prefixText))
                    {
                        foreach (KeyValuePair<string, string> kvp in users)
                        {
                            sc.Add(kvp.Key);
                            if (sc.Count >= count)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        foreach (KeyValuePair<string, string> kvp in users)
                        {
                            if (kvp.Key.Contains(prefixText))
                            {
                                sc.Add(kvp.Key);
                            }
                            if (sc.Count >= count)
                            {
                                break;
                            }
                        }
                    }
                }
                return funcs.StringCollToArray(sc);
            }
            return null;
        }

        /// <summary>
        /// Fills a detail template for one record in four passes. Related query tokens
        /// ($ref.[field], $ref.OrderNumber, optional .R) come first, then the record's own [field]
        /// tokens, then $Name$ variables and record properties. Last, links nested inside links are
        /// flattened. The record's templet must exist, because its ViewSetting is read without a
        /// null check.
        /// </summary>
        public static string getDetailHtml(string html, ims.Model.ObjItem objItem)
        {
            ims.Model.Templet t = ims.DAL.Templet.getTempletById(objItem.TempletId);
            StringBuilder muliRow;
            //处理子表数据
            if (t.ViewSetting.Querys != null && t.ViewSetting.Querys.Count > 0)
            {
                string refName;
                string expr;
                int mstart;
                int mend;
                foreach (RelatedQuery query in t.ViewSetting.Querys)
                {
                    refName = query.RefName;
                    // expr matches RefName.[field] or RefName.OrderNumber, optionally followed by
                    // .R. Field names are 7 to 21 word characters, and $ in RefName is escaped for
                    // the regex.
                    expr = refName.Replace("$", "\\$") + "\\.((\\[(?<fieldName>\\w{7,21})\\])|OrderNumber)(\\.R)?";
                    // Only the first occurrence of the reference decides whether the tokens sit in
                    // a table row.
                    int i = html.IndexOf(refName + ".");
                    if (i != -1)
                    {
                        // The row runs from the nearest <tr before the token to the first /tr>
                        // after it, and the + 4 later includes the closing /tr>.
                        mstart = html.Substring(0, i).LastIndexOf("<tr", StringComparison.OrdinalIgnoreCase);
                        mend = html.IndexOf("/tr>", i + 4, StringComparison.OrdinalIgnoreCase);
                        bool isMatch = false;
                        if (mstart > -1 && mend > mstart)
                        {
                            string rowMark = html.Substring(mstart, mend - mstart + 4);
                            // The row repeats per record only when it holds as many references as
                            // <td cells and exactly one row end.
                            bool sameElms = Regex.Matches(rowMark, refName.Replace("$", "\\$") + "\\.").Count == Regex.Matches(rowMark, @"<td\b").Count;
                            isMatch = sameElms && Regex.Matches(rowMark, @"/tr>").Count == 1;
                            if (isMatch)//formId在表格行中
                            {
                                muliRow = new StringBuilder();
                                List<ims.Model.ObjItem> subObjs = getQueryObjItems(query, objItem);
                                // A missing source templet, named filter or target field makes
                                // getQueryObjItems return null, which leaves this query's tokens
                                // as written.
                                if (subObjs == null) { continue; }
                                // With no records, the enclosing table becomes &nbsp; if it holds
                                // no nested table. Otherwise only the tokens are removed. Errors
                                // while locating the table are ignored.
                                if (subObjs.Count == 0)
                                {
                                    try
                                    {
                                        mstart = html.Substring(0, mstart).LastIndexOf("<table ", StringComparison.OrdinalIgnoreCase);
                                        mend = html.IndexOf("</table>", mend, StringComparison.OrdinalIgnoreCase);
                                        if (sameElms && mstart > -1 && mend > -1 && html.Substring(mstart + 6, mend - mstart).IndexOf("<table ", StringComparison.OrdinalIgnoreCase) == -1)
                                        {
                                            // The + 8 is the length of </table>, so the whole
                                            // table is removed.
                                            html = html.Remove(mstart, mend - mstart + 8).Insert(mstart, "&nbsp;");
                                        }
                                        else
                                        {
                                            html = Regex.Replace(html, expr, "", RegexOptions.IgnoreCase);
                                        }
                                    }
                                    catch { }
                                }
                                else if (Regex.IsMatch(rowMark, refName.Replace("$", "\\$") + "\\.\\[(?<fieldName>\\w{7,21})\\].R", RegexOptions.IgnoreCase))
                                {
                                    for (int j = 0; j < subObjs.Count; j++)
                                    {
                                        string ss = Regex.Replace(Regex.Replace(rowMark, "(?<varname>\\$[dD][0-9])\\.\\[(?<fieldName>\\w{7,21})\\](\\.R)?"
                                            , delegate(Match m)
                                            {
                                                if (m.Groups["varname"].Value == refName)
                                                {
                                                    return getValueByField(subObjs[j], m.Groups["fieldName"].Value) ?? "";
                                                }
                                                return "";
                                            }, RegexOptions.IgnoreCase), refName.Replace("$", "\\$") + "\\.OrderNumber", delegate { return (j + 1).ToString(); }, RegexOptions.IgnoreCase);
                                        muliRow.Append(ss);
                                    }
                                    // The template row, from its <tr through /tr>, is replaced by
                                    // the generated rows.
                                    html = html.Substring(0, mstart) + muliRow.ToString() + html.Substring(mend + 4);
                                }
                                else
                                {
                                    // Without .R the row stays single, and every token takes the
                                    // first record's value.
                                    html = Regex.Replace(html, expr, delegate(Match m)
                                    {
                                        string fieldName = m.Groups["fieldName"].Value;
                                        return getValueByField(subObjs[0], fieldName) ?? "";
                                    });
                                }
                            }
                        }
                        // Tokens outside a repeating row are replaced in place. A plain token uses
                        // the first record. A .R token lists every record's value joined by 、,
                        // with no separator after picture thumbnails.
                        if (!isMatch)
                        {
                            List<ims.Model.ObjItem> subObjs = getQueryObjItems(query, objItem);
                            if (subObjs != null)
                            {
                                if (subObjs.Count == 0)
                                {
                                    html = Regex.Replace(html, expr, "", RegexOptions.IgnoreCase);
                                    continue;
                                }
                                else
                                {
                                    html = Regex.Replace(html, expr, delegate(Match m)
                                    {
                                        string fieldName = m.Groups["fieldName"].Value;
                                        string val;
                                        if (m.Value.EndsWith(".R", StringComparison.OrdinalIgnoreCase))
                                        {
                                            muliRow = new StringBuilder();
                                            foreach (ims.Model.ObjItem oi in subObjs)
                                            {
                                                val = getValueByField(oi, fieldName);
                                                if (val == null)
                                                {
                                                    // A field missing from the source templet leaves the
                                                    // token text as written.
                                                    return m.Value;
                                                }
                                                // Records with an empty value are skipped rather
                                                // than leaving an empty slot.
                                                if ("" != val)
                                                {
                                                    muliRow.Append(val);
                                                    muliRow.Append(val.Contains("imgBlock") ? "" : "、");
                                                }
                                            }
                                            return muliRow.ToString().TrimEnd('、');
                                        }
                                        else
                                        {
                                            return getValueByField(subObjs[0], fieldName) ?? m.Value;
                                        }
                                    }, RegexOptions.IgnoreCase);
                                }
                            }
                        }
                    }
                }
            }

            //处理字段数据
            html = Regex.Replace(html, "\\[(?<fieldName>\\w{7,21})\\]", delegate(Match m)
            {
                // [name] becomes the record's value through getValueByField, and an unknown name
                // keeps its brackets. A leading underscore in the name selects the alternate
                // rendering.
                return getValueByField(objItem, m.Groups["fieldName"].Value) ?? m.Value;
            });

            //处理全局变量
            html = Regex.Replace(html, "\\$[a-zA-Z]{2,16}\\$", delegate(Match m)
            {
                // Variable members are tried first, then the record's own properties. Unknown
                // names stay as written. The match ignores case, but Enum.IsDefined and the switch
                // need the exact spelling.
                string vn = m.Value.Trim('$');
                if (Enum.IsDefined(typeof(Variable), vn))
                {
                    return ims.DAL.ObjItem.getVariableValue((Variable)Enum.Parse(typeof(Variable), vn));
                }
                switch (vn)
                {
                    case "TID": return objItem.TempletId.ToString();
                    case "ID": return objItem.ID.ToString();
                    case "BuildBy": return objItem.Builder;
                    case "ModifiedAt": return ims.BLL.Comm.getDateTimeString(objItem.LastModified, DateTimeType.Minute);
                    case "ModifiedBy": return objItem.LastMender;
                    case "SecLevel": return objItem.SecLevel.ToString();
                    case "CurrentUser": return funcs.getCurrentUserName();
                    // The current time uses the culture's short general format g.
                    case "CurrentTime": return DateTime.Now.ToString("g");
                    default: return m.Value;
                }
            }, RegexOptions.IgnoreCase);

            // Flattens nested links. For an <a> whose content contains another <a>…</a>, every
            // inner a tag is removed and the outer tag kept, so <a x><a y>t</a></a> becomes <a
            // x>t</a>. Links without nesting are unchanged.
            return Regex.Replace(html, @"(?<start><a [^>]*>)(?<inner>((?<link><a[^>]*>.*?</a>)|.)*?)</a>"
                , delegate(Match m)
                {
                    return m.Groups["link"].Success ? m.Groups["start"].Value + new Regex(@"<(/?a[^>]*)?>"
                        , RegexOptions.IgnoreCase).Replace(m.Groups["inner"].Value, "") + "</a>" : m.Value;
                }, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Builds the filter for a related query and loads its records sorted by the query's sort
        /// field. Without dynamic conditions it uses the named filter as is, passes a null filter
        /// when none is named, and returns null for a name that does not exist. With conditions it
        /// clones the named filter, or starts an empty one, and appends one condition per
        /// DynCondition valued from the current record.
        /// </summary>
        private static List<ims.Model.ObjItem> getQueryObjItems(RelatedQuery rq, ims.Model.ObjItem objItem)
        {
            //如果填了Filter名称，则查找Filter
            ims.Model.Templet t1 = ims.DAL.Templet.getTemplet(rq.TempletTable);
            if (t1 == null)
            {
                return null;
            }
            Filter fl = null;
            bool hasCond = rq.DynConditions != null && rq.DynConditions.Count > 0;
            if (!hasCond)
            {
                if (!string.IsNullOrEmpty(rq.Filter))
                {
                    fl = t1.Filters.Find(item => item.Name == rq.Filter);
                    if (fl == null) { return null; }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(rq.Filter))
                {
                    fl = t1.Filters.Find(item => item.Name == rq.Filter);
                    if (fl != null)
                    {
                        fl = (Filter)funcs.FullClone(fl);
                    }
                }
                if (fl == null)
                {
                    fl = new Filter();
                    fl.TempletID = t1.ID;
                }
                // Only the clone is renamed, so the templet's filter keeps its name.
                fl.Name = "『" + t1.Name + "』的查询结果";
                foreach (DynCondition dc in rq.DynConditions)
                {
                    FilterCondition fc = new FilterCondition();
                    // Indexes continue after the filter's own conditions, 1-based: a filter with
                    // two conditions numbers the next one 3.
                    fc.CondIndex = Convert.ToByte(fl.Filters.Count + 1);
                    fc.FieldName = dc.SourceField;
                    string targetField = dc.TargetField;
                    ims.Model.Field tf = ims.DAL.Field.getField(objItem.TempletId, targetField);
                    // A target field missing from the record's templet abandons the whole query
                    // with null.
                    if (tf == null)
                    {
                        return null;
                    }
                    fc.DataType = tf.DataType;
                    fc.Operator = dc.Operator;
                    object val = null;
                    // Attribute fields take their value from the record's properties. Other fields
                    // scan Data by FieldName, and the value stays null when the field is absent.
                    if (tf.DataType == DataType.属性)
                    {
                        val = ims.DAL.ObjItem.getAttrValue(objItem, (BaseAttribute)tf.Argument);
                    }
                    else
                    {
                        foreach (KeyValuePair<ims.Model.Field, object> kvp in objItem.Data)
                        {
                            if (kvp.Key.FieldName == targetField)
                            {
                                val = kvp.Value;
                                break;
                            }
                        }
                    }
                    if (tf.DataType == DataType.是否)
                    {
                        // For 是否 the value goes to BoolValue, and the cast needs a bool.
                        fc.BoolValue = (bool)val;
                    }
                    else
                    {
                        fc.Value1 = funcs.ObjectToString(val);
                    }
                    fl.Filters.Add(fc);
                }
                fl.LogicOperators.AddRange(rq.LogicOperators);
            }
            return ims.DAL.ObjItem.getObjItems(fl, new SortSetting(SortAccording.自定义字段, rq.SortField, rq.SortDirection));
        }

        /// <summary>
        /// Renders one field of a record for getDetailHtml. A leading underscore asks for the
        /// alternate form: original-size images for 图片 and an uppercase amount via
        /// NumTool.ConvertSum for Double fields; other types ignore it. Returns null when the
        /// record's templet has no such field.
        /// </summary>
        private static string getValueByField(ims.Model.ObjItem objItem, string fieldTag)
        {
            // TrimStart removes every leading underscore, so _x and __x name the same field.
            string fieldName = fieldTag.TrimStart('_');
            ims.Model.Field f = ims.DAL.Field.getField(objItem.TempletId, fieldName);
            if (f != null)
            {
                // Non-attribute values come from the Data indexer, so the record must hold this
                // field.
                object val = f.DataType == DataType.属性 ? ims.DAL.ObjItem.getAttrValue(objItem, (BaseAttribute)f.Argument) : objItem.Data[f];
                if (f.DataType == DataType.图片 || ims.DAL.Field.getDbtype(f) == DbType.Double)
                {
                    if (fieldTag.StartsWith("_"))
                    {
                        // The alternate forms check readability here, because they do not go
                        // through makeValueHtml's check.
                        if (!Power.IsReadableField(f))
                        {
                            return "<div class='hideValue'>******</div>";
                        }
                        if (f.DataType == DataType.图片)
                        {
                            return getOriPhotoHtml((string)val);
                        }
                        return getNumberUpperCase(val, ims.DAL.Field.getNumFormat(f));
                    }
                }
                string re = makeValueHtml(f, objItem.ID, val);
                // makeValueHtml's &nbsp; marker becomes an empty string, so templates show nothing
                // for an empty value.
                return re == "&nbsp;" ? "" : re;
            }
            return null;
        }

        /// <summary>
        /// 生成数字大写
        /// </summary>
        /// <param name="value"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static string getNumberUpperCase(object value, NumberFormat format)
        {
            // Only a boxed double converts. Any other type, int and decimal included, gives an
            // empty span.
            if (value is double)
            {
                return "<span>" + NumTool.ConvertSum((double)value, format) + "</span>";
            }
            return "<span></span>";
        }

        /// <summary>
        /// 制作图片缩图块Html
        /// </summary>
        /// <param name="strFiles"></param>
        /// <returns></returns>
        public static string getOriPhotoHtml(string strFiles)
        {
            // Images after the first are preceded by &nbsp;, and comparing the length with <span>
            // tells whether one was already written. Entries not of the form name#storedFile are
            // skipped.
            StringBuilder sb = new StringBuilder("<span>");
            if (!string.IsNullOrEmpty(strFiles))
            {
                string[] phs = strFiles.Split('|');
                string[] vs;
                foreach (string ph in phs)
                {
                    if (!string.IsNullOrEmpty(ph))
                    {
                        vs = ph.Split('#');
                        if (vs.Length == 2)
                        {
                            if (sb.Length > "<span>".Length)
                            {
                                sb.Append("&nbsp;");
                            }
                            sb.Append("<img src='UploadPicts/" + Vars.DatabaseType + "/" + attrEncode(vs[1]) + "' alt='" + attrEncode(vs[0]) + "' />");
                        }
                    }
                }
            }
            sb.Append("</span>");
            return sb.ToString();
        }

        public static string getSpecialText(SpecialText specialText)
        {
            switch (specialText)
            {
                // 邮件地址 shows as 电子邮箱; the other kinds keep their names.
                case SpecialText.邮件地址: return "电子邮箱";
                case SpecialText.手机号码: return "手机号码";
                case SpecialText.QQ号码: return "QQ号码";
                case SpecialText.MSN号码: return "MSN号码";
                case SpecialText.用户名: return "用户名";
                default: throw new Exception("意外的SpecialText枚举值！");
            }
        }

        /// <summary>
        /// 发送系统错误通知给管理员邮箱
        /// </summary>
        /// <param name="msg"></param>
        public static void ErrorNotify(string msg)
        {
            // Sends only when error mail is enabled and the system address differs from the
            // developer address in configuration. Passing true lets a failed send retry through
            // the developer server.
            if (Vars.EmailNotifyOnError && Vars.SmtpInfo.Email != MailTask.DeveloperSmtp.Email)
            {
                AsynSendMail(Vars.SmtpInfo.Email, msg,
                    Vars.OrgName + Vars.SysName + "错误通知", Vars.OrgName + Vars.SysName, true);
            }
        }

        /// <summary>
        /// 异步发送邮件
        /// </summary>
        /// <param name="toAddrs"></param>
        /// <param name="content"></param>
        /// <param name="subject"></param>
        /// <param name="sender"></param>
        public static void AsynSendMail(string toAddrs, string content, string subject, string sender, bool tryDeveloperSmtpOnError)
        {
            // The mail runs on a background thread at below-normal priority, so the request does
            // not wait for SMTP and the thread does not keep the process alive. The body is HTML
            // and has no attachments. MailTask logs its own send failures, so this catch only
            // covers creating or starting the thread.
            try
            {
                MailTask mailTask = new MailTask(toAddrs, content, subject, sender, null, true, tryDeveloperSmtpOnError);
                Thread thread = new Thread(mailTask.AsynSendMail);
                thread.IsBackground = true;
                thread.Priority = ThreadPriority.BelowNormal;
                thread.Start();
            }
            catch (Exception e)
            {
                funcs.ErrorLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " " + sender + " 邮件发送失败：" + e.Message);
            }
        }

        /// <summary>
        /// Adds every BaseAttribute except 对象ID, and also leaves out 保密级别 when excludeSecLevel is
        /// true. The display name is the text and the member name the value; existing items are
        /// kept.
        /// </summary>
        public static void AppendAttrItems(ListControl ddl, bool excludeSecLevel)
        {
            BaseAttribute ba;
            foreach (string item in Enum.GetNames(typeof(BaseAttribute)))
            {
                ba = (BaseAttribute)Enum.Parse(typeof(BaseAttribute), item);
                if (ba != BaseAttribute.对象ID)
                {
                    if (!excludeSecLevel || ba != BaseAttribute.保密级别)
                    {
                        ddl.Items.Add(new ListItem(ims.DAL.Field.getBaseAttrName(ba), item));
                    }
                }
            }
        }

        public static string getAspnetUser()
        {
            // Returns the Windows account of the current thread, which is the impersonated account
            // when impersonating, not the signed-in web user.
            return WindowsIdentity.GetCurrent().Name;
        }
    }
}
