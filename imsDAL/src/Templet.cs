/*
 * Stores templates and template folders in SQLite. Each template is a row in Templets whose Data
 * column holds a serialized Model.Templet, and FromRow overlays that object with the row's ID,
 * Name, TableName and FolderID columns. Reads go through List, which turns each result row into a
 * template. Every method here that writes to Templets or TempletFolders ends by calling Changed.
 * cloneTemplet builds on addTemplet and then rewrites the copied settings and fields so they point
 * at the new template, and delTemplet drops the data table before removing the template's rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;
using ims.Common;
using ims.Model;

namespace ims.DAL
{
    /// <summary>
    /// 模板与模板文件夹。Templets表的Data列是序列化的Model.Templet（筛选方案、视图设置等）；
    /// 每个模板的记录在其自己的表TableName中。
    /// </summary>
    public static class Templet
    {
        /// <summary>
        /// The ID, Name, TableName and FolderID columns replace whatever the serialized Data
        /// carried, so those columns are what callers see even if Data holds other values.
        /// </summary>
        private static Model.Templet FromRow(DataRow row)
        {
            Model.Templet t = Db.Deserialize<Model.Templet>(row["Data"]);
            t.ID = Convert.ToInt32(row["ID"]);
            t.Name = (string)row["Name"];
            t.TableName = (string)row["TableName"];
            t.FolderID = Convert.ToInt32(row["FolderID"]);
            return t;
        }

        private static List<Model.Templet> List(string sql, params object[] args)
        {
            List<Model.Templet> list = new List<Model.Templet>();
            foreach (DataRow row in Db.Query(sql, args).Rows)
                list.Add(FromRow(row));
            return list;
        }

        /// <summary>
        /// Stamps Comm.TempletChanged with the current time after each change to templates or
        /// folders.
        /// </summary>
        private static void Changed()
        {
            Comm.TempletChanged = DateTime.Now;
        }

        /// <summary>创建模板及其数据表；tableName为空、不可用或已被占用时另取“Templet+序号”</summary>
        public static int addTemplet(string name, string tableName, int folderid)
        {
            // Only a letter followed by letters, digits or underscores reaches the bracketed
            // CREATE TABLE below; null, empty or any other text falls back to "Templet".
            if (tableName == null || !Regex.IsMatch(tableName, @"^[A-Za-z]\w*$"))
                tableName = "Templet";
            string baseName = tableName;
            // Appends 1, 2, … until no schema object in sqlite_master has that name, ignoring
            // case. For example, if Templet and Templet1 exist, the loop checks Templet, then
            // Templet1, and settles on Templet2.
            for (int i = 1; Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name=@p0 COLLATE NOCASE", tableName)) > 0; i++)
                tableName = baseName + i;

            // Every data table starts with the same system columns. ID auto-increments.
            Db.Execute("CREATE TABLE [" + tableName + "] (ID INTEGER PRIMARY KEY AUTOINCREMENT, DirID INTEGER, SecLevel TINYINT, Builder TEXT, LastMender TEXT, LastModified DATETIME)");
            Model.Templet t = new Model.Templet();
            // Data starts as a default Model.Templet. Creator records the current user, which
            // getOtherTemplets matches later.
            int tid = Db.Insert("INSERT INTO Templets (Name, TableName, FolderID, Creator, Data) VALUES (@p0, @p1, @p2, @p3, @p4)",
                name, tableName, folderid, funcs.getCurrentUserName(), Db.Serialize(t));
            Changed();
            return tid;
        }

        /// <summary>
        /// 复制模板的设置与字段（不含记录）为名为name的新模板：指向本模板数据表的查询、内部链接与自动完成
        /// 改指新表，自动编号重新计数，筛选方案、条件格式、报表与保密条件属于新模板
        /// </summary>
        public static int cloneTemplet(int tid, string name, int folderid)
        {
            // src serves as the new template's settings: it is loaded in full, then its identity
            // and owner IDs are replaced.
            Model.Templet src = getTempletById(tid);
            string oldTable = src.TableName;
            // Passing the source table name as the base means the existing table is always found,
            // so the new table gets a numbered name such as Orders1 or the next free one.
            int newId = addTemplet(name, src.TableName, folderid);
            // Reloads the new row to learn the table name addTemplet actually chose.
            Model.Templet t = getTempletById(newId);
            src.ID = newId;
            src.Name = t.Name;
            src.TableName = t.TableName;
            src.FolderID = folderid;
            // Filters and CondFormats are iterated without a null check. SecOptions and
            // ReportSetting are checked because the model leaves them null by default.
            foreach (Model.Filter f in src.Filters)
                f.TempletID = newId;
            foreach (Model.CondFormat cf in src.ViewSetting.CondFormats)
                cf.Condition.TempletID = newId;
            if (src.SecOptions != null && src.SecOptions.Condition != null)
                src.SecOptions.Condition.TempletID = newId;
            if (src.ViewSetting.ReportSetting != null)
                src.ViewSetting.ReportSetting.TempletID = newId;
            foreach (Model.Field f in Field.getFields(tid, true, false))
            {
                // Query, InnerLink and AutoComplete are nullable structs. Each is copied, changed
                // and assigned back, because setting a member on .Value would change only a
                // temporary copy. Only references to the source's own table move to the new table;
                // links to other templates are kept.
                if (f.DataType == DataType.查询 && f.Query != null && f.Query.Value.TempletTable == oldTable)
                {
                    Query q = f.Query.Value;
                    q.TempletTable = t.TableName;
                    f.Query = q;
                }
                if (f.InnerLink != null && f.InnerLink.Value.TempletTable == oldTable)
                {
                    InnerLink il = f.InnerLink.Value;
                    il.TempletTable = t.TableName;
                    f.InnerLink = il;
                }
                if (f.AutoComplete != null && f.AutoComplete.Value.TempletTable == oldTable)
                {
                    AutoComplete ac = f.AutoComplete.Value;
                    ac.TempletTable = t.TableName;
                    f.AutoComplete = ac;
                }
                // Auto-number fields are added with ContentLen set to -1.
                if (f.DataType == DataType.自动编号)
                    f.ContentLen = -1;
                Field.addField(f, newId, true);
            }
            // Must follow addTemplet, since Update only changes an existing row.
            Update(src);
            return newId;
        }

        /// <summary>
        /// The TableName column is never written here. Changing t.TableName alters only the
        /// serialized Data, which FromRow overrides on load.
        /// </summary>
        public static void Update(Model.Templet t)
        {
            Db.Execute("UPDATE Templets SET Name=@p1, FolderID=@p2, Data=@p3 WHERE ID=@p0", t.ID, t.Name, t.FolderID, Db.Serialize(t));
            Changed();
        }

        /// <summary>删除模板及其字段、数据表与各角色对它的权限</summary>
        public static void delTemplet(int tid)
        {
            // The template is read first because its TableName is needed to drop the data table.
            // An unknown ID returns without doing anything.
            Model.Templet t = getTempletById(tid);
            if (t == null)
                return;
            Db.Execute("DROP TABLE IF EXISTS [" + t.TableName + "]");
            Db.Execute("DELETE FROM Fields WHERE TempletID=@p0; DELETE FROM TempletPowers WHERE TempletID=@p0; DELETE FROM Templets WHERE ID=@p0", tid);
            // TempletPowers rows were just removed, so the cached powers are cleared.
            Power.ClearPowerCache();
            Changed();
            // The template's records are gone as well, so LastUpdated is stamped in addition to
            // TempletChanged.
            Comm.LastUpdated = DateTime.Now;
        }

        public static bool ExistTempletName(string name)
        {
            return Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM Templets WHERE Name=@p0", name)) > 0;
        }

        public static Model.Templet getTempletById(int tid)
        {
            List<Model.Templet> list = List("SELECT * FROM Templets WHERE ID=@p0", tid);
            return list.Count == 0 ? null : list[0];
        }

        public static Model.Templet getTemplet(string tableName)
        {
            // Matches ignoring case, in line with addTemplet's case-insensitive uniqueness check.
            List<Model.Templet> list = List("SELECT * FROM Templets WHERE TableName=@p0 COLLATE NOCASE", tableName);
            return list.Count == 0 ? null : list[0];
        }

        /// <summary>attrName：Name、FirstIdenField或SecondIdenField</summary>
        public static object getAttribute(int tid, string attrName)
        {
            Model.Templet t = getTempletById(tid);
            if (t == null)
                return null;
            // Returns null only when the template does not exist. An unset identifying field may
            // also come back null, and any other attribute name throws.
            switch (attrName)
            {
                case "Name": return t.Name;
                case "FirstIdenField": return t.FirstIdenField;
                case "SecondIdenField": return t.SecondIdenField;
                default: throw new Exception("意外的模板属性：" + attrName);
            }
        }

        public static List<Model.Templet> getTemplets()
        {
            return List("SELECT * FROM Templets ORDER BY ID");
        }

        /// <summary>角色role至少有op权限的模板</summary>
        public static List<Model.Templet> getTemplets(string role, OperatePower op)
        {
            // MainPower is stored as the enum's integer, so >= selects rows whose stored power is
            // numerically at least op.
            return List("SELECT t.* FROM Templets t JOIN TempletPowers p ON p.TempletID=t.ID WHERE p.Role=@p0 AND p.MainPower>=@p1 ORDER BY t.ID", role, (int)op);
        }

        /// <summary>用户不经角色而可用的模板，即其创建的模板</summary>
        public static List<Model.Templet> getOtherTemplets(string userName)
        {
            return List("SELECT * FROM Templets WHERE Creator=@p0 ORDER BY ID", userName);
        }

        /// <summary>
        /// 子文件夹，按sort排列：Id、Name，或UserDefined时按SortExpression中“|”前所列的文件夹ID，未列出的按ID。
        /// </summary>
        public static List<TempletFolder> getSubDirs(int folderid, SortSetting sort)
        {
            List<TempletFolder> folders = new List<TempletFolder>();
            foreach (DataRow row in Db.Query("SELECT ID, Name, ParentID FROM TempletFolders WHERE ParentID=@p0 ORDER BY ID", folderid).Rows)
                folders.Add(new TempletFolder { ID = Convert.ToInt32(row[0]), Name = (string)row[1], ParentID = Convert.ToInt32(row[2]) });
            // Multiplying by -1 reverses a comparison for Descending. The user-defined order below
            // ignores direction. Any other According value keeps the ID order of the query.
            int direction = sort.SortDirection == SortDirection.Ascending ? 1 : -1;
            if (sort.According == SortAccording.Id)
                folders.Sort((x, y) => x.ID.CompareTo(y.ID) * direction);
            else if (sort.According == SortAccording.Name)
                folders.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name) * direction);
            else if (sort.According == SortAccording.UserDefined)
            {
                // Commas wrap the list so IndexOf matches whole IDs. For example, "12,3|7" gives
                // ",12,3,": folder 3 is found at index 3, folder 2 is not matched inside 12, and
                // folder 12 (index 0) sorts before folder 3.
                string orders = "," + (sort.SortExpression ?? "").Split('|')[0] + ",";
                folders.Sort((x, y) =>
                {
                    int xi = orders.IndexOf("," + x.ID + ","), yi = orders.IndexOf("," + y.ID + ",");
                    if (xi > -1 && yi > -1)
                        return xi.CompareTo(yi);
                    // A listed folder comes before an unlisted one. Two unlisted folders fall back
                    // to ascending ID.
                    if (xi > -1 || yi > -1)
                        return xi > -1 ? -1 : 1;
                    return x.ID.CompareTo(y.ID);
                });
            }
            return folders;
        }

        public static int addFolder(string name, int folderid)
        {
            int id = Db.Insert("INSERT INTO TempletFolders (Name, ParentID) VALUES (@p0, @p1)", name, folderid);
            Changed();
            return id;
        }

        /// <summary>删除文件夹；其中的模板与子文件夹移到上一级文件夹</summary>
        public static void delTempletFolder(int folderid)
        {
            // Scalar returns null when no folder has that ID, and the method then does nothing.
            object parent = Db.Scalar("SELECT ParentID FROM TempletFolders WHERE ID=@p0", folderid);
            if (parent == null)
                return;
            // Templates and child folders move to the parent (@p1) before the folder row itself is
            // deleted, all in one command.
            Db.Execute("UPDATE Templets SET FolderID=@p1 WHERE FolderID=@p0; UPDATE TempletFolders SET ParentID=@p1 WHERE ParentID=@p0; DELETE FROM TempletFolders WHERE ID=@p0",
                folderid, Convert.ToInt32(parent));
            Changed();
        }

        public static void RenameFolder(int folderid, string newName)
        {
            Db.Execute("UPDATE TempletFolders SET Name=@p1 WHERE ID=@p0", folderid, newName);
            Changed();
        }

        /// <summary>模板中是否已有记录的字段fid的值等于value</summary>
        public static bool hasRepeatedValue(int tid, int fid, object value)
        {
            Model.Field f = Field.getFieldById(fid);
            // The value is converted into its stored form first. The scan then loads every record
            // and uses Equals, which is type-sensitive, so it relies on ToDbValue producing the
            // same type that Load puts in the column.
            object v = Records.ToDbValue(f, value);
            foreach (DataRow row in Records.Load(getTempletById(tid), null).Rows)
                if (row[f.FieldName].Equals(v))
                    return true;
            return false;
        }

        /// <summary>模板的文件字段与图片字段中保存的文件名（“显示名#保存名|…”中的保存名）</summary>
        public static void getFileNames(List<int> tids, out List<string> fileNames, out List<string> picNames)
        {
            fileNames = new List<string>();
            picNames = new List<string>();
            foreach (int tid in tids)
            {
                List<Model.Field> fields = Field.getFields(tid, true, false).FindAll(f => f.DataType == DataType.文件 || f.DataType == DataType.图片);
                // Templates without file or picture fields are skipped without loading their data.
                if (fields.Count == 0)
                    continue;
                foreach (DataRow row in getOriDataTable(tid).Rows)
                    foreach (Model.Field f in fields)
                        foreach (string item in funcs.SplitStringAsList(funcs.ObjectToString(row[f.FieldName]), new char[] { '|' }, false))
                        {
                            // For "a.doc#1.doc|b.doc#2.doc", the items give 1.doc and 2.doc. An
                            // item without '#', or with more than one, does not split into exactly
                            // two parts and is skipped. A name already collected, even from
                            // another template, is not added again.
                            string[] parts = item.Split('#');
                            List<string> names = f.DataType == DataType.文件 ? fileNames : picNames;
                            if (parts.Length == 2 && !names.Contains(parts[1]))
                                names.Add(parts[1]);
                        }
            }
        }

        /// <summary>数据表中保存的内容：系统列与各字段列</summary>
        public static DataTable getOriDataTable(int tid)
        {
            // Rows come back in ID order, with only the columns actually stored in the table.
            DataTable dt = Db.Query("SELECT * FROM [" + getTempletById(tid).TableName + "] ORDER BY ID");
            dt.TableName = "Data";
            return dt;
        }

        /// <summary>系统列与全部字段（含计算得出的字段）按各自类型的数据表</summary>
        public static DataTable getFullDataTable(int tid)
        {
            return Records.Load(getTempletById(tid), null);
        }
    }
}
