/*
 * Business-layer operations for templates and their folders. Creating, cloning, renaming and
 * deleting templates is gated by role or per-template power. Lists of the templates the user can
 * reach are built from their roles, filtered by operation, ordered along the folder tree and
 * cached in the session. The file also picks a preview image field, saves named filters and zips
 * selected templates with their uploaded files and serialized data. Restoring rebuilds a schema
 * under a new ID and table, and folder sort settings come from the user's profile or global
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Web;
using System.Web.Security;
using System.Web.UI.WebControls;
using ims.Common;
using ims.Model;
using ims.DAL;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;

namespace ims.BLL
{
    /// <summary>
    /// Several methods read HttpContext.Current (Session, User, Profile, Server.MapPath), so they
    /// can only run inside a web request.
    /// </summary>
    public class Templet
    {
        #region ***增删改查类***
        /// <summary>
        /// Needs SysAdmin or EnCreatTemplet. The name is cleaned and checked for uniqueness by
        /// checkName, and a null table name is passed to the DAL.
        /// </summary>
        public static int addTemplet(string name, int folderid)
        {
            RolePower rp = Power.getRolePower();
            if (!rp.SysAdmin && !rp.EnCreatTemplet)
                throw new Exception("没有权限！");

            name = checkName(name);

            return ims.DAL.Templet.addTemplet(name, null, folderid);
        }
        /// <summary>
        /// Uses the same permission rule as addTemplet. The new name gets " 副本" appended until it
        /// is unused, so cloning "A" when "A 副本" exists gives "A 副本 副本". This name does not go
        /// through checkName.
        /// </summary>
        public static int cloneTemplet(int tid, string templetName, int folderid)
        {
            RolePower rp = Power.getRolePower();
            if (!rp.SysAdmin && !rp.EnCreatTemplet)
                throw new Exception("没有权限！");

            templetName += " 副本";
            while (ims.DAL.Templet.ExistTempletName(templetName))
                templetName += " 副本";

            return ims.DAL.Templet.cloneTemplet(tid, templetName, folderid);
        }
        /// <summary>
        /// Single quotes and wildcards are removed before the checks, so a name made only of those
        /// characters ends up empty and is rejected. Backslash or slash, or a name already in use,
        /// also throws. Returns the cleaned name, which callers must store instead of their input.
        /// </summary>
        private static string checkName(string name)
        {
            //名称要经过防注入处理
            name = funcs.SpecificCharsProcess(name, funcs.SpecificCharsClass.Filter_SingleQuote | funcs.SpecificCharsClass.Filter_Wildcard, funcs.SpecificCharsProcessMode.Remove);
            if (string.IsNullOrEmpty(name))
                throw new Exception("模板名不能为空！");

            char[] specificChars = new char[] { '\\', '/' };//注：还需要过滤\和/，因为文件夹名称无C#特殊字符，故用\分割开表达式部分和描述部分，需要过滤掉，而单引号需要过滤，则是防止注入了
            foreach (char c in specificChars)
            {
                if (name.IndexOf(c) > -1)
                    throw new Exception("模板名不允许包含单引号等特殊字符！");
            }

            if (ims.DAL.Templet.ExistTempletName(name))
                throw new Exception("指定的名称与现有模板重名！");

            return name;
        }
        public static void renameTemplet(int tid, string newName)
        {
            // Compares OperatePower by its enum order, so any level at or above Edit is accepted.
            if (Power.getTempletPower(tid).MainPower < OperatePower.Edit)
                throw new Exception("没有权限！");

            Model.Templet t = ims.DAL.Templet.getTempletById(tid);
            t.Name = checkName(newName);

            ims.DAL.Templet.Update(t);
        }
        /// <summary>
        /// A system-administrator role gets every template regardless of op; other roles get only
        /// those the DAL grants for that operation.
        /// </summary>
        public static List<Model.Templet> getTemplets(string role, OperatePower op)
        {
            if (Power.getRolePower(role).SysAdmin)
                return DAL.Templet.getTemplets();
            else
                return DAL.Templet.getTemplets(role, op);
        }
        /// <summary>
        /// Returns a new copy of the list each time, so callers can change it without touching the
        /// session cache. Results are cached per operation under "Templets_" plus the enum name.
        /// </summary>
        public static List<Model.Templet> getTemplets(OperatePower op)
        {
            if (HttpContext.Current.Session["Templets_" + op.ToString()] != null)
            {
                var sessionItem = (KeyValuePair<DateTime, List<Model.Templet>>)HttpContext.Current.Session["Templets_" + op.ToString()];
                // The cached list is reused only if it was stored after the last global template
                // change in Comm.TempletChanged; otherwise it is rebuilt.
                if (sessionItem.Key > Comm.TempletChanged)
                    return new List<Model.Templet>(sessionItem.Value);
            }

            List<ims.Model.Templet> ret;
            string username = HttpContext.Current.User.Identity.Name;

            // A request with no user name is treated as the role "匿名用户". That name is also used
            // for the getOtherTemplets lookup below.
            if (string.IsNullOrEmpty(username))
            {
                ret = getTemplets("匿名用户", op);
                username = "匿名用户";
            }
            else
            {
                ret = new List<Model.Templet>();

                // Merges the templates of all the user's roles. Duplicates are dropped through
                // List.Contains, so they are matched by Model.Templet's equality.
                foreach (string role in Roles.GetRolesForUser(username))
                {
                    foreach (Model.Templet t in getTemplets(role, op))
                    {
                        if (!ret.Contains(t))
                            ret.Add(t);
                    }
                }
            }

            // Adds templates the DAL returns for the user name itself, on top of the role-based
            // ones.
            foreach (Model.Templet t in DAL.Templet.getOtherTemplets(username))
            {
                if (!ret.Contains(t))
                    ret.Add(t);
            }

            // For Delete, protected templates are removed; for Add, templates that do not allow
            // adding data are removed. Other operations keep the full set.
            if (op == OperatePower.Delete)
                ret.RemoveAll(t => Power.CheckProtect(t, OperateMode.DeleteTemplet));
            else if (op == OperatePower.Add)
                ret.RemoveAll(t => !Power.AllowAddData(t.ID, false));

            List<ims.Model.Templet> orderedTempletList = new List<ims.Model.Templet>();
            // Ordering starts at root folder 0 and only visits folders reachable through
            // getSubDirs. A template whose FolderID is never visited is left out of the returned
            // list.
            SortTemplets(ret, orderedTempletList, 0);

            HttpContext.Current.Session["Templets_" + op.ToString()] = new KeyValuePair<DateTime, List<Model.Templet>>(DateTime.Now, orderedTempletList);
            return new List<Model.Templet>(orderedTempletList);
        }
        /// <summary>
        /// Uses Enum.GetNames, which yields the same strings that op.ToString() put into the keys,
        /// so every cached operation is cleared. Only the current user's session is affected.
        /// </summary>
        public static void ClearTempletCache()
        {
            foreach (string op in Enum.GetNames(typeof(OperatePower)))
                HttpContext.Current.Session.Remove("Templets_" + op);
        }

        /// <summary>
        /// Depth-first: the templates directly in a folder are appended first, then each subfolder
        /// is handled recursively in the order getSubDirs returns. newList accumulates across the
        /// whole recursion.
        /// </summary>
        private static void SortTemplets(List<Model.Templet> oriList, List<Model.Templet> newList, int folderid)
        {
            // Ordering for each folder comes from the user's profile setting "TempletOrders",
            // resolved through getTempletSort.
            var sortSetting = Templet.getTempletSort(folderid, (TempletOrders)HttpContext.Current.Profile.GetPropertyValue("TempletOrders"));
            var folderTemplets = oriList.FindAll(t => t.FolderID == folderid);
            // A single template is appended without sorting; an empty folder adds nothing but its
            // subfolders are still visited.
            if (folderTemplets.Count > 1)
            {
                // The direction multiplier reverses the ID and Name comparisons. The user-defined
                // order below ignores it.
                int direction = sortSetting.SortDirection == SortDirection.Ascending ? 1 : -1;
                if (sortSetting.According == SortAccording.Id)
                    folderTemplets.Sort((x, y) => x.ID.CompareTo(y.ID) * direction);
                else if (sortSetting.According == SortAccording.Name)
                    folderTemplets.Sort((x, y) => x.Name.CompareTo(y.Name) * direction);
                else if (sortSetting.According == SortAccording.UserDefined)
                {
                    string orders = sortSetting.SortExpression;
                    // Only the text after the first "|" is used as the ID list; a value without
                    // "|" is used whole.
                    if (!string.IsNullOrEmpty(orders) && orders.IndexOf("|") > -1)
                        orders = orders.Split('|')[1];
                    if (!string.IsNullOrEmpty(orders))
                    {
                        // Wrapping the list in commas makes ",1," match ID 1 but not 12. For
                        // example, "x|5,3" gives ",5,3,", so IDs 3, 5 and 7 sort as 5, 3, 7.
                        // Listed IDs come first in list order, and unlisted ones follow by
                        // ascending ID.
                        orders = "," + orders + ",";
                        folderTemplets.Sort(delegate(Model.Templet x, Model.Templet y)
                        {
                            int xIndex = orders.IndexOf("," + x.ID + ",");
                            int yIndex = orders.IndexOf("," + y.ID + ",");
                            if (xIndex > -1)
                            {
                                if (yIndex > -1)
                                    return xIndex.CompareTo(yIndex);
                                else
                                    return -1;
                            }
                            else
                            {
                                if (yIndex > -1)
                                    return 1;
                                else
                                    return x.ID.CompareTo(y.ID);
                            }
                        });
                    }
                    else
                        folderTemplets.Sort((x, y) => x.ID.CompareTo(y.ID));
                }
                else
                    throw new Exception("暂不支持的文件夹排序方式！");

                newList.AddRange(folderTemplets);
            }
            else if (folderTemplets.Count == 1)
                newList.Add(folderTemplets[0]);

            List<TempletFolder> folders = DAL.Templet.getSubDirs(folderid, sortSetting);
            foreach (var folder in folders)
            {
                SortTemplets(oriList, newList, folder.ID);
            }
        }
        #endregion

        #region **删除与整理**
        public static void Del(int tid)
        {
            // Requires MainPower to equal Edit exactly, unlike renameTemplet, which accepts any
            // level at or above Edit.
            if (Power.getTempletPower(tid).MainPower != OperatePower.Edit)
                throw new Exception("没有权限！");

            ims.DAL.Templet.delTemplet(tid);
        }
        #endregion

        #region ***模板外观相关***
        /// <summary>
        /// Only fields with PreView set, the 图片 data type and read permission are candidates.
        /// Among several, the lowest RowIndex_Design wins, with ties going to the lowest ID; none
        /// gives null.
        /// </summary>
        public static Model.Field getPreviewField(int tid)
        {
            var fs = ims.DAL.Field.getFields(tid, true, true);
            fs.RemoveAll(f => !f.PreView || DAL.Field.getDataType(f) != DataType.图片 || !Power.IsReadableField(f));

            switch (fs.Count)
            {
                case 0:
                    return null;
                case 1:
                    return fs[0];
                default:
                    fs.Sort((x, y) =>
                    {
                        int i = x.RowIndex_Design.CompareTo(y.RowIndex_Design);
                        if (i == 0)
                            i = x.ID.CompareTo(y.ID);
                        return i;
                    });
                    return fs[0];
            }
        }
        #endregion

        #region ***筛选方案***
        /// <summary>
        /// A filter with the same Name replaces the existing one at its position; otherwise it is
        /// appended. Nothing happens if the template ID does not exist. The whole template is
        /// written back through Update.
        /// </summary>
        public static void SaveFilter(Model.Filter filter)
        {
            Model.Templet t = ims.DAL.Templet.getTempletById(filter.TempletID);
            if (t != null)
            {
                Model.Filter theFilter = t.Filters.Find(item => item.Name == filter.Name);
                if (theFilter != null)
                    t.Filters[t.Filters.IndexOf(theFilter)] = filter;
                else
                    t.Filters.Add(filter);

                ims.DAL.Templet.Update(t);
            }
        }
        #endregion

        #region ***模板备份***
        /// <summary>
        /// Builds the zip at bakFile. It holds the "UploadFiles/" and "UploadPicts/" folder entries
        /// with the files the DAL lists for the templates. At the root it holds a .data file with a
        /// binary-serialized List&lt;DataBackup&gt; and a 说明.txt readme. Files are read from
        /// per-database-type folders under the site root.
        /// </summary>
        public static void GenerateTempletBackup(List<int> tids, string bakFile)
        {
            List<string> fileNames, picNames;
            DAL.Templet.getFileNames(tids, out fileNames, out picNames);

            using (ZipOutputStream s = new ZipOutputStream(File.Create(bakFile)))
            {
                s.SetLevel(1); // 压缩质量和压缩速度的平衡点
                #region UploadFiles目录
                // Explicit directory entries keep both folders in the archive even when no files
                // are listed for them.
                ZipEntry entry = new ZipEntry("UploadFiles/");
                s.PutNextEntry(entry);
                s.Flush();

                string dir = HttpContext.Current.Server.MapPath("~/UploadFiles/" + Comm.Vars.DatabaseType + "/");
                foreach (string fname in fileNames)
                {
                    AddFileToZipStream(dir + fname, "UploadFiles/" + fname, s);
                }
                #endregion

                #region UploadPicts目录
                entry = new ZipEntry("UploadPicts/");
                s.PutNextEntry(entry);
                s.Flush();

                dir = HttpContext.Current.Server.MapPath("~/UploadPicts/" + Comm.Vars.DatabaseType + "/");
                foreach (string fname in picNames)
                {
                    AddFileToZipStream(dir + fname, "UploadPicts/" + fname, s);
                }
                #endregion

                #region 模板数据
                // One template names the data file after that template; several use the system
                // name. Wildcard characters in that name are processed before it becomes part of a
                // path.
                string bakFileName = tids.Count == 1 ? (string)DAL.Templet.getAttribute(tids[0], "Name") : Comm.Vars.SysName;
                bakFileName = funcs.SpecificCharsProcess(bakFileName, funcs.SpecificCharsClass.Filter_Wildcard, funcs.SpecificCharsProcessMode.Default);
                // Both temporary files are written under ~/Temp, added to the zip and deleted once
                // the archive is finished.
                string dataFile = HttpContext.Current.Server.MapPath("~/") + @"Temp\" + bakFileName + ".data";//序列化后的数据保存到临时文件
                string readmeFile = Path.GetDirectoryName(dataFile) + @"\说明.txt";//说明文件
                var datas = new List<DataBackup>(tids.Count);
                var readmes = new StringBuilder("此备份中包含以下模板及其对应数据：");

                foreach (var tid in tids)
                {
                    Model.Templet t = DAL.Templet.getTempletById(tid);
                    var fields = DAL.Field.getFields(tid, true, false);
                    DataTable dt = DAL.Templet.getOriDataTable(tid);
                    datas.Add(new DataBackup(t, fields, dt));

                    // Names are joined with "、" from the second one on, so templates A and B read
                    // "A、B".
                    readmes.Append((datas.Count == 1 ? "" : "、") + t.Name);
                }
                readmes.AppendLine("。"+Environment.NewLine + "由" + funcs.getCurrentUserName() + "备份于" + DateTime.Now.ToString("g") + "。");

                using (StreamWriter sw = new StreamWriter(readmeFile, false))
                {
                    sw.WriteLine(readmes.ToString());
                }

                // Each DataBackup holds the template object, its fields and the raw DataTable of
                // its rows.
                using (FileStream fs = File.Create(dataFile))//此处不能用StreamWriter
                {
                    BinaryFormatter bfser = new BinaryFormatter();
                    bfser.Serialize(fs, datas);
                }

                AddFileToZipStream(dataFile, Path.GetFileName(dataFile), s);
                AddFileToZipStream(readmeFile, Path.GetFileName(readmeFile), s);
                s.Finish();

                File.Delete(dataFile);
                File.Delete(readmeFile);
                #endregion
            }
        }
        /// <summary>
        /// Files that do not exist are skipped silently. The whole file is loaded into memory so
        /// that its size and CRC can be set on the entry before PutNextEntry and the data written.
        /// </summary>
        private static void AddFileToZipStream(string file, string zipPath, ZipOutputStream s)
        {
            if (File.Exists(file))
            {
                using (FileStream fs = File.OpenRead(file))
                {
                    Crc32 crc = new Crc32();
                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, buffer.Length);

                    ZipEntry entry = new ZipEntry(zipPath);
                    entry.DateTime = File.GetLastWriteTime(file);
                    entry.Size = fs.Length;

                    crc.Reset();
                    crc.Update(buffer);
                    entry.Crc = crc.Value;

                    s.PutNextEntry(entry);
                    s.Write(buffer, 0, buffer.Length);
                }
            }
        }

        /// <summary>
        /// Recreates a template and its fields from a saved or copied schema under a unique name in
        /// folderid, with the same permission rule as addTemplet. Returns the new template ID. t
        /// and the field objects are changed in place.
        /// </summary>
        public static int AddTempletSchema(Model.Templet t, List<Model.Field> fields, int folderid, bool forRestore)
        {
            RolePower rp = Power.getRolePower();
            if (!rp.SysAdmin && !rp.EnCreatTemplet)
                throw new Exception("没有权限！");

            t.Name = getValidName(t.Name);
            t.FolderID = folderid;

            int newTempletId = ims.DAL.Templet.addTemplet(t.Name, t.TableName, folderid);
            Model.Templet newTemplet = ims.DAL.Templet.getTempletById(newTempletId);
            // The DAL may give the new template a different table name than the one requested.
            bool tableNameChanged = t.TableName != newTemplet.TableName;

            foreach (Model.Field f in fields)
            {
                f.TempletId = newTempletId;

                // Query, InnerLink and AutoComplete are nullable structs. Their Value is a copy,
                // so each one is changed locally and assigned back, or the new table name would be
                // lost. Only references to the template's own old table are redirected.
                if (tableNameChanged)//关联模板字段涉及到关联模板名
                {
                    if (f.DataType == DataType.查询 && f.Query != null && f.Query.Value.TempletTable == t.TableName)
                    {
                        Model.Query q = f.Query.Value;
                        q.TempletTable = newTemplet.TableName;
                        f.Query = q;
                    }
                    if (f.InnerLink != null && f.InnerLink.Value.TempletTable == t.TableName)
                    {
                        Model.InnerLink il = f.InnerLink.Value;
                        il.TempletTable = newTemplet.TableName;
                        f.InnerLink = il;
                    }
                    if (f.AutoComplete != null && f.AutoComplete.Value.TempletTable == t.TableName)
                    {
                        Model.AutoComplete ac = f.AutoComplete.Value;
                        ac.TempletTable = newTemplet.TableName;
                        f.AutoComplete = ac;
                    }
                }

                if (f.DataType == DataType.数字 && f.Argument == null)
                    f.Argument = System.Data.DbType.Double;//5.0版后已弃用v5i_MyNumber字段的Argument设定，故此修改默认值否则后面AddField时报错


                // When restoring, the stored ContentLen of 自动编号 fields is kept; otherwise it is
                // reset to -1.
                if (f.DataType == DataType.自动编号 && !forRestore)
                    f.ContentLen = -1;

                // Fields are added one at a time after their references have been adjusted.
                Field.addField(f, newTempletId, true);
            }

            t.ID = newTempletId;
            t.TableName = newTemplet.TableName;

            // A PageSize of 0 is taken to mean no view settings were saved, and they are replaced
            // with defaults. Otherwise the conditional formats are rebound to the new ID.
            if (t.ViewSetting.TableSetting.PageSize == 0)//复制之前未保存过视图设置，无需保留
                t.ViewSetting = new ViewSetting();
            else if (t.ViewSetting.CondFormats != null)
            {
                foreach (var cf in t.ViewSetting.CondFormats)
                    cf.Condition.TempletID = newTempletId;
            }

            // The report setting, security condition and filters are all pointed at the new
            // template ID before the single Update call persists them.
            if (t.ViewSetting.ReportSetting != null)
                t.ViewSetting.ReportSetting.TempletID = t.ID;

            if (t.SecOptions != null && t.SecOptions.Condition != null)
                t.SecOptions.Condition.TempletID = newTempletId;

            if (t.Filters != null && t.Filters.Count > 0)
            {
                foreach (var f in t.Filters)
                    f.TempletID = newTempletId;
            }

            ims.DAL.Templet.Update(t);

            return newTempletId;
        }
        #endregion

        #region 文件夹相关
        /// <summary>
        /// Suffixes are appended to the original name, not stacked. If "A" and "A(1)" exist, the
        /// result is "A(2)".
        /// </summary>
        private static string getValidName(string oriName)
        {
            string name = oriName;
            int i = 1;
            while (ims.DAL.Templet.ExistTempletName(name))
            {
                name = oriName + "(" + i + ")";
                i++;
            }
            return name;
        }
        /// <summary>
        /// Folder operations require SysAdmin; EnCreatTemplet alone is not enough.
        /// </summary>
        public static int addFolder(string name, int folderid)
        {
            RolePower rp = Power.getRolePower();
            if (!rp.SysAdmin)
                throw new Exception("没有权限！");

            return ims.DAL.Templet.addFolder(name, folderid);
        }
        public static void delTempletFolder(int folderid)
        {
            RolePower rp = Power.getRolePower();
            if (!rp.SysAdmin)
                throw new Exception("没有权限！");

            ims.DAL.Templet.delTempletFolder(folderid);
        }
        public static void RenameFolder(int folderid, string newName)
        {
            RolePower rp = Power.getRolePower();
            if (!rp.SysAdmin)
                throw new Exception("没有权限！");

            ims.DAL.Templet.RenameFolder(folderid, newName);
        }
        /// <summary>
        /// System administrators, and users with no personal setting for this folder, get the
        /// global order from Comm.Vars.TempletOrders. Everyone else gets their own saved order. The
        /// result goes through funcs.FullClone before it is returned.
        /// </summary>
        public static SortSetting getTempletSort(int folderid, TempletOrders templetOrders)
        {
            SortSetting r;
            if (Power.getRolePower().SysAdmin || !templetOrders.HasSetting(folderid))
                r = Comm.Vars.TempletOrders.GetOrders(folderid);
            else
                r = templetOrders.GetOrders(folderid);

            return (SortSetting)funcs.FullClone(r);
        }
        #endregion
    }
}
