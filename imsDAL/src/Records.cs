/*
 * Reads a template's data table into an in-memory DataTable with six fixed system columns plus one
 * column per field, then filters and sorts its rows. Load converts stored values to each field's
 * CLR type and sets 变量 fields per row. After all rows exist, it fills 查询 fields by loading the
 * source template, and adds 公式 fields last as expression columns. Match and Sort resolve field
 * names to columns through Column, so attribute fields hit the system columns. Select ties
 * filtering and sorting together over a table built by Load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Web.UI.WebControls;
using ims.Common;
using ims.Model;

namespace ims.DAL
{
    /// <summary>
    /// 把模板数据表读成按字段类型的DataTable（系统列ID、DirID、SecLevel、Builder、LastMender、LastModified
    /// 与各字段列；查询、变量字段的值在读出时求得，公式字段为表达式列），并在其上筛选、排序。
    /// </summary>
    internal static class Records
    {
        /// <summary>值存于数据表中的字段</summary>
        internal static bool IsStored(Model.Field f)
        {
            // Dynamic, 变量 and 属性 fields have no column in the stored table, so Load fills or skips
            // them itself.
            return !f.IsDynamicType && f.DataType != DataType.变量 && f.DataType != DataType.属性;
        }

        /// <summary>
        /// Every type except Double, DateTime and Boolean becomes TEXT, including Byte and Int32,
        /// which ClrType does map.
        /// </summary>
        internal static string SqlType(DbType t)
        {
            switch (t)
            {
                case DbType.Double: return "DOUBLE";
                case DbType.DateTime: return "DATETIME";
                case DbType.Boolean: return "BOOLEAN";
                default: return "TEXT";
            }
        }

        internal static Type ClrType(DbType t)
        {
            switch (t)
            {
                case DbType.Double: return typeof(double);
                case DbType.DateTime: return typeof(DateTime);
                case DbType.Boolean: return typeof(bool);
                case DbType.Byte: return typeof(byte);
                case DbType.Int32: return typeof(int);
                default: return typeof(string);
            }
        }

        /// <summary>把值（可以是其文本）转换为字段的类型；空值为DBNull</summary>
        internal static object ToDbValue(Model.Field f, object v)
        {
            Type type = ClrType(Field.getDbtype(f));
            // Blank text becomes DBNull only for non-string types. Example: "  " for a Double
            // field becomes DBNull, while for a text field it stays "  ".
            if (funcs.IsDbNullOrNull(v) || type != typeof(string) && v is string && ((string)v).Trim() == "")
                return DBNull.Value;
            if (type == typeof(bool) && v is string)
            {
                bool b;
                // funcs.TryParseBool decides which spellings count; anything else throws with the
                // value quoted.
                if (!funcs.TryParseBool((string)v, out b))
                    throw new Exception("“" + v + "”不是有效的是否值！");
                return b;
            }
            if (type == typeof(DateTime) && v is string)
                return DateTime.Parse((string)v);
            // Uses the invariant culture, so "3.5" becomes 3.5 whatever the server's culture is.
            return type == typeof(string) ? v.ToString() : Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
        }

        /// <summary>字段名对应的列：属性字段对应系统列</summary>
        internal static string Column(string fieldName)
        {
            // A null name becomes "", which matches no column, so Match fails and Sort falls back
            // to ID.
            if (!Field.IsAttrField(fieldName))
                return fieldName ?? "";
            // Any attribute not listed here maps to ID.
            switch ((BaseAttribute)Enum.Parse(typeof(BaseAttribute), fieldName))
            {
                case BaseAttribute.息录时间: return "LastModified";
                case BaseAttribute.息录人员: return "Builder";
                case BaseAttribute.最后修改人员: return "LastMender";
                case BaseAttribute.保密级别: return "SecLevel";
                default: return "ID";
            }
        }

        /// <summary>
        /// Evaluated when loaded; any value other than Today or SysName yields OrgName.
        /// </summary>
        internal static object VariableValue(Variable v)
        {
            switch (v)
            {
                case Variable.Today: return DateTime.Today;
                case Variable.SysName: return Comm.Vars.SysName;
                default: return Comm.Vars.OrgName;
            }
        }

        /// <summary>读出模板t的记录（ids为空时全部），按ID排列</summary>
        internal static DataTable Load(Model.Templet t, ICollection<int> ids, List<Model.Field> fields = null, bool computeQueries = true)
        {
            fields = fields ?? Field.getFields(t.ID, true, false);
            DataTable dt = new DataTable("Data");
            // ToObjItem casts these columns directly, so their types must stay as declared.
            dt.Columns.Add("ID", typeof(int));
            dt.Columns.Add("DirID", typeof(int));
            dt.Columns.Add("SecLevel", typeof(byte));
            dt.Columns.Add("Builder", typeof(string));
            dt.Columns.Add("LastMender", typeof(string));
            dt.Columns.Add("LastModified", typeof(DateTime));
            foreach (Model.Field f in fields)
                if (f.DataType != DataType.公式)
                    dt.Columns.Add(f.FieldName, ClrType(Field.getDbtype(f)));

            // The HashSet drops duplicate IDs.
            HashSet<int> wanted = ids == null ? null : new HashSet<int>(ids);
            string sql = "SELECT * FROM [" + t.TableName + "]";
            object[] args = new object[0];
            // Up to 500 IDs are filtered in SQL with one parameter each. Example: three IDs give
            // "WHERE ID IN (@p0,@p1,@p2)". Above 500, the whole table is read and the loop below
            // does the filtering.
            if (wanted != null && wanted.Count <= 500)
            {
                List<string> names = new List<string>();
                List<object> values = new List<object>();
                foreach (int id in wanted)
                {
                    names.Add("@p" + values.Count);
                    values.Add(id);
                }
                args = values.ToArray();
                sql += " WHERE ID IN (" + string.Join(",", names) + ")";
            }
            foreach (DataRow raw in Db.Query(sql + " ORDER BY ID", args).Rows)
            {
                int id = Convert.ToInt32(raw["ID"]);
                // Does the real work only when more than 500 IDs skipped the SQL filter.
                if (wanted != null && !wanted.Contains(id))
                    continue;
                DataRow r = dt.NewRow();
                r["ID"] = id;
                // A null DirID becomes -1 and a null SecLevel becomes 1.
                r["DirID"] = raw["DirID"] is DBNull ? -1 : Convert.ToInt32(raw["DirID"]);
                r["SecLevel"] = raw["SecLevel"] is DBNull ? (byte)1 : Convert.ToByte(raw["SecLevel"]);
                r["Builder"] = raw["Builder"];
                r["LastMender"] = raw["LastMender"];
                r["LastModified"] = raw["LastModified"];
                foreach (Model.Field f in fields)
                {
                    if (IsStored(f))
                        r[f.FieldName] = raw.Table.Columns.Contains(f.FieldName) ? ToDbValue(f, raw[f.FieldName]) : DBNull.Value;
                    else if (f.DataType == DataType.变量 && f.Argument is Variable)
                        r[f.FieldName] = VariableValue((Variable)f.Argument);
                }
                dt.Rows.Add(r);
            }

            // computeQueries is false when FillQuery loads a source template, so the source's own
            // query fields are not resolved. Without this, loads could recurse between templates.
            foreach (Model.Field f in fields)
                if (computeQueries && f.DataType == DataType.查询 && f.Query != null)
                    FillQuery(dt, f);
            // Added only after every other column is filled, so an expression can refer to query
            // results too. A null Formula becomes an empty expression.
            foreach (Model.Field f in fields)
                if (f.DataType == DataType.公式)
                    dt.Columns.Add(f.FieldName, ClrType(Field.getDbtype(f)), f.Formula ?? "");
            return dt;
        }

        /// <summary>查询字段：来源模板中KeyField等于本记录TargetField的第一条记录的FieldName值</summary>
        private static void FillQuery(DataTable dt, Model.Field f)
        {
            // The field's Query value is read here without a HasValue check; FillQuery is only
            // reached from Load, which passes fields whose Query is not null.
            Query q = f.Query.Value;
            Model.Templet src = Templet.getTemplet(q.TempletTable);
            string target = Column(q.TargetField);
            // If the source template or target column is missing, the query column stays DBNull.
            if (src == null || !dt.Columns.Contains(target))
                return;
            // The whole source template is loaded on every call.
            DataTable srcTable = Load(src, null, null, false);
            string key = Column(q.KeyField), value = Column(q.FieldName);
            if (!srcTable.Columns.Contains(key) || !srcTable.Columns.Contains(value))
                return;
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (DataRow row in srcTable.Rows)
            {
                string k = funcs.ObjectToString(row[key]);
                // Keys are compared as text; empty keys are skipped, and for duplicate keys the
                // row with the lowest ID wins. Example: ID 2 key "A" value 10 and ID 5 key "A"
                // value 20 map "A" to 10.
                if (k != "" && !values.ContainsKey(k))
                    values[k] = row[value];
            }
            foreach (DataRow row in dt.Rows)
            {
                object v;
                // Rows with no matching key keep DBNull.
                if (values.TryGetValue(funcs.ObjectToString(row[target]), out v))
                    row[f.FieldName] = ToDbValue(f, v);
            }
        }

        /// <summary>
        /// Every field in fields must be a column of the row. DBNull values become null in Data.
        /// </summary>
        internal static Model.ObjItem ToObjItem(DataRow row, int tid, List<Model.Field> fields)
        {
            Model.ObjItem o = new Model.ObjItem();
            o.ID = (int)row["ID"];
            o.TempletId = tid;
            o.DirId = (int)row["DirID"];
            o.SecLevel = (byte)row["SecLevel"];
            o.Builder = row["Builder"] as string;
            o.LastMender = row["LastMender"] as string;
            // A null LastModified becomes DateTime.MinValue.
            o.LastModified = row["LastModified"] is DateTime ? (DateTime)row["LastModified"] : DateTime.MinValue;
            foreach (Model.Field f in fields)
                o.Data[f] = row[f.FieldName] is DBNull ? null : row[f.FieldName];
            return o;
        }

        /// <summary>记录是否符合筛选方案：各条件按LogicOperators自左至右连接（缺少的运算符视为And）</summary>
        internal static bool Match(DataRow row, Model.Filter f)
        {
            // An empty condition list matches every row.
            bool result = true;
            // There is no precedence between And and Or: A Or B And C is evaluated as (A || B) &&
            // C. Operator i-1 joins condition i.
            for (int i = 0; i < f.Filters.Count; i++)
            {
                bool m = Match(row, f.Filters[i]);
                if (i == 0)
                    result = m;
                else if (i - 1 < f.LogicOperators.Count && f.LogicOperators[i - 1] == LogicOperator.Or)
                    result = result || m;
                else
                    result = result && m;
            }
            return result;
        }

        /// <summary>符合全部筛选方案中属于模板tid的那些</summary>
        internal static bool Match(DataRow row, int tid, List<Model.Filter> filters)
        {
            // Filters for other templates, and null filters, are ignored; every remaining filter
            // must match.
            if (filters != null)
                foreach (Model.Filter f in filters)
                    if (f != null && f.TempletID == tid && !Match(row, f))
                        return false;
            return true;
        }

        private static bool Match(DataRow row, FilterCondition c)
        {
            if (c.Operator == CondOperator.Not使用)
                return true;
            string col = Column(c.FieldName);
            // A missing column or a null value fails the condition.
            if (!row.Table.Columns.Contains(col) || row[col] is DBNull)
                return false;
            object v = row[col];
            // A boolean value is compared only with BoolValue, whatever the operator.
            if (v is bool)
                return (bool)v == c.BoolValue;
            if (c.Operator == CondOperator.开始于)
                return (v is string ? ((string)v).TrimStart('|') : funcs.ObjectToString(v)).StartsWith(c.Value1 ?? "", StringComparison.OrdinalIgnoreCase);
            int? cmp = Compare(v, c.Value1);
            // Value1 cannot be read in the value's type, so the condition fails.
            if (cmp == null)
                return false;
            switch (c.Operator)
            {
                case CondOperator.大于: return cmp > 0;
                case CondOperator.大于等于: return cmp >= 0;
                case CondOperator.小于: return cmp < 0;
                case CondOperator.小于等于: return cmp <= 0;
                // Any other operator is an inclusive range from Value1 to Value2. Example: v=5,
                // Value1 "1", Value2 "10" gives cmp 1 and cmp2 -1, so the row matches.
                default:
                    int? cmp2 = Compare(v, c.Value2);
                    return cmp >= 0 && cmp2 != null && cmp2 <= 0;
            }
        }

        /// <summary>以v的类型比较v与文本s；s不能转换时为null</summary>
        private static int? Compare(object v, string s)
        {
            if (s == null)
                return null;
            // Text compares by current culture, and dates use DateTime.TryParse. Anything else,
            // such as the byte SecLevel or the int ID, is compared as a double, with s parsed in
            // the invariant culture.
            if (v is string)
                return string.Compare((string)v, s, StringComparison.CurrentCulture);
            if (v is DateTime)
            {
                DateTime d;
                return DateTime.TryParse(s, out d) ? ((DateTime)v).CompareTo(d) : (int?)null;
            }
            double x;
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? Convert.ToDouble(v).CompareTo(x) : (int?)null;
        }

        private static int CompareValues(object a, object b)
        {
            // DBNull sorts before any value: a null gives -1, b null gives 1, both null give 0.
            if (a is DBNull || b is DBNull)
                return (a is DBNull ? 0 : 1) - (b is DBNull ? 0 : 1);
            // Relies on both values coming from the same column and so sharing one type.
            return a is string ? string.Compare((string)a, (string)b, StringComparison.CurrentCulture) : ((IComparable)a).CompareTo(b);
        }

        /// <summary>
        /// 按排序设置排列：Id；Name、Iden按主要标识；自定义字段按SortExpression所指字段；属性按相应系统列。相同时按ID。
        /// </summary>
        internal static void Sort(List<DataRow> rows, SortSetting s, Model.Templet t)
        {
            // Without a setting, or with fewer than two rows, the rows keep Load's ascending ID
            // order.
            if (s == null || rows.Count < 2)
                return;
            string col;
            switch (s.According)
            {
                case SortAccording.Name:
                case SortAccording.Iden:
                    col = Column(t.FirstIdenField); break;
                case SortAccording.自定义字段:
                    col = Column(s.SortExpression); break;
                case SortAccording.Id:
                case SortAccording.UserDefined:
                    col = "ID"; break;
                default:
                    // Other According values are treated as attribute names and resolved through
                    // Column.
                    col = Column(s.According.ToString()); break;
            }
            // An unknown column falls back to ID.
            if (!rows[0].Table.Columns.Contains(col))
                col = "ID";
            int direction = s.SortDirection == SortDirection.Ascending ? 1 : -1;
            rows.Sort((a, b) =>
            {
                int c = CompareValues(a[col], b[col]);
                // Ties are broken by ID before the direction is applied, so descending order also
                // reverses ties. Example: equal values with IDs 3 and 7 put 7 first.
                return (c != 0 ? c : ((int)a["ID"]).CompareTo((int)b["ID"])) * direction;
            });
        }

        /// <summary>模板t中符合筛选方案的记录，按排序设置排列</summary>
        internal static List<DataRow> Select(DataTable dt, Model.Templet t, List<Model.Filter> filters, SortSetting sort)
        {
            // Keeps table order before sorting, so an empty result or a null sort returns rows in
            // ID order.
            List<DataRow> rows = new List<DataRow>();
            foreach (DataRow row in dt.Rows)
                if (Match(row, t.ID, filters))
                    rows.Add(row);
            Sort(rows, sort, t);
            return rows;
        }
    }
}
