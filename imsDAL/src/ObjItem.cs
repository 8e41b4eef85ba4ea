/*
 * Reads, writes, searches and aggregates records stored in per-templet tables. Records are
 * identified across templets by ObjIndex pairs of templet ID and record ID. Most operations group
 * indexes by templet with Group and load each templet's rows through Records. They then either
 * convert the rows to objects or apply SQL to an ID list through ForIds, which batches the
 * statements and stamps Comm.LastUpdated. A data range is either a cached index list or a
 * getData_setting, which Resolve turns into indexes by running the matching search. Deletion,
 * moving, batch updates, reports and copying all work on such ranges.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Web.UI.WebControls;
using ims.Common;
using ims.Model;

namespace ims.DAL
{
    /// <summary>记录的读写、查询与统计。每次改动记录都更新Comm.LastUpdated。</summary>
    public static class ObjItem
    {
        #region 读写记录
        public static Model.ObjItem getObjItem(int tid, int rid, bool computeQueries)
        {
            Model.Templet t = Templet.getTempletById(tid);
            if (t == null)
                return null;
            // All fields are loaded, including hidden ones and without permission checks, so the
            // object is complete.
            List<Model.Field> fields = Field.getFields(tid, true, false);
            DataTable dt = Records.Load(t, new int[] { rid }, fields, computeQueries);
            // Returns null when the templet or the record does not exist.
            return dt.Rows.Count == 0 ? null : Records.ToObjItem(dt.Rows[0], tid, fields);
        }

        /// <summary>ID为0时插入（自动编号字段取下一个编号）并返回新ID，否则更新；创建人、更新人与更新时间由此维护</summary>
        public static int saveObjItem(Model.ObjItem o)
        {
            Model.Templet t = Templet.getTempletById(o.TempletId);
            string user = funcs.getCurrentUserName();
            o.LastMender = user;
            o.LastModified = DateTime.Now;
            // These base columns are written on every save, so DirId and SecLevel must be set on
            // the object even for partial updates.
            List<string> cols = new List<string> { "DirID", "SecLevel", "LastMender", "LastModified" };
            List<object> vals = new List<object> { o.DirId, o.SecLevel, user, o.LastModified };
            foreach (Model.Field f in Field.getFields(t.ID, true, false).FindAll(Records.IsStored))
            {
                if (f.DataType == DataType.自动编号)
                {
                    // Auto numbers are assigned only when inserting. An existing record keeps its
                    // value, and the column is left out of the update.
                    if (o.ID != 0)
                        continue;
                    // The counter lives in the field's ContentLen, and a zero or negative count
                    // makes the first number 1. The field is saved right away so the next insert
                    // continues from it; for example, 41 becomes 42.
                    f.ContentLen = Math.Max(f.ContentLen, 0) + 1;
                    Field.Update(f);
                    o.Data[f] = f.ContentLen.ToString();
                }
                else if (!o.Data.ContainsKey(f))
                    continue;
                // Fields absent from o.Data were skipped above, so an update only touches the
                // values the caller supplied.
                cols.Add(f.FieldName);
                vals.Add(Records.ToDbValue(f, o.Data[f]));
            }
            // Builder is written only on insert, so later saves keep the original creator.
            if (o.ID == 0)
            {
                o.Builder = user;
                cols.Add("Builder");
                vals.Add(user);
            }
            List<string> names = new List<string>(), parameters = new List<string>(), assignments = new List<string>();
            // cols and vals stay aligned, so column i is bound to @pi in both the insert list and
            // the SET assignments.
            for (int i = 0; i < cols.Count; i++)
            {
                names.Add("[" + cols[i] + "]");
                parameters.Add("@p" + i);
                assignments.Add(names[i] + "=" + parameters[i]);
            }
            if (o.ID == 0)
                o.ID = Db.Insert("INSERT INTO [" + t.TableName + "] (" + string.Join(",", names) + ") VALUES (" + string.Join(",", parameters) + ")", vals.ToArray());
            else
            {
                // The ID goes last, after every column value. With four base columns and two
                // fields, the WHERE clause uses @p6.
                vals.Add(o.ID);
                Db.Execute("UPDATE [" + t.TableName + "] SET " + string.Join(",", assignments) + " WHERE ID=@p" + cols.Count, vals.ToArray());
            }
            Comm.LastUpdated = DateTime.Now;
            return o.ID;
        }

        /// <summary>按索引读出记录；needOrder为真时按索引的顺序，否则按模板分组</summary>
        public static List<Model.ObjItem> getObjItemsByIndexes(List<ObjIndex> indexes, bool needOrder)
        {
            Dictionary<ObjIndex, Model.ObjItem> items = new Dictionary<ObjIndex, Model.ObjItem>();
            List<Model.ObjItem> grouped = new List<Model.ObjItem>();
            // Each templet is loaded once with all its requested IDs, and templets that no longer
            // exist are skipped.
            foreach (KeyValuePair<int, List<int>> g in Group(indexes))
            {
                Model.Templet t = Templet.getTempletById(g.Key);
                if (t == null)
                    continue;
                List<Model.Field> fields = Field.getFields(t.ID, true, false);
                foreach (DataRow row in Records.Load(t, g.Value, fields).Rows)
                {
                    Model.ObjItem o = Records.ToObjItem(row, t.ID, fields);
                    items[new ObjIndex(t.ID, o.ID)] = o;
                    grouped.Add(o);
                }
            }
            // The grouped order lists records templet by templet, in the order their rows were
            // loaded.
            if (!needOrder)
                return grouped;
            List<Model.ObjItem> ordered = new List<Model.ObjItem>(items.Count);
            // Rebuilds the caller's order from the dictionary. Indexes whose record was not found
            // are dropped, and a repeated index yields the same object twice.
            foreach (ObjIndex i in indexes)
            {
                Model.ObjItem o;
                if (items.TryGetValue(i, out o))
                    ordered.Add(o);
            }
            return ordered;
        }

        public static object getAttrValue(Model.ObjItem o, BaseAttribute attr)
        {
            switch (attr)
            {
                case BaseAttribute.息录时间: return o.LastModified;
                case BaseAttribute.息录人员: return o.Builder;
                case BaseAttribute.最后修改人员: return o.LastMender;
                case BaseAttribute.保密级别: return o.SecLevel;
                // 对象ID and any other attribute return the record ID.
                default: return o.ID;
            }
        }

        /// <summary>删除ids（逗号分隔）所指的记录，返回删除的数量</summary>
        public static int delObjItems(int tid, string ids)
        {
            // Unparseable IDs are ignored. The count comes from the affected rows, so IDs that do
            // not exist add nothing.
            return ForIds(tid, ParseIds(ids), "DELETE FROM [{0}]");
        }

        public static void ClearObjItem(int tid)
        {
            Db.Execute("DELETE FROM [" + Templet.getTempletById(tid).TableName + "]");
            Comm.LastUpdated = DateTime.Now;
        }

        public static void RemoveToDir(int tid, int dirid, string ids)
        {
            // DirID is bound as @p0, and ForIds numbers the record IDs from @p1.
            ForIds(tid, ParseIds(ids), "UPDATE [{0}] SET DirID=@p0", dirid);
        }

        public static void RemoveToDir(int tid, int dirid)
        {
            Db.Execute("UPDATE [" + Templet.getTempletById(tid).TableName + "] SET DirID=@p0", dirid);
            Comm.LastUpdated = DateTime.Now;
        }

        /// <summary>把索引（为空时按读取设置查询）中属于模板tid的记录移到目录dirid</summary>
        public static void RemoveToDir(int tid, int dirid, List<ObjIndex> indexes, getData_setting setting)
        {
            // Indexes of other templets are ignored, and a null list falls back to running the
            // query described by setting.
            ForIds(tid, IdsOf(tid, indexes ?? Resolve(setting)), "UPDATE [{0}] SET DirID=@p0", dirid);
        }

        /// <summary>
        /// 把range中记录的字段field改为value，返回改动的数量。range：KeyValuePair&lt;int,string&gt;（模板ID与逗号分隔的记录ID）、
        /// List&lt;ObjIndex&gt;或DataIndexCache。
        /// </summary>
        public static int BatchUpdate(Model.Field field, object value, object range)
        {
            List<int> ids;
            // A KeyValuePair whose templet differs from the field's yields no IDs, so nothing is
            // updated and 0 is returned.
            if (range is KeyValuePair<int, string>)
                ids = ((KeyValuePair<int, string>)range).Key == field.TempletId ? ParseIds(((KeyValuePair<int, string>)range).Value) : new List<int>();
            else if (range is DataIndexCache)
                ids = IdsOf(field.TempletId, Indexes((DataIndexCache)range));
            else
                ids = IdsOf(field.TempletId, (List<ObjIndex>)range);
            return UpdateField(field, value, ids);
        }

        public static void Update(Model.Field f, object value, int rid)
        {
            UpdateField(f, value, new List<int> { rid });
        }

        private static int UpdateField(Model.Field f, object value, List<int> ids)
        {
            // Fields that Records.IsStored rejects and auto-number fields are refused with an
            // exception before any SQL runs.
            if (!Records.IsStored(f) || f.DataType == DataType.自动编号)
                throw new Exception("不允许编辑的字段类型！");
            // The value, user and time take @p0 to @p2, and the record IDs follow from @p3. The
            // mender and modification time are stamped along with the change.
            return ForIds(f.TempletId, ids, "UPDATE [{0}] SET [" + f.FieldName + "]=@p0, LastMender=@p1, LastModified=@p2",
                Records.ToDbValue(f, value), funcs.getCurrentUserName(), DateTime.Now);
        }

        /// <summary>全部模板的记录总数是否已达到limit</summary>
        public static bool OutofRecordLimit(int limit)
        {
            int n = 0;
            // Counts each templet's table with a separate query and compares the total with limit.
            // Reaching limit exactly already counts as out of limit.
            foreach (Model.Templet t in Templet.getTemplets())
                n += Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM [" + t.TableName + "]"));
            return n >= limit;
        }

        private static List<int> ParseIds(string ids)
        {
            List<int> list = new List<int>();
            int id;
            // Empty items are removed and items that are not integers are skipped, so "3, x,,5"
            // gives 3 and 5.
            foreach (string s in funcs.SplitStringAsList(ids, new char[] { ',' }, false))
                if (int.TryParse(s.Trim(), out id))
                    list.Add(id);
            return list;
        }

        private static List<int> IdsOf(int tid, List<ObjIndex> indexes)
        {
            List<int> ids = new List<int>();
            // A null list gives no IDs.
            if (indexes != null)
                foreach (ObjIndex i in indexes)
                    if (i.TempletID == tid)
                        ids.Add(i.RecordID);
            return ids;
        }

        /// <summary>按模板分组，保持首次出现的顺序</summary>
        private static List<KeyValuePair<int, List<int>>> Group(List<ObjIndex> indexes)
        {
            List<KeyValuePair<int, List<int>>> groups = new List<KeyValuePair<int, List<int>>>();
            foreach (ObjIndex i in indexes ?? new List<ObjIndex>())
            {
                // A linear search keeps templets in first-seen order: (1,10), (2,5), (1,11) gives
                // 1 with [10,11], then 2 with [5].
                int g = groups.FindIndex(kv => kv.Key == i.TempletID);
                if (g < 0)
                    groups.Add(new KeyValuePair<int, List<int>>(i.TempletID, new List<int>()));
                groups[g < 0 ? groups.Count - 1 : g].Value.Add(i.RecordID);
            }
            return groups;
        }

        /// <summary>对模板tid中ID在ids中的记录执行sql（{0}为表名，args为@p0起的参数），每次至多500条</summary>
        private static int ForIds(int tid, List<int> ids, string sql, params object[] args)
        {
            string table = Templet.getTempletById(tid).TableName;
            int n = 0;
            // IDs go in batches of 500 per statement: 1200 IDs run three statements of 500, 500
            // and 200. An empty list runs none but still stamps LastUpdated and returns 0.
            for (int start = 0; start < ids.Count; start += 500)
            {
                // Each batch starts from the fixed arguments, so its ID parameters are numbered
                // after them. Because sql passes through string.Format, it must contain no braces
                // other than {0}.
                List<object> all = new List<object>(args);
                List<string> names = new List<string>();
                foreach (int id in ids.GetRange(start, Math.Min(500, ids.Count - start)))
                {
                    names.Add("@p" + all.Count);
                    all.Add(id);
                }
                n += Db.Execute(string.Format(sql, table) + " WHERE ID IN (" + string.Join(",", names) + ")", all.ToArray());
            }
            Comm.LastUpdated = DateTime.Now;
            return n;
        }
        #endregion

        #region 查询
        private static List<ObjIndex> ToIndexes(List<DataRow> rows, int tid)
        {
            // The ID column must hold a boxed int for this cast to succeed.
            return rows.ConvertAll(r => new ObjIndex(tid, (int)r["ID"]));
        }

        /// <summary>模板tid中符合筛选方案的记录</summary>
        public static List<ObjIndex> Search(int tid, SortSetting sort, List<Model.Filter> filters)
        {
            Model.Templet t = Templet.getTempletById(tid);
            // An unknown templet gives an empty result.
            if (t == null)
                return new List<ObjIndex>();
            return ToIndexes(Records.Select(Records.Load(t, null), t, filters, sort), tid);
        }

        /// <summary>在可读的模板中检索可读字段含关键字的记录（RestrictTemplet时只在ss.TempletId中）</summary>
        public static List<ObjIndex> Search(SearchSetting ss, List<Model.Templet> templets, SortSetting sort, List<Model.Filter> filters)
        {
            // RestrictTemplet replaces the given list with ss.TempletId alone, or with nothing if
            // that templet is missing.
            if (ss.RestrictTemplet)
            {
                Model.Templet only = Templet.getTempletById(ss.TempletId);
                templets = only == null ? new List<Model.Templet>() : new List<Model.Templet> { only };
            }
            List<ObjIndex> result = new List<ObjIndex>();
            foreach (Model.Templet t in templets)
            {
                TempletPower tp = Power.getTempletPower(t.ID);
                // Templets the user may not read are skipped entirely.
                if (tp.MainPower < OperatePower.Read)
                    continue;
                List<Model.Field> fields = Field.getFields(t.ID, true, false);
                // The keyword is matched only against fields the user may read, hidden ones
                // included.
                List<Model.Field> readable = fields.FindAll(f => Power.IsReadableField(f, tp));
                List<DataRow> rows = Records.Select(Records.Load(t, null, fields), t, filters, sort);
                // An empty keyword keeps every filtered row. Otherwise a row stays if the text of
                // any readable field contains the keyword, ignoring case.
                rows = rows.FindAll(r => string.IsNullOrEmpty(ss.Keyword)
                    || readable.Exists(f => funcs.ObjectToString(r[f.FieldName]).IndexOf(ss.Keyword, StringComparison.OrdinalIgnoreCase) > -1));
                result.AddRange(ToIndexes(rows, t.ID));
            }
            return result;
        }

        /// <summary>目录dirid中的记录；有筛选方案时只取筛选方案所属的模板</summary>
        public static List<ObjIndex> getObjItems(int dirid, SortSetting sort, List<Model.Filter> filters)
        {
            List<ObjIndex> result = new List<ObjIndex>();
            foreach (Model.Templet t in Templet.getTemplets())
            {
                // When filters are given, only templets that own at least one of them are
                // searched; with no filters, every templet is searched.
                if (filters != null && filters.Count > 0 && !filters.Exists(f => f.TempletID == t.ID))
                    continue;
                List<DataRow> rows = Records.Select(Records.Load(t, null), t, filters, sort);
                // The directory test runs in memory, after each templet's rows have been filtered
                // and sorted.
                result.AddRange(ToIndexes(rows.FindAll(r => (int)r["DirID"] == dirid), t.ID));
            }
            return result;
        }

        public static List<Model.ObjItem> getObjItems(Model.Filter f, SortSetting sort)
        {
            Model.Templet t = Templet.getTempletById(f.TempletID);
            List<Model.Field> fields = Field.getFields(t.ID, true, false);
            List<DataRow> rows = Records.Select(Records.Load(t, null, fields), t, new List<Model.Filter> { f }, sort);
            return rows.ConvertAll(r => Records.ToObjItem(r, t.ID, fields));
        }

        /// <summary>索引中符合筛选方案的记录；有排序设置时各模板内按其排列，否则保持原顺序</summary>
        public static List<ObjIndex> FilterIndexes(List<ObjIndex> indexes, List<Model.Filter> filters, SortSetting sort)
        {
            List<ObjIndex> sorted = new List<ObjIndex>();
            foreach (KeyValuePair<int, List<int>> g in Group(indexes))
            {
                Model.Templet t = Templet.getTempletById(g.Key);
                if (t != null)
                    sorted.AddRange(ToIndexes(Records.Select(Records.Load(t, g.Value), t, filters, sort), t.ID));
            }
            // With a sort, the result is each templet's sorted list, in Group order.
            if (sort != null)
                return sorted;
            HashSet<ObjIndex> matched = new HashSet<ObjIndex>(sorted);
            // Without a sort, the caller's order is kept. HashSet.Remove returns true only the
            // first time, so a repeated index appears once.
            return (indexes ?? new List<ObjIndex>()).FindAll(matched.Remove);
        }

        /// <summary>记录的简要形式（主要标识）；按Iden或Name排序时按主要标识排列，否则保持索引顺序</summary>
        public static List<CompactObj> getCompactObjsByIndexes(List<ObjIndex> indexes, SortSetting sort)
        {
            Dictionary<ObjIndex, string> idens = new Dictionary<ObjIndex, string>();
            foreach (KeyValuePair<int, List<int>> g in Group(indexes))
            {
                Model.Templet t = Templet.getTempletById(g.Key);
                if (t == null)
                    continue;
                // The identifier is the value of the templet's first identifying field, or empty
                // when that column is absent from the loaded table.
                string col = Records.Column(t.FirstIdenField);
                foreach (DataRow row in Records.Load(t, g.Value).Rows)
                    idens[new ObjIndex(t.ID, (int)row["ID"])] = row.Table.Columns.Contains(col) ? funcs.ObjectToString(row[col]) : "";
            }
            List<CompactObj> result = new List<CompactObj>();
            // Results follow the caller's order, dropping indexes with no loaded row.
            foreach (ObjIndex i in indexes)
                if (idens.ContainsKey(i))
                    result.Add(new CompactObj { Index = i, Iden = idens[i] });
            if (sort != null && (sort.According == SortAccording.Iden || sort.According == SortAccording.Name))
            {
                int direction = sort.SortDirection == SortDirection.Ascending ? 1 : -1;
                List<CompactObj> original = new List<CompactObj>(result);
                // List.Sort is not stable, so ties on the identifier fall back to their position
                // before sorting, which keeps equal identifiers in index order. A direction of -1
                // reverses only the identifier comparison.
                result.Sort((a, b) =>
                {
                    int c = string.Compare(a.Iden, b.Iden, StringComparison.CurrentCulture) * direction;
                    return c != 0 ? c : original.IndexOf(a).CompareTo(original.IndexOf(b));
                });
            }
            return result;
        }
        #endregion

        #region 统计
        public static Dictionary<string, double> ComputeFields(int tid, List<string> fieldNames, ComputeFunction fun)
        {
            // Covers every record of the templet, unsorted and unfiltered.
            return ComputeFields(Search(tid, null, null), fieldNames, fun);
        }

        /// <summary>对索引中的记录，按字段名统计各字段的值</summary>
        public static Dictionary<string, double> ComputeFields(List<ObjIndex> indexes, List<string> fieldNames, ComputeFunction fun)
        {
            Dictionary<string, List<object>> values = new Dictionary<string, List<object>>();
            // Every requested name gets an entry up front, so names that match no column still
            // appear in the result.
            foreach (string name in fieldNames)
                values[name] = new List<object>();
            foreach (KeyValuePair<int, List<int>> g in Group(indexes))
            {
                Model.Templet t = Templet.getTempletById(g.Key);
                if (t == null)
                    continue;
                DataTable dt = Records.Load(t, g.Value);
                foreach (string name in fieldNames)
                {
                    string col = Records.Column(name);
                    // A templet lacking the column contributes nothing, and null values are never
                    // collected.
                    if (dt.Columns.Contains(col))
                        foreach (DataRow row in dt.Rows)
                            if (!(row[col] is DBNull))
                                values[name].Add(row[col]);
                }
            }
            Dictionary<string, double> result = new Dictionary<string, double>();
            foreach (string name in fieldNames)
                result[name] = Compute(values[name], fun);
            return result;
        }

        private static double Compute(List<object> values, ComputeFunction fun)
        {
            // Counting uses every collected value, numeric or not. The other functions use only
            // values that parse as numbers in the invariant culture.
            if (fun == ComputeFunction.计数)
                return values.Count;
            List<double> xs = new List<double>();
            double x;
            foreach (object v in values)
                if (double.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out x))
                    xs.Add(x);
            // With no numeric values, every function except counting returns 0.
            if (xs.Count == 0)
                return 0;
            double sum = 0, min = double.MaxValue, max = double.MinValue;
            foreach (double d in xs)
            {
                sum += d;
                min = Math.Min(min, d);
                max = Math.Max(max, d);
            }
            double avg = sum / xs.Count, sq = 0;
            foreach (double d in xs)
                sq += (d - avg) * (d - avg);
            // Sample variance divides by n - 1. Values 2, 4 and 6 have mean 4 and squared
            // deviations 4, 0 and 4, summing to 8. That gives variance 4 and the default standard
            // deviation 2; a single value gives 0.
            double variance = xs.Count > 1 ? sq / (xs.Count - 1) : 0;
            switch (fun)
            {
                case ComputeFunction.合计: return sum;
                case ComputeFunction.平均值: return avg;
                case ComputeFunction.最大值: return max;
                case ComputeFunction.最小值: return min;
                case ComputeFunction.方差: return variance;
                default: return Math.Sqrt(variance);
            }
        }

        /// <summary>交叉报表：缓存的数据中属于rs.TempletID的记录，按行字段、列字段的取值分组统计值字段</summary>
        public static ReportData BuildReport(ReportSetting rs, DataIndexCache cache)
        {
            ReportData report = new ReportData();
            Model.Templet t = Templet.getTempletById(rs.TempletID);
            // Only cached records that belong to the report's templet are loaded.
            DataTable dt = Records.Load(t, IdsOf(t.ID, Indexes(cache)));
            string rowCol = Records.Column(rs.RowField), colCol = Records.Column(rs.ColumnField), valCol = Records.Column(rs.ValueField);
            Dictionary<string, List<object>> cells = new Dictionary<string, List<object>>();
            foreach (DataRow row in dt.Rows)
            {
                // Null row or column values form their own blank category.
                string r = funcs.ObjectToString(row[rowCol]), c = funcs.ObjectToString(row[colCol]);
                if (!report.Rows.Contains(r))
                    report.Rows.Add(r);
                if (!report.Columns.Contains(c))
                    report.Columns.Add(c);
                // Cells are keyed by the row and column text joined with a newline.
                if (!cells.ContainsKey(r + "\n" + c))
                    cells[r + "\n" + c] = new List<object>();
                if (!(row[valCol] is DBNull))
                    cells[r + "\n" + c].Add(row[valCol]);
            }
            // Labels are sorted ordinally, so the matrix order does not depend on the order in
            // which records were read.
            report.Rows.Sort(string.CompareOrdinal);
            report.Columns.Sort(string.CompareOrdinal);
            report.Values = new double[report.Rows.Count][];
            for (int i = 0; i < report.Rows.Count; i++)
            {
                report.Values[i] = new double[report.Columns.Count];
                for (int j = 0; j < report.Columns.Count; j++)
                {
                    List<object> vs;
                    cells.TryGetValue(report.Rows[i] + "\n" + report.Columns[j], out vs);
                    // A row and column pair without records is computed over an empty list, which
                    // gives 0.
                    report.Values[i][j] = Compute(vs ?? new List<object>(), rs.Function);
                }
            }
            return report;
        }
        #endregion

        #region 当前数据范围
        private static List<ObjIndex> Indexes(DataIndexCache cache)
        {
            // Cached indexes win. Otherwise the stored setting is resolved again, so the result
            // reflects the current data.
            return cache.ObjIndexes ?? Resolve(cache.DataReader);
        }

        /// <summary>按读取设置查出记录索引</summary>
        private static List<ObjIndex> Resolve(getData_setting s)
        {
            switch (s.Way)
            {
                case GettingDataWay.FromOneTemplet:
                    return Search((int)s.Argument, s.SortSetting, s.Filters);
                case GettingDataWay.FromOneDirectory:
                    return getObjItems((int)s.Argument, s.SortSetting, s.Filters);
                case GettingDataWay.FromOneFilter:
                case GettingDataWay.FromOneFilterByNameInTemplet:
                    Model.Filter f;
                    if (s.Way == GettingDataWay.FromOneFilter)
                        f = (Model.Filter)s.Argument;
                    else
                    {
                        KeyValuePair<int, string> kv = (KeyValuePair<int, string>)s.Argument;
                        Model.Templet t = Templet.getTempletById(kv.Key);
                        // The filter is looked up by name among the templet's filters, and a
                        // missing templet or name throws.
                        f = t == null ? null : t.Filters.Find(item => item.Name == kv.Value);
                        if (f == null)
                            throw new Exception("不存在名为“" + kv.Value + "”的过滤器！");
                    }
                    // The named filter comes first, followed by any extra filters from the
                    // setting, all applied to the filter's own templet.
                    List<Model.Filter> filters = new List<Model.Filter> { f };
                    if (s.Filters != null)
                        filters.AddRange(s.Filters);
                    return Search(f.TempletID, s.SortSetting, filters);
                case GettingDataWay.FromCrossSearch:
                    return Search((SearchSetting)s.Argument, Templet.getTemplets(), s.SortSetting, s.Filters);
                case GettingDataWay.FromObjIndexes:
                    return FilterIndexes((List<ObjIndex>)s.Argument, s.Filters, s.SortSetting);
                default:
                    throw new Exception("意外的GettingDataWay枚举值！");
            }
        }

        /// <summary>删除缓存的数据范围中属于模板tid的记录</summary>
        public static int delCurObjItems(int tid, DataIndexCache cache)
        {
            // Only records of templet tid within the range are deleted; other records in the range
            // are left alone.
            return ForIds(tid, IdsOf(tid, Indexes(cache)), "DELETE FROM [{0}]");
        }

        /// <summary>
        /// 当前数据范围（cachedIndexes，为空时按setting查询）中字段curfid的各个值，
        /// 在模板tartid中字段tarfid取这些值之一的记录
        /// </summary>
        public static List<ObjIndex> GetObjIndexes(int curfid, int tartid, int tarfid, List<ObjIndex> cachedIndexes, getData_setting setting)
        {
            Model.Field src = Field.getFieldById(curfid), tar = Field.getFieldById(tarfid);
            Model.Templet srcT = Templet.getTempletById(src.TempletId), tarT = Templet.getTempletById(tartid);
            HashSet<string> values = new HashSet<string>();
            // Collects the distinct text values of the source field among the range's records in
            // the source field's templet.
            foreach (DataRow row in Records.Load(srcT, IdsOf(srcT.ID, cachedIndexes ?? Resolve(setting))).Rows)
                values.Add(funcs.ObjectToString(row[src.FieldName]));
            // Blank values are dropped so that empty target fields never match.
            values.Remove("");
            List<DataRow> rows = new List<DataRow>();
            // Every target record is scanned and compared by text, so a source value "A" selects
            // every target record whose field reads "A".
            foreach (DataRow row in Records.Load(tarT, null).Rows)
                if (values.Contains(funcs.ObjectToString(row[tar.FieldName])))
                    rows.Add(row);
            return ToIndexes(rows, tarT.ID);
        }

        /// <summary>
        /// 为模板srctid中range所指的每条记录（range：逗号分隔的ID、List&lt;ObjIndex&gt;或getData_setting）各添加一条objItem的副本，
        /// 其字段tarfid取该记录字段srcfid的值；返回新记录的索引
        /// </summary>
        public static List<ObjIndex> AddTo(Model.ObjItem o, int srctid, object range, int srcfid, int tarfid)
        {
            // A string is taken as raw IDs of srctid. The other forms are resolved, or filtered
            // down to srctid's records.
            List<int> ids = range is string ? ParseIds((string)range)
                : IdsOf(srctid, range is getData_setting ? Resolve((getData_setting)range) : (List<ObjIndex>)range);
            Model.Field src = Field.getFieldById(srcfid), tar = Field.getFieldById(tarfid);
            List<ObjIndex> added = new List<ObjIndex>();
            foreach (DataRow row in Records.Load(Templet.getTempletById(srctid), ids).Rows)
            {
                // Each copy is a deep clone with its ID reset to 0, so saveObjItem inserts it as a
                // new record and assigns fresh auto numbers.
                Model.ObjItem copy = (Model.ObjItem)funcs.FullClone(o);
                copy.ID = 0;
                // The copied source value replaces the target field, with DBNull turned into null.
                copy.Data[tar] = row[src.FieldName] is DBNull ? null : row[src.FieldName];
                added.Add(new ObjIndex(copy.TempletId, saveObjItem(copy)));
            }
            return added;
        }

        /// <summary>符合筛选方案的记录中字段fieldName的值（空值除外），按sort排列，至多count个</summary>
        public static StringCollection getFieldValues(Model.Filter f, string fieldName, SortSetting sort, int count, bool distinct)
        {
            Model.Templet t = Templet.getTempletById(f.TempletID);
            string col = Records.Column(fieldName);
            StringCollection sc = new StringCollection();
            foreach (DataRow row in Records.Select(Records.Load(t, null), t, new List<Model.Filter> { f }, sort))
            {
                // Stops once count values are collected, so a count of 0 or less gives an empty
                // collection.
                if (sc.Count >= count)
                    break;
                string v = funcs.ObjectToString(row[col]);
                // Blank values are skipped, and when distinct is set a value already collected is
                // not added again.
                if (v != "" && !(distinct && sc.Contains(v)))
                    sc.Add(v);
            }
            return sc;
        }

        public static string getVariableValue(Variable v)
        {
            object value = Records.VariableValue(v);
            // Dates are formatted as yyyy-MM-dd; any other value must already be a string.
            return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd") : (string)value;
        }
        #endregion
    }
}
