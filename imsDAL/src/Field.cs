/*
 * Reads and writes field definitions, which are stored as serialized objects in the Fields table.
 * ID, templet and column name are kept in their own columns. Record attributes get fields built in
 * memory, so they can be handled like ordinary fields. addField also adds a matching column to the
 * templet's data table. Query fields point at a field of another templet: getRealField follows
 * that chain, and type and number format lookups read from the field it ends at.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using ims.Model;

namespace ims.DAL
{
    /// <summary>
    /// 字段：Fields表中一行一个字段，其值存于模板数据表的FieldName列。
    /// 记录的属性也以字段的形式出现：字段名为BaseAttribute的名称，数据类型为“属性”。
    /// </summary>
    public static class Field
    {
        private static Model.Field FromRow(DataRow row)
        {
            // The ID, TempletID and FieldName columns overwrite the serialized copies, so the
            // columns are authoritative.
            Model.Field f = Db.Deserialize<Model.Field>(row["Data"]);
            f.ID = Convert.ToInt32(row["ID"]);
            f.TempletId = Convert.ToInt32(row["TempletID"]);
            f.FieldName = (string)row["FieldName"];
            return f;
        }

        public static Model.Field getField(int tid, string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName))
                return null;
            // Attribute names never reach the database; they map to a field built in memory.
            if (IsAttrField(fieldName))
                return AttrField(tid, (BaseAttribute)Enum.Parse(typeof(BaseAttribute), fieldName));
            DataTable dt = Db.Query("SELECT * FROM Fields WHERE TempletID=@p0 AND FieldName=@p1", tid, fieldName);
            return dt.Rows.Count == 0 ? null : FromRow(dt.Rows[0]);
        }

        private static Model.Field AttrField(int tid, BaseAttribute attr)
        {
            Model.Field f = new Model.Field();
            // The ID is derived from the enum value, so an attribute with value 2 gets -3.
            f.ID = -1 - (int)attr;
            f.TempletId = tid;
            f.FieldName = attr.ToString();
            f.Name = getBaseAttrName(attr);
            f.DataType = DataType.属性;
            f.Argument = attr;
            f.DateTimeType = DateTimeType.Minute;
            return f;
        }

        public static Model.Field getFieldById(int fid)
        {
            DataTable dt = Db.Query("SELECT * FROM Fields WHERE ID=@p0", fid);
            return dt.Rows.Count == 0 ? null : FromRow(dt.Rows[0]);
        }

        /// <summary>模板的字段；includeHidden为假时去掉隐藏（不可见）字段，onlyReadable为真时去掉当前用户不可读的字段</summary>
        public static List<Model.Field> getFields(int tid, bool includeHidden, bool onlyReadable)
        {
            List<Model.Field> fields = new List<Model.Field>();
            // Permissions are fetched once per call, and only when readability filtering is
            // requested.
            TempletPower tp = onlyReadable ? Power.getTempletPower(tid) : null;
            foreach (DataRow row in Db.Query("SELECT * FROM Fields WHERE TempletID=@p0 ORDER BY ID", tid).Rows)
            {
                Model.Field f = FromRow(row);
                if ((includeHidden || f.Visible) && (!onlyReadable || Power.IsReadableField(f, tp)))
                    fields.Add(f);
            }
            return fields;
        }

        /// <summary>
        /// 添加字段及其数据列。keepFieldName为真时沿用f.FieldName（可用且未被占用时），否则生成field_ID形式的名称。
        /// </summary>
        public static void addField(Model.Field f, int tid, bool keepFieldName)
        {
            Model.Templet t = Templet.getTempletById(tid);
            f.TempletId = tid;
            // A given name is kept only if it starts with a letter, has 7 to 21 word characters in
            // all, and is not already used in the templet. For example, "Amount" has only 6
            // characters and falls back to field_ID.
            bool keep = keepFieldName && f.FieldName != null && Regex.IsMatch(f.FieldName, @"^[A-Za-z]\w{6,20}$")
                && getField(tid, f.FieldName) == null;
            // The row is first inserted with an empty Data blob to obtain the ID, which a
            // generated name needs. Once ID and name are set, the row is rewritten with the
            // serialized field.
            f.ID = Db.Insert("INSERT INTO Fields (TempletID, FieldName, Data) VALUES (@p0, @p1, @p2)", tid, keep ? f.FieldName : "", new byte[0]);
            if (!keep)
                f.FieldName = "field_" + f.ID;
            Db.Execute("UPDATE Fields SET FieldName=@p1, Data=@p2 WHERE ID=@p0", f.ID, f.FieldName, Db.Serialize(f));
            // Only stored fields get a data column, typed from getDbtype.
            if (Records.IsStored(f))
                Db.Execute("ALTER TABLE [" + t.TableName + "] ADD COLUMN [" + f.FieldName + "] " + Records.SqlType(getDbtype(f)));
            // Marks templet definitions as changed for code that checks Comm.TempletChanged.
            Comm.TempletChanged = DateTime.Now;
        }

        /// <summary>保存字段的设置（自动编号的计数也在其中）</summary>
        internal static void Update(Model.Field f)
        {
            Db.Execute("UPDATE Fields SET Data=@p1 WHERE ID=@p0", f.ID, Db.Serialize(f));
        }

        /// <summary>查询字段层层追溯到的来源字段；非查询字段即其本身</summary>
        public static Model.Field getRealField(Model.Field f)
        {
            // Stops at the last field it can resolve. If a query's source templet or field is
            // missing, the query field itself is returned.
            while (f != null && f.DataType == DataType.查询 && f.Query != null)
            {
                Model.Field src = getQuerySrcField(f.Query.Value);
                if (src == null)
                    break;
                f = src;
            }
            return f;
        }

        public static DataType getDataType(Model.Field f)
        {
            return getRealField(f).DataType;
        }

        public static Model.Field getQuerySrcField(Query q)
        {
            Model.Templet t = Templet.getTemplet(q.TempletTable);
            return t == null ? null : getField(t.ID, q.FieldName);
        }

        /// <summary>字段值的类型</summary>
        public static DbType getDbtype(Model.Field f)
        {
            switch (f.DataType)
            {
                case DataType.数字: return DbType.Double;
                case DataType.日期时间: return DbType.DateTime;
                case DataType.是否: return DbType.Boolean;
                case DataType.公式: return f.Argument == null ? DbType.Double : (DbType)f.Argument;
                case DataType.查询:
                    Model.Field real = getRealField(f);
                    // A query takes its source's type only when the chain ends at a non-query
                    // field; an unresolved chain is treated as text.
                    return real == f || real.DataType == DataType.查询 ? DbType.String : getDbtype(real);
                case DataType.变量:
                    // Only the Today variable holds a date; every other variable is text.
                    return f.Argument is Variable && (Variable)f.Argument == Variable.Today ? DbType.DateTime : DbType.String;
                case DataType.属性:
                    switch ((BaseAttribute)f.Argument)
                    {
                        case BaseAttribute.息录时间: return DbType.DateTime;
                        case BaseAttribute.保密级别: return DbType.Byte;
                        case BaseAttribute.对象ID: return DbType.Int32;
                        default: return DbType.String;
                    }
                default: return DbType.String;
            }
        }

        /// <summary>数字的单位（没有时为空串）</summary>
        public static string getUnit(Model.Field f)
        {
            NumberFormat nf = getNumFormat(f);
            return nf == null || nf.Unit == null ? "" : nf.Unit;
        }

        public static NumberFormat getNumFormat(Model.Field f)
        {
            return getRealField(f).NumberFormat;
        }

        /// <summary>属性的显示名称</summary>
        public static string getBaseAttrName(BaseAttribute attr)
        {
            switch (attr)
            {
                case BaseAttribute.息录时间: return "更新时间";
                case BaseAttribute.息录人员: return "创建人";
                case BaseAttribute.最后修改人员: return "更新人";
                case BaseAttribute.保密级别: return "保密级别";
                // Covers 对象ID and any other attribute.
                default: return "ID";
            }
        }

        public static bool IsAttrField(string fieldName)
        {
            // Enum.IsDefined matches the exact, case-sensitive member name.
            return !string.IsNullOrEmpty(fieldName) && Enum.IsDefined(typeof(BaseAttribute), fieldName);
        }
    }
}
