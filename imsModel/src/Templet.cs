/*
 * Serializable classes for a template and its settings. The DAL stores a whole Templet in the Data
 * column of Templets. Templet equality and hashing depend on ID alone. TempletOrders supplies each
 * folder's sort setting, with ascending ID as the default.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.UI.WebControls;

namespace ims.Model
{
    /// <summary>模板：用户定义的记录结构，其记录存于表TableName</summary>
    [Serializable]
    public class Templet
    {
        /// <summary>
        /// When loaded through the DAL, these four fields come from their own columns rather than
        /// from the serialized object.
        /// </summary>
        public int ID;
        public string Name;
        public string TableName;
        public int FolderID;
        public string FirstIdenField;
        public string SecondIdenField;
        /// <summary>新记录所在的默认目录；-1表示模板不使用目录</summary>
        public int DefaultDir = -1;
        public List<Filter> Filters = new List<Filter>();
        public ViewSetting ViewSetting = new ViewSetting();
        public SecOptions SecOptions;
        /// <summary>模板设置为禁止添加记录</summary>
        public bool DenyAddData;
        /// <summary>模板被保护、不允许进行的操作</summary>
        public List<OperateMode> ProtectedModes = new List<OperateMode>();

        /// <summary>
        /// Two objects with the same ID are equal even if their settings differ. GetHashCode
        /// returns ID, which keeps hashing consistent with this.
        /// </summary>
        public override bool Equals(object obj)
        {
            Templet t = obj as Templet;
            return t != null && t.ID == ID;
        }

        public override int GetHashCode()
        {
            return ID;
        }
    }

    [Serializable]
    public class TempletFolder
    {
        public int ID;
        public string Name;
        public int ParentID;
    }

    [Serializable]
    public class ViewSetting
    {
        public DataViews DefaultView = DataViews.Data;
        public TableSetting TableSetting = new TableSetting();
        public List<CondFormat> CondFormats = new List<CondFormat>();
        public List<RelatedQuery> Querys = new List<RelatedQuery>();
        /// <summary>
        /// Null until a report is set up; cloning checks for null before using it.
        /// </summary>
        public ReportSetting ReportSetting;
    }

    [Serializable]
    public class TableSetting
    {
        public int PageSize;
    }

    [Serializable]
    public class CondFormat
    {
        public Filter Condition;
    }

    [Serializable]
    public class SecOptions
    {
        public Filter Condition;
    }

    /// <summary>详细模板中的子表查询：$d1.[字段]取自TempletTable中符合条件的记录</summary>
    [Serializable]
    public class RelatedQuery
    {
        public string RefName;
        public string TempletTable;
        public string Filter;
        public List<DynCondition> DynConditions = new List<DynCondition>();
        public List<LogicOperator> LogicOperators = new List<LogicOperator>();
        public string SortField;
        public SortDirection SortDirection;
    }

    /// <summary>交叉报表：行字段、列字段的各取值下，值字段按Function统计</summary>
    [Serializable]
    public class ReportSetting
    {
        public int TempletID;
        public string RowField;
        public string ColumnField;
        public string ValueField;
        public ComputeFunction Function;
    }

    public class ReportData
    {
        public List<string> Rows = new List<string>();
        public List<string> Columns = new List<string>();
        /// <summary>Values[行][列]</summary>
        public double[][] Values;
    }

    /// <summary>模板备份中的一个模板：结构、字段与数据</summary>
    [Serializable]
    public class DataBackup
    {
        /// <summary>
        /// The template, its fields and its data table are kept together in one serializable
        /// object.
        /// </summary>
        public Templet Templet;
        public List<Field> Fields;
        public DataTable Data;

        public DataBackup(Templet t, List<Field> fields, DataTable dt)
        {
            Templet = t;
            Fields = fields;
            Data = dt;
        }
    }

    [Serializable]
    public class SortSetting
    {
        public SortAccording According;
        /// <summary>字段名，或UserDefined时的“文件夹ID列表|模板ID列表”</summary>
        public string SortExpression;
        public SortDirection SortDirection;

        public SortSetting(SortAccording according, string expression, SortDirection direction)
        {
            According = according;
            SortExpression = expression;
            SortDirection = direction;
        }
    }

    /// <summary>各文件夹中模板的排列方式</summary>
    [Serializable]
    public class TempletOrders
    {
        /// <summary>
        /// Keyed by folder ID.
        /// </summary>
        public Dictionary<int, SortSetting> Orders = new Dictionary<int, SortSetting>();

        public bool HasSetting(int folderid)
        {
            return Orders.ContainsKey(folderid);
        }

        /// <summary>没有设置的文件夹按ID升序</summary>
        public SortSetting GetOrders(int folderid)
        {
            SortSetting s;
            // The default is a new object on each call and is not stored in Orders. Changes to it
            // are lost unless it is added to Orders.
            return Orders.TryGetValue(folderid, out s) ? s : new SortSetting(SortAccording.Id, "", SortDirection.Ascending);
        }
    }
}
