/*
 * Tests templet creation, cloning, renaming and deletion, the merged and cached templet lists,
 * ordering, folders, preview fields, saved filters and zip backups. Grant, NewTemplet and NewField
 * build data straight through the DAL, so each test decides exactly who holds which power. Every
 * direct power change is followed by ClearPowerCache so the next check reads the table. Most tests
 * pass a user name to Web.Run and wrap the body in UserTests.WithUsers, so the accounts are
 * removed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;
using System.Web.Security;
using System.Web.UI.WebControls;
using ICSharpCode.SharpZipLib.Zip;
using ims.BLL;
using Templet = ims.BLL.Templet;
using Field = ims.BLL.Field;
using ims.Model;
using Xunit;
using Db = ims.DAL.Db;

/// <summary>Templets, fields and folders (imsBLL/src/Templet.cs on ims.DAL).</summary>
public class TempletTests
{
    /// <summary>Gives role the power op on templet tid.</summary>
    public static void Grant(string role, int tid, OperatePower op)
    {
        // The cache clear that follows makes the next power check see this row instead of a cached
        // result.
        Db.Execute("INSERT OR REPLACE INTO TempletPowers (Role, TempletID, MainPower) VALUES (@p0, @p1, @p2)", role, tid, (int)op);
        ims.DAL.Power.ClearPowerCache();
    }

    /// <summary>A templet made by nobody (so nobody has a creator's power on it).</summary>
    public static int NewTemplet(string name, int folder)
    {
        int tid = ims.DAL.Templet.addTemplet(name, null, folder);
        // With Creator cleared, no user gets a creator's power, so any access must come from
        // Grant.
        Db.Execute("UPDATE Templets SET Creator=NULL WHERE ID=@p0", tid);
        return tid;
    }

    public static ims.Model.Field NewField(int tid, string name, DataType type)
    {
        // The object passed to addField is returned, and callers read its FieldName afterwards to
        // build queries.
        ims.Model.Field f = new ims.Model.Field { Name = name, DataType = type };
        Field.addField(f, tid, false);
        return f;
    }

    [Fact]
    public void AddCloneRenameAndDeleteWithTheirPowersAndNameChecks()
    {
        Web.Run("tina", () => UserTests.WithUsers(new[] { "tina" }, () =>
        {
            UserTests.EnsureUser("tina", null, "模板员");
            Db.Execute("INSERT OR REPLACE INTO RolePowers (Role, EnCreatTemplet) VALUES ('模板员', 1)");
            ims.DAL.Power.ClearPowerCache();

            int tid = Templet.addTemplet("合同'%", 0);
            Assert.Equal("合同", ims.DAL.Templet.getTempletById(tid).Name);
            ims.Model.Field key = NewField(tid, "名称", DataType.文本), amount = NewField(tid, "金额", DataType.数字);
            NewField(tid, "编号", DataType.自动编号);
            // The query field looks up the amount of the row whose name field equals this row's
            // name.
            Field.addField(new ims.Model.Field { Name = "上级金额", DataType = DataType.查询, Query = new Query { TempletTable = ims.DAL.Templet.getTempletById(tid).TableName, FieldName = amount.FieldName, KeyField = key.FieldName, TargetField = key.FieldName } }, tid, false);
            // Saves one record with the first field set to a fixed text and the second to value,
            // reloads it, and joins the third and fourth fields: the auto-number and the query
            // result.
            Func<int, double, string> numberAndQuery = (templet, value) =>
            {
                List<ims.Model.Field> fs = ims.DAL.Field.getFields(templet, true, false);
                ims.Model.ObjItem o = new ims.Model.ObjItem { TempletId = templet };
                o.Data[fs[0]] = "甲";
                o.Data[fs[1]] = value;
                o = ims.DAL.ObjItem.getObjItem(templet, ims.DAL.ObjItem.saveObjItem(o), true);
                return o.Data[fs[2]] + "/" + o.Data[fs[3]];
            };
            // The first save takes number 1, so the second record shows 2. Both records share the
            // same name, so the query finds 1000.
            numberAndQuery(tid, 1000);
            Assert.Equal("2/1000", numberAndQuery(tid, 1000));
            // A clone starts its own numbering at 1, and its query reads its own table, giving 5
            // rather than the original's 1000. Cloning twice under the same name appends the copy
            // suffix once more for each clash.
            int copy1 = Templet.cloneTemplet(tid, "合同", 0), copy2 = Templet.cloneTemplet(tid, "合同", 0);
            Assert.Equal("1/5", numberAndQuery(copy1, 5));
            Assert.Equal("合同 副本", ims.DAL.Templet.getTempletById(copy1).Name);
            Assert.Equal("合同 副本 副本", ims.DAL.Templet.getTempletById(copy2).Name);
            Templet.renameTemplet(copy1, "协议");
            Assert.Equal("协议", ims.DAL.Templet.getTempletById(copy1).Name);

            Func<Action, string> refusal = a => Assert.Throws<Exception>(a).Message;
            Assert.Equal("模板名不能为空！", refusal(() => Templet.addTemplet("'%?", 0)));
            Assert.Equal("模板名不允许包含单引号等特殊字符！", refusal(() => Templet.addTemplet("a/b", 0)));
            Assert.Equal("模板名不允许包含单引号等特殊字符！", refusal(() => Templet.renameTemplet(copy1, "a\\b")));
            Assert.Equal("指定的名称与现有模板重名！", refusal(() => Templet.renameTemplet(copy1, "合同")));

            // The table name is read before Del because the templet row is gone afterwards. The
            // sqlite_master count proves the data table was dropped too.
            string table = ims.DAL.Templet.getTempletById(copy2).TableName;
            Templet.Del(copy2);
            Assert.Null(ims.DAL.Templet.getTempletById(copy2));
            Assert.Equal(0L, Db.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name=@p0", table));

            // Without the role the user cannot create or clone. A templet with no creator and no
            // grant can be neither renamed nor deleted.
            Roles.RemoveUserFromRole("tina", "模板员");
            ims.DAL.Power.ClearPowerCache();
            Assert.Equal("没有权限！", refusal(() => Templet.addTemplet("新", 0)));
            Assert.Equal("没有权限！", refusal(() => Templet.cloneTemplet(tid, "新", 0)));
            int other = NewTemplet("他人的", 0);
            Assert.Equal("没有权限！", refusal(() => Templet.renameTemplet(other, "改")));
            Assert.Equal("没有权限！", refusal(() => Templet.Del(other)));
        }));
    }

    [Fact]
    public void GetTempletsMergesRolesAndOwnTempletsAndCachesUntilTheyChange()
    {
        Web.Run("vic", () => UserTests.WithUsers(new[] { "vic" }, () =>
        {
            UserTests.EnsureUser("vic", null, "甲", "乙");
            int folder = ims.DAL.Templet.addFolder("子文件夹", 0);
            // GC is made without clearing Creator, so it counts as the current user's own templet.
            // GD sits in a subfolder.
            int a = NewTemplet("GA", 0), b = NewTemplet("GB", 0), d = NewTemplet("GD", folder), x = NewTemplet("GX", 0);
            int c = ims.DAL.Templet.addTemplet("GC", null, 0);
            Grant("甲", a, OperatePower.Read);
            Grant("乙", b, OperatePower.Add);
            Grant("甲", d, OperatePower.Read);

            Func<OperatePower, string> names = op => string.Join(",", Templet.getTemplets(op).ConvertAll(t => t.Name).FindAll(n => n.StartsWith("G")));
            // The Read list includes GB, which was granted only Add, so Add implies Read. Root
            // templets come in id order (GA, GB, GC) and the subfolder's GD follows. Asking for
            // one role returns only that role's grants, without the user's own templet.
            Assert.Equal("GA,GB,GC,GD", names(OperatePower.Read));
            Assert.Equal("GB,GC", names(OperatePower.Add));
            Assert.Equal(new[] { "GA", "GD" }, Templet.getTemplets("甲", OperatePower.Read).ConvertAll(t => t.Name).ToArray());

            // The new grant is not seen at first because the templet list is cached. Updating the
            // templet through the DAL invalidates that list, and GX appears in id order before GC.
            Grant("甲", x, OperatePower.Read);
            Assert.Equal("GA,GB,GC,GD", names(OperatePower.Read));
            ims.DAL.Templet.Update(ims.DAL.Templet.getTempletById(x));
            Assert.Equal("GA,GB,GX,GC,GD", names(OperatePower.Read));
            // Removing the grant and clearing only the power cache still leaves GX listed. Only
            // ClearTempletCache drops it, so the two caches must be cleared separately.
            Db.Execute("DELETE FROM TempletPowers WHERE TempletID=@p0", x);
            ims.DAL.Power.ClearPowerCache();
            Assert.Equal("GA,GB,GX,GC,GD", names(OperatePower.Read));
            Templet.ClearTempletCache();
            Assert.Equal("GA,GB,GC,GD", names(OperatePower.Read));
        }));
    }

    [Fact]
    public void TempletsAreOrderedFolderByFolderByIdNameOrAUserDefinedList()
    {
        Web.Run("wes", () => UserTests.WithUsers(new[] { "wes" }, () =>
        {
            UserTests.EnsureUser("wes", null, "丙");
            int f1 = ims.DAL.Templet.addFolder("F1", 0), f2 = ims.DAL.Templet.addFolder("F2", 0);
            int[] ids = { NewTemplet("Sb", 0), NewTemplet("Sa", 0), NewTemplet("Sc", 0), NewTemplet("S1", f1), NewTemplet("S2", f2) };
            foreach (int id in ids)
                Grant("丙", id, OperatePower.Read);

            // Each setting is stored in the user's profile under TempletOrders, and the templet
            // cache is cleared so the next list uses it.
            TempletOrders orders = new TempletOrders();
            Func<SortSetting, string> order = s =>
            {
                orders.Orders[0] = s;
                HttpContext.Current.Profile.SetPropertyValue("TempletOrders", orders);
                Templet.ClearTempletCache();
                return string.Join(",", Templet.getTemplets(OperatePower.Read).ConvertAll(t => t.Name).FindAll(n => n.StartsWith("S")));
            };
            // Ascending ids follow creation order Sb, Sa, Sc. Descending reverses the templets and
            // the subfolder order, but root templets stay first.
            Assert.Equal("Sb,Sa,Sc,S1,S2", order(new SortSetting(SortAccording.Id, "", SortDirection.Ascending)));
            Assert.Equal("Sc,Sa,Sb,S2,S1", order(new SortSetting(SortAccording.Id, "", SortDirection.Descending)));
            Assert.Equal("Sa,Sb,Sc,S1,S2", order(new SortSetting(SortAccording.Name, "", SortDirection.Ascending)));
            // The part before the bar orders folders (F2 first), and the ids after it order
            // templets (Sc, then Sb). Unlisted ones such as Sa and S1 follow the listed ones.
            Assert.Equal("Sc,Sb,Sa,S2,S1", order(new SortSetting(SortAccording.UserDefined, f2 + "|" + ids[2] + "," + ids[0], SortDirection.Ascending)));
        }));
    }

    [Fact]
    public void FoldersAreForSystemAdministratorsOnly()
    {
        Web.Run("sam", () => UserTests.WithUsers(new[] { "sam", "sue" }, () =>
        {
            UserTests.EnsureUser("sam", null, "系统管理员");
            // Deleting a folder moves its templets up to the parent folder instead of deleting
            // them.
            int parent = Templet.addFolder("P", 0), child = Templet.addFolder("C", parent);
            int tid = NewTemplet("在C中", child);
            Templet.RenameFolder(child, "C2");
            Assert.Equal("C2", Db.Scalar("SELECT Name FROM TempletFolders WHERE ID=@p0", child));
            Templet.delTempletFolder(child);
            Assert.Equal(parent, ims.DAL.Templet.getTempletById(tid).FolderID);

            UserTests.EnsureUser("sue", null);
            // After Http.Begin the current user holds no administrator role, and every folder
            // action is refused.
            Http.Begin("test.aspx", "sue");
            Assert.Equal("没有权限！", Assert.Throws<Exception>(() => Templet.addFolder("X", 0)).Message);
            Assert.Equal("没有权限！", Assert.Throws<Exception>(() => Templet.RenameFolder(parent, "X")).Message);
            Assert.Equal("没有权限！", Assert.Throws<Exception>(() => Templet.delTempletFolder(parent)).Message);
        }));
    }

    [Fact]
    public void PreviewFieldAndSaveFilter()
    {
        Web.Run(null, () =>
        {
            int tid = NewTemplet("预览", 0);
            Grant("匿名用户", tid, OperatePower.Read);
            // With no preview field, the result is null. Among preview fields the image with the
            // lowest design row index (2) is chosen; the text field marked for preview is passed
            // over.
            Assert.Null(Templet.getPreviewField(tid));
            foreach (int row in new[] { 5, 2, 9 })
            {
                ims.Model.Field f = new ims.Model.Field { Name = "图" + row, DataType = DataType.图片, PreView = true, RowIndex_Design = row };
                Field.addField(f, tid, false);
            }
            Field.addField(new ims.Model.Field { Name = "文", DataType = DataType.文本, PreView = true }, tid, false);
            Assert.Equal("图2", Templet.getPreviewField(tid).Name);

            Templet.SaveFilter(new Filter { TempletID = tid, Name = "f1" });
            Templet.SaveFilter(new Filter { TempletID = tid, Name = "f2" });
            Filter replaced = new Filter { TempletID = tid, Name = "f1" };
            replaced.Filters.Add(new FilterCondition { FieldName = "x" });
            // Saving a filter under an existing name replaces it in place. The order stays f1, f2,
            // and f1 now holds one condition.
            Templet.SaveFilter(replaced);
            List<Filter> filters = ims.DAL.Templet.getTempletById(tid).Filters;
            Assert.Equal(new[] { "f1", "f2" }, filters.ConvertAll(f => f.Name).ToArray());
            Assert.Single(filters[0].Filters);
        });
    }

    [Fact]
    public void BackupAndRestoreAsANewTempletPointingItsOwnLinksAtTheNewTable()
    {
        Web.Run("sam", () => UserTests.WithUsers(new[] { "sam" }, () =>
        {
            UserTests.EnsureUser("sam", null, "系统管理员");
            int tid = ims.DAL.Templet.addTemplet("备份", "Backup", 0);
            ims.Model.Field name = NewField(tid, "名称", DataType.文本), pic = NewField(tid, "照片", DataType.图片), file = NewField(tid, "附件", DataType.文件);
            ims.Model.Field query = new ims.Model.Field { Name = "查", DataType = DataType.查询, Visible = false, Query = new Query { TempletTable = "Backup", FieldName = name.FieldName } };
            Field.addField(query, tid, false);
            ims.Model.ObjItem o = new ims.Model.ObjItem { TempletId = tid };
            o.Data[name] = "一";
            o.Data[pic] = "p.jpg#sp.jpg";
            // For each value the part after # is the stored file name, and | separates several
            // files.
            o.Data[file] = "f.doc#sf.doc|g.doc#sg.doc";
            ims.DAL.ObjItem.saveObjItem(o);
            File.WriteAllText(HttpContext.Current.Server.MapPath("~/UploadPicts/SQLite/sp.jpg"), "pic");
            File.WriteAllText(HttpContext.Current.Server.MapPath("~/UploadFiles/SQLite/sf.doc"), "doc");

            string zip = HttpContext.Current.Server.MapPath("~/App_Data/Temp/b.zip");
            Templet.GenerateTempletBackup(new List<int> { tid }, zip);
            List<string> entries = new List<string>();
            List<DataBackup> backup = null;
            using (ZipFile z = new ZipFile(zip))
                foreach (ZipEntry e in z)
                {
                    entries.Add(e.Name);
                    if (e.Name.EndsWith(".data"))
                        backup = (List<DataBackup>)new BinaryFormatter().Deserialize(z.GetInputStream(e));
                }
            // The zip holds only referenced files that exist on disk (sg.doc was never written),
            // one .data entry named after the templet, and a text file. The .data entry is a
            // binary-serialized list of DataBackup.
            Assert.Equal(new[] { "UploadFiles/", "UploadFiles/sf.doc", "UploadPicts/", "UploadPicts/sp.jpg", "备份.data", "说明.txt" }, entries.ToArray());
            Assert.Equal(1, backup[0].Data.Rows.Count);

            // Restoring beside the existing templet gives the name 备份(1) and a fresh table. The
            // hidden query field that pointed at the old table Backup is redirected to the new
            // one, and all four fields come back.
            int restored = Templet.AddTempletSchema(backup[0].Templet, backup[0].Fields, 0, true);
            ims.Model.Templet t = ims.DAL.Templet.getTempletById(restored);
            Assert.Equal("备份(1)", t.Name);
            Assert.NotEqual("Backup", t.TableName);
            ims.Model.Field restoredQuery = ims.DAL.Field.getField(restored, query.FieldName);
            Assert.Equal(t.TableName, restoredQuery.Query.Value.TempletTable);
            Assert.Equal(4, ims.DAL.Field.getFields(restored, true, false).Count);
        }));
    }
}
