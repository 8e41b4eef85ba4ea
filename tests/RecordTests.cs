/*
 * Tests record-level ObjItem operations and ExcelHelper exports on records the tests create
 * themselves. AllTypes builds a templet with one field of every DataType, each named after its
 * type, plus a rich-text field 正文. NewDir creates directories and their powers through SQL, and
 * Save stores a record and reads it back. Permissions are steered by granting the 匿名用户 role
 * powers, or by writing TempletPowers and Fields rows directly and then clearing the power cache.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Web;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using ims.BLL;
using ims.Model;
using Xunit;
using Db = ims.DAL.Db;
using ObjItem = ims.BLL.ObjItem;
using Templet = ims.BLL.Templet;
using Dir = ims.BLL.Dir;

/// <summary>Records, directories and Excel (ObjItem.cs and ExcelHelper.cs on given records).</summary>
public class RecordTests
{
    /// <summary>A templet with a field of every data type (named as the type), readable by anonymous users with power op.</summary>
    public static Dictionary<string, ims.Model.Field> AllTypes(string name, OperatePower op)
    {
        int tid = TempletTests.NewTemplet(name, 0);
        TempletTests.Grant("匿名用户", tid, op);
        Dictionary<string, ims.Model.Field> f = new Dictionary<string, ims.Model.Field>();
        Func<DataType, ims.Model.Field, ims.Model.Field> add = (type, field) =>
        {
            // Unnamed fields take the DataType's name, so f["数字"] and the others can be looked up
            // by type name.
            field.Name = field.Name ?? type.ToString();
            field.DataType = type;
            ims.BLL.Field.addField(field, tid, false);
            return f[field.Name] = field;
        };
        add(DataType.文本, new ims.Model.Field { ContentLen = 60, PreView = true });
        add(DataType.数字, new ims.Model.Field { NumberFormat = new NumberFormat { DecimalDigits = 1, UseGroupSeparator = true, Unit = "元" }, PreView = true });
        add(DataType.日期时间, new ims.Model.Field { DateTimeType = DateTimeType.Day });
        add(DataType.单选列表, new ims.Model.Field { Options = new List<string> { "甲", "乙" } });
        add(DataType.多选列表, new ims.Model.Field { Options = new List<string> { "A", "B", "C" } });
        add(DataType.是否, new ims.Model.Field());
        add(DataType.图片, new ims.Model.Field { PreView = true });
        add(DataType.文件, new ims.Model.Field { PreView = true });
        add(DataType.超链接, new ims.Model.Field());
        // The formula and query fields refer to 数字 and 文本, so those must already be added. The
        // formula doubles 数字, e.g. 1234.56 gives 2469.12.
        add(DataType.公式, new ims.Model.Field { Argument = DbType.Double, Formula = f["数字"].FieldName + " * 2" });
        // The query looks up this same table by 文本 and returns 数字. Its displayed value therefore
        // carries the 数字 formatting.
        add(DataType.查询, new ims.Model.Field { Query = new Query { TempletTable = ims.DAL.Templet.getTempletById(tid).TableName, FieldName = f["数字"].FieldName, KeyField = f["文本"].FieldName, TargetField = f["文本"].FieldName } });
        add(DataType.自动编号, new ims.Model.Field());
        add(DataType.特殊文本, new ims.Model.Field { Argument = SpecialText.邮件地址 });
        add(DataType.变量, new ims.Model.Field { Argument = Variable.SysName });
        // The explicit Name keeps this second text field from replacing f["文本"].
        add(DataType.文本, new ims.Model.Field { Name = "正文", EnEditor = true, PreView = true });
        ims.Model.Templet t = ims.DAL.Templet.getTempletById(tid);
        t.FirstIdenField = f["文本"].FieldName;
        ims.DAL.Templet.Update(t);
        return f;
    }

    /// <summary>A directory; anonymous users get the power op on it (None: no row).</summary>
    public static int NewDir(string name, OperatePower op)
    {
        int dir = Db.Insert("INSERT INTO Dirs (DirName, ParentID) VALUES (@p0, 0)", name);
        if (op != OperatePower.None)
            Db.Execute("INSERT INTO DirPowers (Role, DirID, Power) VALUES ('匿名用户', @p0, @p1)", dir, (int)op);
        // Power lookups are cached, so the cache is cleared for the new directory power to take
        // effect.
        ims.DAL.Power.ClearPowerCache();
        return dir;
    }

    /// <summary>Saves a record of the AllTypes templet with the given text and number.</summary>
    public static ims.Model.ObjItem Save(Dictionary<string, ims.Model.Field> f, string text, double number, int dir = -1)
    {
        ims.Model.ObjItem o = new ims.Model.ObjItem { TempletId = f["文本"].TempletId, DirId = dir };
        o.Data[f["文本"]] = text;
        o.Data[f["数字"]] = number;
        ims.DAL.ObjItem.saveObjItem(o);
        // Reloads the record so the returned item carries its ID and its stored values.
        return ims.DAL.ObjItem.getObjItem(o.TempletId, o.ID, true);
    }

    [Fact]
    public void ValueStringsAndIdentificationsForEveryDataType()
    {
        Web.Run(null, () =>
        {
            var f = AllTypes("显示", OperatePower.Read);
            ims.Model.ObjItem o = new ims.Model.ObjItem { TempletId = f["文本"].TempletId };
            o.Data[f["文本"]] = new string('长', 55);
            o.Data[f["数字"]] = 1234.56;
            o.Data[f["日期时间"]] = new DateTime(2026, 3, 4, 5, 6, 7);
            o.Data[f["单选列表"]] = "乙";
            o.Data[f["多选列表"]] = "|A|C|";
            o.Data[f["是否"]] = true;
            o.Data[f["图片"]] = "猫.jpg#s1.jpg|狗.jpg#s2.jpg";
            o.Data[f["文件"]] = "合同.doc#s3.doc";
            o.Data[f["超链接"]] = "example.com|例子";
            o.Data[f["特殊文本"]] = "a@b.c";
            o.Data[f["正文"]] = "<p>" + new string('富', 60) + "</p>";
            o = ims.DAL.ObjItem.getObjItem(o.TempletId, ims.DAL.ObjItem.saveObjItem(o), true);

            Func<string, string> show = type => ObjItem.getValueString(f[type], o.Data[f[type]]);
            Assert.Equal(new string('长', 55), show("文本"));
            // One decimal digit, a group separator and the unit: 1234.56 becomes "1,234.6元".
            Assert.Equal("1,234.6元", show("数字"));
            Assert.Equal("2026-03-04", show("日期时间"));
            Assert.Equal("乙", show("单选列表"));
            // Multi-select values are stored between bars, as in "|A|C|", and shown joined with 、.
            Assert.Equal("A、C", show("多选列表"));
            Assert.Equal("是", show("是否"));
            // File and image values are stored as "name#stored-name" entries separated by bars.
            // Only the names are shown.
            Assert.Equal("猫.jpg、狗.jpg", show("图片"));
            Assert.Equal("合同.doc", show("文件"));
            Assert.Equal("<a href=\"http://example.com\" target='_blank'>例子</a>", show("超链接"));
            Assert.Equal("2469.12", show("公式"));
            Assert.Equal("1,234.6元", show("查询"));
            Assert.Equal("1", show("自动编号"));
            Assert.Equal("a@b.c", show("特殊文本"));
            Assert.Equal(ims.DAL.Comm.Vars.SysName, show("变量"));
            // A DBNull value shows as an empty string.
            Assert.Equal("", ObjItem.getValueString(f["数字"], DBNull.Value));

            // The 55-character text is cut to 50 characters plus "…".
            Assert.Equal(new string('长', 50) + "…", ObjItem.getIdenString(o, false));
            // A record with no identification value falls back to the templet name in 『』.
            Assert.Equal("『显示』", ObjItem.getIdenString(new ims.Model.ObjItem { TempletId = o.TempletId }, false, false));
            ims.Model.Templet t = ims.DAL.Templet.getTempletById(o.TempletId);
            t.FirstIdenField = f["正文"].FieldName;
            // The identification switches to 正文, whose tags are dropped before the same
            // 50-character cut. The three- and four-argument forms now return the ID taken from
            // SecondIdenField.
            t.SecondIdenField = "对象ID";
            ims.DAL.Templet.Update(t);
            Assert.Equal(new string('富', 50) + "…", ObjItem.getIdenString(o, false));
            Assert.Equal(o.ID.ToString(), ObjItem.getIdenString(o, false, false));
            Assert.Equal(o.ID.ToString(), ObjItem.getIdenString(o.TempletId, o.ID, false, false));
        });
    }

    [Fact]
    public void ReIdenConvertsTheNewIdentificationOrRefusesIt()
    {
        Web.Run(null, () =>
        {
            var f = AllTypes("改名", OperatePower.Edit);
            int tid = f["文本"].TempletId;
            ims.Model.ObjItem a = Save(f, "a", 1), b = Save(f, "b", 2);
            Action<string> identifyBy = type =>
            {
                ims.Model.Templet t = ims.DAL.Templet.getTempletById(tid);
                t.FirstIdenField = f[type].FieldName;
                ims.DAL.Templet.Update(t);
            };
            Func<string, object> reIden = iden =>
            {
                // reIdenObjItem converts the text to the type of the first identification field.
                // The value is then read back through that field.
                ObjItem.reIdenObjItem(tid, a.ID, iden);
                ims.Model.Field iden1 = ims.DAL.Field.getFieldById(ims.DAL.Field.getField(tid, (string)ims.DAL.Templet.getAttribute(tid, "FirstIdenField")).ID);
                return ims.DAL.ObjItem.getObjItem(tid, a.ID, true).Data[iden1];
            };
            identifyBy("数字");
            // The unit is stripped and the number kept, so "12.5元" becomes 12.5. Text that is not
            // a number is refused.
            Assert.Equal(12.5, reIden("12.5元"));
            Assert.Equal("输入无效！仅接受有效的数字值。", Assert.Throws<Exception>(() => reIden("十二")).Message);
            identifyBy("日期时间");
            Assert.Equal(new DateTime(2026, 1, 2), reIden("2026-01-02"));
            identifyBy("单选列表");
            Assert.Equal("甲", reIden("甲"));
            // A value outside the field's Options is refused.
            Assert.Equal("指定的值不在预设的选项范围内！", Assert.Throws<Exception>(() => reIden("丙")).Message);

            identifyBy("文本");
            ims.Model.Field text = f["文本"];
            text.AllowRepeat = false;
            // Writes the serialized field straight into Fields.Data so that AllowRepeat = false
            // takes effect.
            ims.DAL.Db.Execute("UPDATE Fields SET Data=@p1 WHERE ID=@p0", text.ID, Db.Serialize(text));
            // "b" already exists on record b, so the rename is refused. The new value "c" is
            // accepted.
            Assert.Equal("字段\"文本\"被设置为不允许重复值，而当前已存在值\"b\"！", Assert.Throws<Exception>(() => reIden("b")).Message);
            Assert.Equal("c", reIden("c"));
        });
    }

    [Fact]
    public void TheFreeLicenceAllowsAThousandRecords()
    {
        Web.Run(null, () =>
        {
            int tid = TempletTests.NewTemplet("限额", 0);
            string table = ims.DAL.Templet.getTempletById(tid).TableName;
            // The limit covers records of every templet, so existing records are counted first.
            int others = 0;
            foreach (ims.Model.Templet t in ims.DAL.Templet.getTemplets())
                others += Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM [" + t.TableName + "]"));
            // The recursive query inserts RecordLimitOnFree - 1 - others rows, bringing the total
            // one below the limit. One more row reaches the limit and OutofRecordLimit turns true.
            Db.Execute("WITH RECURSIVE n(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM n WHERE x < @p0) INSERT INTO [" + table + "] (DirID) SELECT -1 FROM n", Comm.RecordLimitOnFree - 1 - others);
            Assert.False(ObjItem.OutofRecordLimit());
            Db.Execute("INSERT INTO [" + table + "] (DirID) VALUES (-1)");
            Assert.True(ObjItem.OutofRecordLimit());
            // Empties the templet so the extra rows do not count against later tests.
            ims.DAL.ObjItem.ClearObjItem(tid);
        });
    }

    [Fact]
    public void DeletingRecordsUpdatesTheIndexCacheAndClearingNeedsADataAdministrator()
    {
        Web.Run(null, () =>
        {
            var f = AllTypes("删除", OperatePower.Delete);
            int tid = f["文本"].TempletId;
            int[] ids = { Save(f, "a", 1).ID, Save(f, "b", 2).ID, Save(f, "c", 3).ID, Save(f, "d", 4).ID };
            List<ObjIndex> cached = new List<ObjIndex>(Array.ConvertAll(ids, id => new ObjIndex(tid, id)));
            // cached is the same list object the session cache holds, so deletions can be seen
            // shrinking it.
            HttpContext.Current.Session["CurObjIndexes"] = new DataIndexCache(new getData_setting(GettingDataWay.FromOneTemplet, tid), cached);

            ObjItem.delObjItem(tid, ids[0]);
            Assert.Equal(2, ObjItem.delObjItems(tid, ids[1] + "," + ids[2]));
            Assert.Equal(new[] { new ObjIndex(tid, ids[3]) }, cached.ToArray());
            // An ID that is already deleted returns 0. Afterwards the session cache is gone.
            Assert.Equal(0, ObjItem.delObjItems(tid, ids[0].ToString()));
            Assert.Null(HttpContext.Current.Session["CurObjIndexes"]);

            TempletTests.Grant("匿名用户", tid, OperatePower.Add);
            // Add power is not enough to clear a templet, but Delete power is.
            Assert.Equal("没有权限！", Assert.Throws<Exception>(() => ObjItem.ClearObjItem(tid)).Message);
            TempletTests.Grant("匿名用户", tid, OperatePower.Delete);
            ObjItem.ClearObjItem(tid);
            Assert.Empty(ims.DAL.ObjItem.Search(tid, null, null));
        });
    }

    [Fact]
    public void RecordsMoveToADirectoryOnlyWithItsPower()
    {
        Web.Run(null, () =>
        {
            var f = AllTypes("移动", OperatePower.Delete);
            int tid = f["文本"].TempletId;
            int open = NewDir("开放", OperatePower.Add), closed = NewDir("封闭", OperatePower.None);
            ims.Model.ObjItem a = Save(f, "a", 1), b = Save(f, "b", 2), c = Save(f, "c", 3);
            Func<ims.Model.ObjItem, int> dirOf = o => ims.DAL.ObjItem.getObjItem(tid, o.ID, false).DirId;

            ObjItem.RemoveToDir(tid, open, a.ID + "," + b.ID);
            Assert.Equal(new[] { open, open, -1 }, new[] { dirOf(a), dirOf(b), dirOf(c) });
            ObjItem.MoveObjItem(c, open);
            Assert.Equal(open, dirOf(c));
            // The closed directory has no power row, so moving into it is refused.
            Assert.Equal("没有权限！", Assert.Throws<Exception>(() => ObjItem.MoveObjItem(c, closed)).Message);
            Assert.Equal("没有权限！", Assert.Throws<Exception>(() => ObjItem.RemoveToDir(tid, closed, true)).Message);
            // After this call, all three records are back at -1, which has no directory.
            ObjItem.RemoveToDir(tid, -1, true);
            Assert.Equal(new[] { -1, -1, -1 }, new[] { dirOf(a), dirOf(b), dirOf(c) });
            Assert.Equal("开放", Dir.getDirById(open).DirName);
            Assert.Null(Dir.getDirById(-1));
        });
    }

    [Fact]
    public void BatchUpdateAndUpdateOfOneField()
    {
        Web.Run(null, () =>
        {
            var f = AllTypes("批改", OperatePower.Delete);
            int tid = f["文本"].TempletId;
            ims.Model.ObjItem a = Save(f, "a", 1), b = Save(f, "b", 2), c = Save(f, "c", 3);
            Func<ims.Model.ObjItem, object> number = o => ims.DAL.ObjItem.getObjItem(tid, o.ID, false).Data[f["数字"]];

            // The string "7" is converted to 7.0, and the count of updated records is returned.
            Assert.Equal(2, ObjItem.BatchUpdate(f["数字"], "7", new KeyValuePair<int, string>(tid, a.ID + "," + b.ID)));
            Assert.Equal(new object[] { 7.0, 7.0, 3.0 }, new[] { number(a), number(b), number(c) });
            // The index from another templet is ignored, so only one record is updated.
            Assert.Equal(1, ObjItem.BatchUpdate(f["数字"], 8.0, new List<ObjIndex> { new ObjIndex(tid, c.ID), new ObjIndex(tid + 1000, a.ID) }));
            Assert.Equal(8.0, number(c));

            ObjItem.Update(f["数字"], "9.5", a.ID);
            Assert.Equal(9.5, number(a));
            // Computed and generated types cannot be edited.
            foreach (string type in new[] { "自动编号", "变量", "公式", "查询" })
                Assert.Equal("不允许编辑的字段类型！", Assert.Throws<Exception>(() => ObjItem.Update(f[type], "1", a.ID)).Message);
            // Listing the 数字 field in ReadOnlyFields makes the same update fail with 没有权限.
            Db.Execute("UPDATE TempletPowers SET ReadOnlyFields=@p1 WHERE TempletID=@p0", tid, f["数字"].ID.ToString());
            ims.DAL.Power.ClearPowerCache();
            Assert.Equal("没有权限！", Assert.Throws<Exception>(() => ObjItem.Update(f["数字"], "1", a.ID)).Message);
        });
    }

    [Fact]
    public void CloneObjItemRenamesInTheSameDirectoryAndRefusesUnrepeatableFields()
    {
        Web.Run(null, () =>
        {
            var f = AllTypes("复制", OperatePower.Delete);
            int tid = f["文本"].TempletId;
            int dir = NewDir("复制到", OperatePower.Add);
            ims.Model.ObjItem a = Save(f, "报告", 1);

            Func<ims.Model.ObjItem, string> iden = o => ObjItem.getIdenString(o, true);
            // A clone in the same directory gets the prefix "复件 ". The next clone gets "复件2 ".
            Assert.Equal("复件 报告", iden(ObjItem.CloneObjItem(tid, a.ID)));
            Assert.Equal("复件2 报告", iden(ObjItem.CloneObjItem(tid, a.ID)));
            // A clone into another directory keeps the original name.
            ims.Model.ObjItem moved = ObjItem.CloneObjItem(tid, a.ID, dir);
            Assert.Equal("报告", iden(moved));
            Assert.Equal(dir, moved.DirId);
            // 自动编号 is 4 because this is the templet's fourth record: the original plus three
            // clones.
            Assert.Equal("4", ims.DAL.ObjItem.getObjItem(tid, moved.ID, false).Data[f["自动编号"]]);

            ims.Model.Field text = f["文本"];
            text.AllowRepeat = false;
            Db.Execute("UPDATE Fields SET Data=@p1 WHERE ID=@p0", text.ID, Db.Serialize(text));
            // Once 文本 no longer allows repeats, cloning is refused.
            Assert.StartsWith("复制的源数据中存在不允许有重复值的字段", Assert.Throws<Exception>(() => ObjItem.CloneObjItem(tid, a.ID)).Message);
        });
    }

    [Fact]
    public void OverviewAndDescriptionShowTheReadablePreviewFields()
    {
        Web.Run(null, () =>
        {
            var f = AllTypes("概要", OperatePower.Read);
            int tid = f["文本"].TempletId;
            ims.Model.ObjItem o = new ims.Model.ObjItem { TempletId = tid };
            o.Data[f["文本"]] = "标题<一>";
            o.Data[f["数字"]] = 3.0;
            o.Data[f["正文"]] = "<b>" + new string('字', 300) + "</b>";
            o.Data[f["文件"]] = "合同.doc#s3.doc";
            o.Data[f["超链接"]] = "example.com|例子";
            o.ID = ims.DAL.ObjItem.saveObjItem(o);

            // The overview lists readable PreView fields as "name：value" joined with <br />. Text
            // is HTML-escaped, 数字 is formatted, files show only their name, and 正文 is stripped of
            // tags and cut to 100 characters plus "…". 超链接 is not a preview field and 图片 is empty,
            // so neither appears.
            string overview = ObjItem.getOverView(tid, o.ID, false);
            Assert.Equal("文本：标题&lt;一&gt;<br />数字：3.0元<br />文件：合同.doc<br />正文：" + new string('字', 100) + "…", overview);
            // Fields listed in HiddenFields drop out of the overview.
            Db.Execute("UPDATE TempletPowers SET HiddenFields=@p1 WHERE TempletID=@p0", tid, f["数字"].ID.ToString());
            ims.DAL.Power.ClearPowerCache();
            Assert.DoesNotContain("数字", ObjItem.getOverView(tid, o.ID, false));

            // The description uses "name:value " pieces. Files become links under
            // UploadFiles/SQLite, and 正文 is cut to 50 characters at both lengths, 1000 and 200.
            string description = ObjItem.getDescription(ims.DAL.ObjItem.getObjItem(tid, o.ID, true), 1000, true);
            Assert.StartsWith("文本:标题&lt;一&gt; ", description);
            Assert.Contains("文件:<a href=\"UploadFiles/SQLite/s3.doc\" target='_blank'>合同.doc</a> ", description);
            Assert.Contains("正文:" + new string('字', 50) + "… ", description);
            Assert.Contains("正文:" + new string('字', 50) + "… ", ObjItem.getDescription(ims.DAL.ObjItem.getObjItem(tid, o.ID, true), 200, true));
            Assert.Contains("超链接:例子 ", ObjItem.getDescription(ims.DAL.ObjItem.getObjItem(tid, o.ID, true), 200, false));
            // With the last argument false, hyperlinks and files appear as plain text, with no
            // <a>.
            Assert.DoesNotContain("<a", ObjItem.getDescription(ims.DAL.ObjItem.getObjItem(tid, o.ID, true), 200, false));
        });
    }

    [Fact]
    public void ExcelWorkbooksOfATempletOfRecordsAndForImport()
    {
        Web.Run(null, () =>
        {
            var f = AllTypes("导出", OperatePower.Read);
            int tid = f["文本"].TempletId;
            ims.Model.ObjItem a = Save(f, "甲记录", 1.5), b = Save(f, "乙记录", 2);
            // The exports are SpreadsheetML, so XPath queries need the ss namespace.
            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");
            Func<Stream, XmlDocument> load = s => { XmlDocument d = new XmlDocument(); d.Load(s); return d; };
            Func<XmlDocument, string, List<string>> cells = (d, xpath) =>
            {
                List<string> texts = new List<string>();
                foreach (XmlNode n in d.SelectNodes(xpath, ns))
                    texts.Add(n.InnerText);
                return texts;
            };

            // With no uploaded files referenced, the export is a plain .xls workbook.
            FileInfo plain = ExcelHelper.ToExcel(tid);
            Assert.Equal(".xls", plain.Extension);
            XmlDocument doc;
            using (Stream s = plain.OpenRead())
                doc = load(s);
            List<string> header = cells(doc, "//ss:Worksheet[@ss:Name='导出']/ss:Table/ss:Row[1]/ss:Cell");
            Assert.Equal(new[] { "文本", "数字", "日期时间" }, header.GetRange(0, 3).ToArray());
            // Every export ends with the four system columns. An empty templet has only these four
            // columns.
            Assert.Equal(new[] { "保密级别", "更新人", "更新时间", "ID" }, header.GetRange(header.Count - 4, 4).ToArray());
            Assert.Equal(new[] { "甲记录", "1.5" }, cells(doc, "//ss:Row[2]/ss:Cell").GetRange(0, 2).ToArray());
            Assert.Equal(b.ID.ToString(), cells(doc, "//ss:Row[3]/ss:Cell[last()]")[0]);
            // No Data element may hold only whitespace.
            Assert.DoesNotMatch(@"<Data[^>]*>\s+</Data>", File.ReadAllText(plain.FullName));
            using (Stream s = ExcelHelper.ToExcel(TempletTests.NewTemplet("空表", 0)).OpenRead())
                Assert.Equal(new[] { "保密级别", "更新人", "更新时间", "ID" }, cells(load(s), "//ss:Worksheet[@ss:Name='空表']/ss:Table/ss:Row/ss:Cell").ToArray());

            ims.DAL.ObjItem.Update(f["文件"], "合同.doc#s3.doc", a.ID);
            // Once a record refers to an existing uploaded file, the export becomes a zip. It
            // holds the workbook under Excel/ and the files under Files/, and the cell's HRef
            // points to the file by a relative path.
            File.WriteAllText(HttpContext.Current.Server.MapPath("~/UploadFiles/SQLite/s3.doc"), "doc");
            FileInfo zipped = ExcelHelper.ToExcel(tid);
            Assert.Equal(".zip", zipped.Extension);
            using (ZipFile z = new ZipFile(zipped.FullName))
            {
                Assert.NotNull(z.GetEntry("Excel/导出.xls"));
                Assert.NotNull(z.GetEntry("Files/s3.doc"));
                Assert.Contains(@"..\Files\s3.doc", cells(load(z.GetInputStream(z.GetEntry("Excel/导出.xls"))), "//ss:Cell/@ss:HRef")[0]);
            }

            StringCollection hidden = new StringCollection { f["数字"].FieldName, "保密级别" };
            ims.Model.Templet t = ims.DAL.Templet.getTempletById(tid);
            // The ":" in the templet name becomes "_" in the worksheet name, giving 导出_选中.
            t.Name = "导出:选中";
            ims.DAL.Templet.Update(t);
            // Columns named in hidden, including the system column 保密级别, are left out of the
            // export.
            FileInfo selected = ExcelHelper.ToExcel(new List<ims.Model.ObjItem> { ims.DAL.ObjItem.getObjItem(tid, b.ID, true) }, hidden, "选中");
            Assert.DoesNotMatch(@"<Data[^>]*>\s+</Data>", File.ReadAllText(selected.FullName));
            using (Stream s = selected.OpenRead())
                doc = load(s);
            header = cells(doc, "//ss:Row[1]/ss:Cell");
            Assert.DoesNotContain("数字", header);
            Assert.DoesNotContain("保密级别", header);
            Assert.Equal("乙记录", cells(doc, "//ss:Worksheet[@ss:Name='导出_选中']/ss:Table/ss:Row[2]/ss:Cell")[0]);

            // The import template is a single header row. It ends with 保密级别 and has no computed or
            // generated fields.
            using (Stream s = ExcelHelper.MakeExcelTemplet(tid).OpenRead())
                doc = load(s);
            header = cells(doc, "//ss:Row/ss:Cell");
            Assert.Equal("保密级别", header[header.Count - 1]);
            foreach (string type in new[] { "公式", "查询", "自动编号", "变量" })
                Assert.DoesNotContain(type, header);
            Assert.Single(doc.SelectNodes("//ss:Row", ns));
        });
    }
}
