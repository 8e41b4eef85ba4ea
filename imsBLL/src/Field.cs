/*
 * Business-layer helpers over field metadata. Adding a field passes straight to the data layer.
 * SortFields filters and orders a caller's list in place by design row, then by ID.
 * MergeQuerySource lets a query field borrow the type and formats of the field it reads from,
 * while keeping its own identity.
 */
using System.Collections.Generic;
using ims.Common;
using ims.Model;

namespace ims.BLL
{
    public static class Field
    {
        /// <summary>向模板添加字段及其数据列；keepFieldName时沿用字段原有的字段名（可用时）</summary>
        public static void addField(Model.Field f, int tid, bool keepFieldName)
        {
            ims.DAL.Field.addField(f, tid, keepFieldName);
        }

        /// <summary>按设计位置（行号，再按ID）排列；OnlyVisible时去掉不可见的字段</summary>
        public static void SortFields(List<Model.Field> fields, LayoutType layout)
        {
            if (layout == LayoutType.OnlyVisible)
                fields.RemoveAll(f => !f.Visible);
            fields.Sort((x, y) =>
            {
                int i = x.RowIndex_Design.CompareTo(y.RowIndex_Design);
                return i != 0 ? i : x.ID.CompareTo(y.ID);
            });
        }

        /// <summary>查询字段以其来源字段的类型与格式显示：来源字段的副本，ID、模板、名称仍为查询字段的</summary>
        public static Model.Field MergeQuerySource(Model.Field f)
        {
            Model.Field src = ims.DAL.Field.getRealField(f);
            // The original field is returned unchanged when it resolves to itself or its source is
            // again of DataType.查询.
            if (src == f || src.DataType == DataType.查询)
                return f;
            Model.Field merged = (Model.Field)funcs.FullClone(src);
            merged.ID = f.ID;
            merged.TempletId = f.TempletId;
            merged.FieldName = f.FieldName;
            merged.Name = f.Name;
            return merged;
        }
    }
}
