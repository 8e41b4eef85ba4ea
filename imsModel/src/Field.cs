/*
 * Defines the serializable description of a templet field and the settings objects attached to it:
 * number format, query source, inner link, auto-complete source and saved filters. A Field is
 * identified by ID plus TempletId and serves as the key of ObjItem.Data, so Equals and GetHashCode
 * must stay consistent. The web layer turns the DynCondition lists inside InnerLink, AutoComplete
 * and related queries into FilterCondition entries at request time, taking each value from the
 * current record or from the posted context.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;

namespace ims.Model
{
    /// <summary>模板中的字段；其值存于模板数据表的FieldName列</summary>
    [Serializable]
    public class Field
    {
        public int ID;
        public int TempletId;
        public string FieldName;
        public string Name;
        public DataType DataType;
        /// <summary>公式：结果的DbType；特殊文本：SpecialText；变量：Variable；属性：BaseAttribute</summary>
        public object Argument;
        /// <summary>文本：最大长度；自动编号：已用到的编号</summary>
        public int ContentLen;
        public bool EnEditor;
        public DateTimeType DateTimeType;
        public NumberFormat NumberFormat;
        /// <summary>
        /// Starts empty rather than null, so options can be added without a check.
        /// </summary>
        public List<string> Options = new List<string>();
        /// <summary>
        /// A new Field allows repeated values and is visible until these are set otherwise.
        /// </summary>
        public bool AllowRepeat = true;
        public bool PreView;
        public bool Visible = true;
        public int RowIndex_Design;
        /// <summary>公式：以其他字段的FieldName书写的表达式</summary>
        public string Formula;
        /// <summary>
        /// These are nullable, and null means the field has no such setting. makeValueHtml tests
        /// InnerLink and AutoComplete against null before casting or reading .Value.
        /// </summary>
        public Query? Query;
        public InnerLink? InnerLink;
        public AutoComplete? AutoComplete;

        /// <summary>值不存储、读取时计算的字段</summary>
        public bool IsDynamicType
        {
            // For 查询 fields, makeValueHtml renders through the merged source field rather than
            // this field's own type.
            get { return DataType == DataType.公式 || DataType == DataType.查询; }
        }

        public override bool Equals(object obj)
        {
            Field f = obj as Field;
            // Equality needs both IDs. Hashing by ID alone stays consistent, because equal fields
            // always share an ID.
            return f != null && f.ID == ID && f.TempletId == TempletId;
        }

        public override int GetHashCode()
        {
            return ID;
        }
    }

    [Serializable]
    public class NumberFormat
    {
        /// <summary>
        /// Without explicit settings a number shows two decimal places, no group separator and no
        /// unit.
        /// </summary>
        public int DecimalDigits = 2;
        public bool UseGroupSeparator;
        public string Unit = "";
    }

    /// <summary>查询字段的来源：TempletTable中KeyField等于本记录TargetField的记录的FieldName值</summary>
    [Serializable]
    public struct Query
    {
        public string TempletTable;
        public string FieldName;
        public string KeyField;
        public string TargetField;
    }

    [Serializable]
    public struct InnerLink
    {
        /// <summary>
        /// For Directory targets getInnerLinkToolTip reads only TargetDirID. For Templet targets it
        /// reads TempletTable, Filter and the dynamic conditions.
        /// </summary>
        public InnerLinkTarget Target;
        public string TempletTable;
        public int TargetDirID;
        public string Filter;
        public List<DynCondition> DynConditions;
        public List<LogicOperator> LogicOperators;
        /// <summary>
        /// When true, makeValueHtml and getInnerLinkToolTip look only at DynConditions[0]. That
        /// condition decides whether a link carries the clicked value or the record ID.
        /// </summary>
        public bool UseOneDynCondition;
    }

    [Serializable]
    public struct AutoComplete
    {
        public string TempletTable;
        public string FieldName;
        public string Filter;
        public List<DynCondition> DynConditions;
        public List<LogicOperator> LogicOperators;
        public string SortField;
        public SortDirection SortDirection;
        /// <summary>
        /// makeValueHtml splits a value into several links only when TopN is above 1.
        /// GetCompletionList uses its own count argument as the limit instead.
        /// </summary>
        public int TopN;
        /// <summary>
        /// Each character is a separator. makeValueHtml rejoins the resulting links with the last
        /// character of this string.
        /// </summary>
        public string DelimiterChars;
    }

    /// <summary>动态条件：目标模板的SourceField与当前记录的TargetField（或CondValue）比较</summary>
    [Serializable]
    public class DynCondition
    {
        public string SourceField;
        public CondOperator Operator;
        public string TargetField;
        public string CondValue;
    }

    [Serializable]
    public class Filter
    {
        public int TempletID;
        public string Name;
        public List<FilterCondition> Filters = new List<FilterCondition>();
        /// <summary>LogicOperators[i]连接Filters[i]与Filters[i+1]</summary>
        public List<LogicOperator> LogicOperators = new List<LogicOperator>();
    }

    [Serializable]
    public class FilterCondition
    {
        /// <summary>
        /// getQueryObjItems numbers the conditions it appends from Filters.Count + 1, so the first
        /// condition in an empty filter gets 1.
        /// </summary>
        public byte CondIndex;
        public string FieldName;
        public DataType DataType;
        public CondOperator Operator;
        public string Value1;
        public string Value2;
        /// <summary>
        /// Holds the value in place of Value1 for 是否 fields, as getQueryObjItems fills it.
        /// </summary>
        public bool BoolValue;
    }
}
