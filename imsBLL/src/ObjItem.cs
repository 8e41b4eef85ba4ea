/*
 * Business-layer operations on records: it builds identification and display text from field
 * values, validates and sets identification values, and runs permission-checked delete, move,
 * clone, batch update and rename. Browsing state lives in the ASP.NET session. "CurObjIndexes"
 * holds a DataIndexCache of the current result's templet and record indexes together with the
 * setting that produced it. "CurObjItems" holds a DataCache of a small loaded result. Readers
 * rebuild the index cache through GetObjIndexes when it is missing, using the setting saved in the
 * user profile, and writers trim or drop these caches.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI.WebControls;
using ims.Common;
using ims.Model;
using ims.DAL;
using Comm = ims.BLL.Comm;

namespace ims.BLL
{
    /// <summary>
    /// ims.BLL.ObjItem类（业务逻辑层）
    /// </summary>
    public class ObjItem
    {
        public ObjItem()
        { }

        

        #region 获得对象标识串
        /// <summary>
        /// 获得对象的主要标识或次要标识
        /// </summary>
        /// <param name="objItem">ims.Model.ObjItem</param>
        /// <param name="clearTagIfEnEditor">指示是否在EnEditor为真时清除标签</param>
        /// <returns>对象标识串(主要标识-次要标识-主要标识无效时的次要标识)</returns>
        public static string getIdenString(ims.Model.ObjItem objItem, bool clearTagIfEnEditor)
        {
            // The master identification is tried first. Only a null or empty result falls back to
            // the secondary one, which can itself fall back to the templet name.
            string identString = getIdenString(objItem, true, clearTagIfEnEditor);

            if (string.IsNullOrEmpty(identString))
                identString = getIdenString(objItem, false, clearTagIfEnEditor);

            return identString;
        }
        /// <summary>
        /// 获得对象的主要标识或次要标识
        /// </summary>
        /// <param name="tid">资料对象所属的Templet的编号，即tid</param>
        /// <param name="rid">资料编号，即rid</param>
        /// <param name="masterIden">true-主要标识，false-次要标识</param>
        /// <param name="clearTagIfEnEditor">指示是否在EnEditor为真时清除标签</param>
        /// <returns>指定对象的标识字符串</returns>
        public static string getIdenString(int tid, int rid, bool masterIden, bool clearTagIfEnEditor)
        {
            // Delegates to the record overload below, which turns a null record into an empty
            // string.
            ims.Model.ObjItem objItem = ims.DAL.ObjItem.getObjItem(tid, rid, true);

            return getIdenString(objItem, masterIden, clearTagIfEnEditor);
        }

        /// <summary>
        /// 获得对象的标识字符串
        /// </summary>
        /// <param name="objItem">ims.Model.ObjItem</param>
        /// <param name="masterIden">true-主要标识，false-次要标识</param>
        /// <param name="clearTagIfEnEditor">指示是否在EnEditor为真时清除标签</param>
        /// <returns>对象的标识字符串</returns>
        public static string getIdenString(ims.Model.ObjItem objItem, bool masterIden, bool clearTagIfEnEditor)
        {
            // A null record yields no text at all, not even the templet-name fallback used for the
            // secondary identification.
            if (objItem == null)
                return "";

            string identString = "";

            string fldName;
            if (masterIden)
                fldName = "FirstIdenField";
            else
                fldName = "SecondIdenField";

            // The templet stores the name of its first or second identification field as an
            // attribute. The field is then looked up by that name and may be null, in which case
            // only the secondary fallback below can produce text.
            string fieldName = (string)ims.DAL.Templet.getAttribute(objItem.TempletId, fldName);
            ims.Model.Field fld = ims.DAL.Field.getField(objItem.TempletId, fieldName);

            if (fld != null)
            {
                // A stored value is used only when the record carries the field and the current
                // user may read it.
                if (objItem.Data.ContainsKey(fld) && ims.DAL.Power.IsReadableField(fld))
                {
                    identString = getValueString(fld, objItem.Data[fld]);

                    // For query fields, the real source field decides whether the content counts
                    // as long (rich text or hyperlink). The value text itself was already built
                    // from the query field.
                    fld = ims.DAL.Field.getRealField(fld);
                    bool longContentField = fld.DataType == DataType.文本 && fld.EnEditor
                        || fld.DataType == DataType.超链接;
                    // Long content is stripped of HTML first. Stripped text over 50 characters is
                    // always trimmed to 50, so no markup survives. Shorter text loses its tags
                    // only when clearTagIfEnEditor is set. For example, a 30-character rich-text
                    // value keeps its markup when the flag is false.
                    if (longContentField)
                    {
                        string clearedContent = funcs.ClearHtmlTages(identString, false);

                        if (clearedContent.Length > 50)
                            identString = funcs.TrimStr(clearedContent, 50);
                        else if (clearTagIfEnEditor)
                            identString = clearedContent;
                    }
                    else
                        identString = funcs.TrimStr(identString, 50);
                }
                else if (fld.DataType == DataType.属性)
                {
                    // When the field is not in Data or is unreadable but is of DataType.属性, the
                    // value comes from the record's base attribute named by Argument. It is
                    // returned directly, skipping both the 50-character trim and the templet-name
                    // fallback.
                    object value = ims.DAL.ObjItem.getAttrValue(objItem, (BaseAttribute)fld.Argument);
                    return getValueString(fld, value);
                }
            }

            // Only the secondary identification falls back to the templet name in corner brackets.
            // An empty master identification therefore lets the two-argument overload move on to
            // the secondary one.
            if (!masterIden && string.IsNullOrEmpty(identString))
                identString = "『" + (string)ims.DAL.Templet.getAttribute(objItem.TempletId, "Name") + "』";

            return identString;
        }

        /// <summary>
        /// 获得指定类型和值的显示字符串
        /// 被获得标识字符串和将IDataItem转换为字符串被调用
        /// </summary>
        /// <param name="f">类型</param>
        /// <param name="value">值</param>
        /// <returns>显示字符串</returns>
        public static string getValueString(ims.Model.Field f, object value)
        {
            // Null and DBNull show as an empty string for every type, before any of the casts
            // below runs.
            if (f == null || funcs.IsDbNullOrNull(value))
                return "";

            bool bval;
            StringBuilder valueString = new StringBuilder();

            // Each case casts value to the runtime type it expects. A value of another type throws
            // InvalidCastException rather than being converted.
            switch (f.DataType)
            {
                case DataType.文本:
                case DataType.单选列表:
                case DataType.自动编号:
                case DataType.特殊文本:
                    return (string)value;
                case DataType.数字:
                case DataType.公式:
                    // A 数字 field always formats as Double. A 公式 field keeps its result type as a
                    // DbType in Argument. Result types other than the three handled below fall
                    // through to the string cast.
                    DbType argument = f.DataType == DataType.数字 ? DbType.Double : (DbType)f.Argument;
                    switch (argument)
                    {
                        case DbType.Double:
                            // For example, 1234.5 with two decimals, grouping and unit "kg" gives
                            // "1,234.50kg".
                            return Comm.getDoubleTxt(Convert.ToDouble(value),
                                f.NumberFormat, true);
                        case DbType.DateTime:
                            return Comm.getDateTimeString((DateTime)value, f.DateTimeType);
                        case DbType.Boolean:
                            // Formula booleans may arrive as bool or as text. Text that
                            // funcs.TryParseBool cannot read counts as false and shows "否".
                            if (value is Boolean)
                                bval = (Boolean)value;
                            else if (!funcs.TryParseBool(value.ToString(), out bval))
                                bval = false;
                            if (!bval)
                                return "否";
                            else
                                return "是";
                    }
                    return (string)value;
                case DataType.日期时间:
                    return Comm.getDateTimeString((DateTime)value, f.DateTimeType);
                case DataType.多选列表:
                    // Stored lists are wrapped and separated by pipes, so "|A|B|" shows as "A、B".
                    // This is the same form setIden writes for 多选列表.
                    return ((string)value).Trim('|').Replace('|', '、');
                case DataType.是否:
                    if (!(bool)value)
                        return "否";
                    else
                        return "是";
                case DataType.图片:
                case DataType.文件:
                    // Each pipe-separated entry is "description#stored name", and only non-empty
                    // descriptions are listed. For example, "a.jpg#x1|#x2" shows "a.jpg", because
                    // the second entry has no description and the trailing 、 is trimmed.
                    foreach (string s in funcs.SplitStringAsList((string)value, new char[] { '|' }, false))
                    {
                        string pDesc = s.Split('#')[0];

                        if (!string.IsNullOrEmpty(pDesc))
                            valueString.Append(pDesc + "、");
                    }

                    return valueString.ToString().TrimEnd('、');
                case DataType.查询:
                    return getValueString(Field.MergeQuerySource(f), value);
                case DataType.超链接:
                    string[] values = ((string)value).Split('|');
                    string linkFile = values[0];
                    if (!Regex.IsMatch(linkFile, @"^(\w{3,}://)"))
                        linkFile = "http://" + linkFile;

                    return "<a href=\"" + HttpUtility.HtmlAttributeEncode(linkFile) + "\" target='_blank'>"
                        + HttpUtility.HtmlEncode(values.Length > 1 && values[1] != "" ? values[1] : values[0]) + "</a>";
                case DataType.变量:
                    // 变量 values that are DateTime always show at minute precision, ignoring the
                    // field's DateTimeType. Anything else is cast to string.
                    if (value is DateTime)
                        return Comm.getDateTimeString((DateTime)value, DateTimeType.Minute);
                    else
                        return (string)value;
                case DataType.属性:
                    // Argument names the base attribute. 保密级别 becomes an image tag with the level
                    // embedded as a byte, so a value outside 0 to 255 throws OverflowException.
                    BaseAttribute bf = (BaseAttribute)f.Argument;
                    switch (bf)
                    {
                        case BaseAttribute.息录时间:
                            return Comm.getDateTimeString((DateTime)value, f.DateTimeType);
                        case BaseAttribute.保密级别:
                            return "<img src='images/sec" + Convert.ToByte(value) + ".gif' />";
                        case BaseAttribute.对象ID:
                            return value.ToString();
                        default:
                            return (string)value;
                    }

                default:
                    // Any DataType without a case here throws instead of showing text.
                    throw new Exception("意外的DataType枚举值！");
            }
        }

        /// <summary>
        /// 转换并检查新标识值是否有效，然后设置对象中的标识
        /// </summary>
        /// <param name="objItem">要设置标识的对象</param>
        /// <param name="newIden">新的标识值文本</param>
        /// <param name="masterIden">true-主要标识，false-次要标识</param>
        public static void setIden(ims.Model.ObjItem objItem, string newIden, bool masterIden)
        {
            // Converts user-typed text into the stored form of the identification field, validates
            // it, and writes it into objItem.Data only. Saving is left to the caller:
            // reIdenObjItem saves right after, and CloneObjItem saves later.
            string fldName;
            if (masterIden)
                fldName = "FirstIdenField";
            else
                fldName = "SecondIdenField";

            string fieldName = (string)ims.DAL.Templet.getAttribute(objItem.TempletId, fldName);
            ims.Model.Field fld1 = ims.DAL.Field.getField(objItem.TempletId, fieldName);

            // When no identification field is configured, the call does nothing and raises no
            // error.
            if (fld1 == null) return;

            object v;
            string u;
            bool b;
            switch (fld1.DataType)
            {
                case DataType.文本:
                    // A ContentLen of zero or less means no length limit.
                    if (newIden.Length > fld1.ContentLen && fld1.ContentLen > 0)
                        throw new Exception("不允许超过" + fld1.ContentLen + "个字符！");
                    v = newIden;
                    break;
                case DataType.数字:
                    // The unit may be typed with the number, so "12.5kg" with unit "kg" is parsed
                    // as 12.5. Double.Parse uses the current culture.
                    u = ims.DAL.Field.getUnit(fld1);
                    if (newIden.EndsWith(u))
                        newIden = newIden.Substring(0, newIden.Length - u.Length).Trim();

                    try
                    {
                        v = Double.Parse(newIden);
                    }
                    catch
                    {
                        throw new Exception("输入无效！仅接受有效的数字值。");
                    }
                    break;
                case DataType.日期时间:
                    try
                    {
                        // Any text DateTime.Parse accepts is stored, even for day-precision
                        // fields. The error text mentions time only for fields that are not
                        // day-precision.
                        v = DateTime.Parse(newIden);
                    }
                    catch
                    {
                        throw new Exception("输入无效！仅接受有效的日期" + (fld1.DateTimeType == DateTimeType.Day ? "" : "和时间") + "类型值。");
                    }
                    break;
                case DataType.是否:
                    // The parse result is ignored, so 是否 fields never reject input. b holds
                    // whatever TryParseBool assigns on failure.
                    funcs.TryParseBool(newIden, out b);
                    v = b;
                    break;
                case DataType.单选列表:
                    // The text must equal one of the field's Options exactly.
                    if (fld1.Options.Contains(newIden))
                        v = newIden;
                    else
                        throw new Exception("指定的值不在预设的选项范围内！");
                    break;
                case DataType.多选列表:
                    // Options may be separated by 、 or comma, and each must be a known option. The
                    // stored form wraps them in pipes, so "A、B" becomes "|A|B|", which
                    // getValueString turns back into "A、B".
                    List<string> toAdd = funcs.SplitStringAsList(newIden, new char[] { '、', ',' }, false);

                    foreach (string opt in toAdd)
                        if (!fld1.Options.Contains(opt))
                            throw new Exception("指定的值不在预设的选项范围内！");

                    v = "|" + string.Join("|", toAdd.ToArray()) + "|";

                    break;
                default:
                    // Only the types handled above can be set this way.
                    throw new Exception("当前的标识字段类型不接受此操作！");
            }

            // Uniqueness is checked across the whole templet against the converted value. For a
            // number field, "12kg" and "12" therefore collide.
            if (!fld1.AllowRepeat && ims.DAL.Templet.hasRepeatedValue(objItem.TempletId, fld1.ID, v))
                throw new Exception("字段\"" + fld1.Name + "\"被设置为不允许重复值，而当前已存在值\"" + newIden + "\"！");

            objItem.Data[fld1] = v;
        }
        #endregion

        #region 检查新增加的对象是否超出剩余可用数量
        /// <summary>
        /// 检查新增加的对象是否超出剩余可用数量
        /// </summary>
        /// <returns>true-超出，false-未超</returns>
        public static bool OutofRecordLimit()
        {
            // Commercial and Network licenses have no cap. Free, Personal and DisguiseCracked use
            // the Comm limits of 1000, 10000 and 100. Any other license type reports the limit as
            // exceeded.
            switch (ims.DAL.Comm.Vars.LicenseType)
            {
                case LicenseType.Commercial:
                case LicenseType.Network:
                    return false;
                case LicenseType.Free:
                    return ims.DAL.ObjItem.OutofRecordLimit(Comm.RecordLimitOnFree);
                case LicenseType.Personal:
                    return ims.DAL.ObjItem.OutofRecordLimit(Comm.RecordLimitOnPersonal);
                case LicenseType.DisguiseCracked:
                    return ims.DAL.ObjItem.OutofRecordLimit(Comm.RecordLimitOnDisguiseCracked);
                default:
                    return true;
            }
        }
        #endregion


        #region 删除对象

        /// <summary>
        /// 删除对象
        /// </summary>
        /// <param name="tid">Templet ID</param>
        /// <param name="rid">Record ID</param>
        public static void delObjItem(int tid, int rid)
        {
            // A single rid is passed as a one-element comma list.
            delObjItems(tid, rid.ToString());
        }

        /// <summary>
        /// 删除指定的一条或多条资料
        /// </summary>
        /// <param name="tid">模板编号</param>
        /// <param name="ids">要删除的资料ID，可多项,分割</param>
        /// <returns>删除的记录数</returns>
        public static int delObjItems(int tid, string ids)
        {
            // The requested count is the number of commas plus one, so "3,7,9" counts as 3. It is
            // compared with the rows the data layer reports as deleted.
            int delCount = ims.DAL.ObjItem.delObjItems(tid, ids);
            int idsCount = Regex.Matches(ids, @"\,").Count + 1;

            // When every requested id was deleted, only those entries leave the session result, so
            // browsing keeps its order and position. When fewer were deleted, the cached result
            // can no longer be assumed to match and is dropped, to be rebuilt on the next read.
            if (delCount >= idsCount)
                RemoveObjIndex(tid, ids);
            else
                ClearObjIndexCache();

            return delCount;
        }

        /// <summary>
        /// 删除当前数据范围内的所有记录
        /// </summary>
        /// <param name="tid"></param>
        /// <returns>删除的记录数</returns>
        public static int delCurObjItems(int tid)
        {
            // Deleting the whole current range requires data-admin rights on the templet.
            if (!ims.DAL.Power.EnDataAdmin(tid))
                throw new Exception("没有权限！");

            DataIndexCache cache;
            // The range is the session's cached result when present. Otherwise it is a cache with
            // null indexes built from the stored reading setting, which throws if the user has
            // never browsed.
            if (HttpContext.Current.Session["CurObjIndexes"] == null)
                cache = new DataIndexCache(GetDataReadingSetting(), null);
            else
                cache = (DataIndexCache)HttpContext.Current.Session["CurObjIndexes"];

            int delCount = ims.DAL.ObjItem.delCurObjItems(tid, cache);
            // After a range delete the index cache is dropped, so the next read queries again.
            ClearObjIndexCache();

            return delCount;
        }

        #endregion


        #region 移动对象
        /// <summary>
        /// 将对象从一个文件夹移动到另一个文件夹
        /// </summary>
        /// <param name="tid">templet id</param>
        /// <param name="dirid">目录的ID</param>
        /// <param name="ids">要移动到的对象的ID，逗号分割。</param>
        public static void RemoveToDir(int tid, int dirid, string ids)
        {
            // Permission is checked for the target directory and templet. The ids go to the data
            // layer as the raw comma-separated string.
            if(!ims.DAL.Power.chkPower(dirid, tid))
                throw new Exception("没有权限！");

            ims.DAL.ObjItem.RemoveToDir(tid, dirid, ids);
        }

        /// <summary>
        /// 将对象从一个文件夹移动到另一个文件夹
        /// </summary>
        /// <param name="tid">templet id</param>
        /// <param name="dirid">目录的ID</param>
        /// <param name="allInTemplet">若为false：将当前数据查询范围内属于该Templet的对象转移到此目录中；true：将该templet中的全部对象转移到此目录中。</param>
        public static void RemoveToDir(int tid, int dirid, bool allInTemplet)
        {
            if (!ims.DAL.Power.chkPower(dirid, tid))
                throw new Exception("没有权限！");

            // Moving every record of the templet also requires data-admin rights. Otherwise only
            // the current browsing range is moved.
            if (allInTemplet)
            {
                if (!ims.DAL.Power.EnDataAdmin(tid))
                    throw new Exception("没有权限！");

                ims.DAL.ObjItem.RemoveToDir(tid, dirid);
            }
            else
            {
                // The reading setting is always fetched, so this throws if nothing has been
                // browsed. The cached index list, or null without a cache, is passed along with
                // it.
                getData_setting setting = ObjItem.GetDataReadingSetting();

                List<ObjIndex> objIndexes = HttpContext.Current.Session["CurObjIndexes"] == null ?
                    null : ((DataIndexCache)HttpContext.Current.Session["CurObjIndexes"]).ObjIndexes;
                
                ims.DAL.ObjItem.RemoveToDir(tid, dirid, objIndexes, setting);
            }
        }


        /// <summary>
        /// 清空Templet中的所有对象
        /// </summary>
        /// <param name="tid"></param>
        public static void ClearObjItem(int tid)
        {
            if (!ims.DAL.Power.EnDataAdmin(tid))
                throw new Exception("没有权限！");

            ims.DAL.ObjItem.ClearObjItem(tid);
        }

        /// <summary>
        /// 批量修改对象field字段的值
        /// </summary>
        /// <param name="field">字段</param>
        /// <param name="value">新的值</param>
        /// <param name="range">对象集合DIndex(int tid,string rids)/List<ObjIndex>/"Current"</param>
        /// <returns>实际修改的数量</returns>
        public static int BatchUpdate(ims.Model.Field field, object value, object range)
        {
            // Batch updates need data-admin rights on the field's templet.
            if (!ims.DAL.Power.EnDataAdmin(field.TempletId))
                throw new Exception("没有权限！");

            // The literal "Current" is replaced by the session's DataIndexCache, or by a new one
            // holding only the reading setting. Other range forms pass through unchanged.
            if (range is string && ((string)range) == "Current")
            {
                DataIndexCache cache;
                if (HttpContext.Current.Session["CurObjIndexes"] == null)
                    cache = new DataIndexCache(GetDataReadingSetting(), null);
                else
                    cache = (DataIndexCache)HttpContext.Current.Session["CurObjIndexes"];

                range = cache;
            }

            return ims.DAL.ObjItem.BatchUpdate(field, value, range);
        }
        #endregion




        #region 克隆对象

        /// <summary>
        /// 克隆指定的对象并添加到数据库
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="rid"></param>
        /// <param name="tarDirID"></param>
        /// <returns></returns>
        public static ims.Model.ObjItem CloneObjItem(int tid, int rid, int tarDirID)
        {
            // The record is loaded with the same third argument used elsewhere in this class, then
            // cloned into tarDirID.
            ims.Model.ObjItem objItem = ims.DAL.ObjItem.getObjItem(tid, rid, true);

            return ObjItem.CloneObjItem(objItem, tarDirID);
        }

        /// <summary>
        /// 克隆指定的对象并添加到数据库的当前目录中
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="rid"></param>
        /// <returns></returns>
        public static ims.Model.ObjItem CloneObjItem(int tid, int rid)
        {
            ims.Model.ObjItem objItem = ims.DAL.ObjItem.getObjItem(tid, rid, true);

            // Cloning into the record's own directory triggers the "复件" renaming below.
            return CloneObjItem(objItem, objItem.DirId);
        }

        /// <summary>
        /// 克隆指定的对象并添加到数据库
        /// </summary>
        /// <param name="objItem"></param>
        /// <param name="tarDirID"></param>
        /// <returns></returns>
        public static ims.Model.ObjItem CloneObjItem(ims.Model.ObjItem objItem, int tarDirID)
        {
            // Permission is checked against the target directory, not the source one.
            if (!ims.DAL.Power.chkPower(tarDirID, objItem.TempletId))  //检查权限
                throw new Exception("没有权限！");

            ims.Model.Templet templet = ims.DAL.Templet.getTempletById(objItem.TempletId);

            if (!ims.DAL.Power.AllowAddData(templet.ID, false))
                throw new Exception("粘贴失败：模板设置为禁止添加记录！");

            // The clone is refused when any field present in the record disallows repeated values.
            // This happens even when that field's value is empty, because a copy would repeat
            // every stored value.
            foreach (ims.Model.Field fld in objItem.Data.Keys)
                if (!fld.AllowRepeat)
                    throw new Exception("复制的源数据中存在不允许有重复值的字段，因此无法完成复制。\n解决方法：\n一、在模板中修改字段设置，启用或临时启用“允许重复值”选项；\n二、编辑源数据，修改这些字段后以“另存”方式保存。");

            // Only a copy placed in the same directory gets a new master identification, and only
            // when that field is of DataType.文本. Copies into another directory keep the original
            // identification.
            if (objItem.DirId == tarDirID)
            {
                ims.Model.Field fld = ims.DAL.Field.getField(templet.ID, templet.FirstIdenField);
                if (fld != null && fld.DataType == DataType.文本)
                {
                    string iden = string.Empty;
                    if (objItem.Data.ContainsKey(fld) && ims.DAL.Power.IsReadableField(fld))
                        iden = getValueString(fld, objItem.Data[fld]);

                    // Candidates are "复件 X", then "复件2 X", "复件3 X" and so on, until
                    // hasRepeatedValue finds none in the templet. For example, if "复件 Report"
                    // already exists, the copy becomes "复件2 Report".
                    int i = 1;
                    string newIden;

                    do
                    {
                        newIden = (i == 1 ? "复件 " : "复件" + i + " ") + iden;
                        i++;
                    } while (ims.DAL.Templet.hasRepeatedValue(objItem.TempletId, fld.ID, newIden));
                    // setIden can also throw when the prefix pushes the text past ContentLen. The
                    // exception is swallowed, so the clone still saves with the original
                    // identification.
                    try
                    {
                        ObjItem.setIden(objItem, newIden, true);
                    }
                    catch { /*异常可能是主要标识字段为只读造成的 */}
                }
            }

            // ID is cleared to 0 before saving, and the ID that saveObjItem returns is written
            // back. The passed-in objItem itself becomes the returned copy, and its DirId is
            // changed.
            objItem.DirId = tarDirID;
            objItem.ID = 0;

            objItem.ID = ims.DAL.ObjItem.saveObjItem(objItem);

            return objItem;
        }

        #endregion



        #region 移动对象

        /// <summary>
        /// 移动对象
        /// </summary>
        /// <param name="objItem"></param>
        /// <param name="tarDirID"></param>
        public static void MoveObjItem(ims.Model.ObjItem objItem, int tarDirID)
        {
            // Moving needs permission to add data to the templet and Add permission on the target
            // directory. The record is then saved with its new DirId.
            if (!ims.DAL.Power.AllowAddData(objItem.TempletId, true))
                throw new Exception("没有权限！");

            if(!ims.DAL.Power.chkDirPower(tarDirID, OperatePower.Add))
                throw new Exception("没有权限！");
            
            objItem.DirId = tarDirID;

            ims.DAL.ObjItem.saveObjItem(objItem);
        }

        #endregion


        #region 重命名文件

        /// <summary>
        /// 重命名文件
        /// </summary>
        /// <param name="tid">Templet ID</param>
        /// <param name="rid">Record ID</param>
        /// <param name="newIden">新的标识字符串</param>
        public static void reIdenObjItem(int tid, int rid, string newIden)
        {
            // The rename needs both the ChangeMasterIden operation on this record and permission
            // to add data. Both are judged against one TempletPower loaded once.
            ims.Model.ObjItem objItem = ims.DAL.ObjItem.getObjItem(tid, rid, true);

            TempletPower templetPower = ims.DAL.Power.getTempletPower(tid);

            if (!ims.DAL.Power.AllowOperate(objItem, OperateMode.ChangeMasterIden, templetPower) || !ims.DAL.Power.AllowAddData(tid, templetPower, true))
                throw new Exception("没有权限！");

            // setIden may throw during validation, in which case nothing is saved.
            ObjItem.setIden(objItem, newIden, true);
            ims.DAL.ObjItem.saveObjItem(objItem);
        }

        #endregion


        #region 获得对象概要
        /// <summary>
        /// 获得对象概要
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="rid"></param>
        /// <param name="showBlankField">是否显示空白字段</param>
        /// <returns></returns>
        public static string getOverView(int tid, int rid, bool showBlankField)
        {
            
            // A missing record yields an empty overview rather than an exception.
            ims.Model.ObjItem objItem = ims.DAL.ObjItem.getObjItem(tid, rid, true);

            if (objItem == null)
                return "";

            return getOverView(objItem, showBlankField);
        }

        /// <summary>
        /// 获得对象概要
        /// </summary>
        /// <param name="objItem"></param>
        /// <param name="showBlankField">是否显示空白字段</param>
        /// <returns></returns>
        public static string getOverView(ims.Model.ObjItem objItem, bool showBlankField)
        {
            StringBuilder overView = new StringBuilder();
            string valueText;

            // Templet power is loaded once and reused for every readability check in the loop.
            TempletPower tPower = ims.DAL.Power.getTempletPower(objItem.TempletId);

            List<ims.Model.Field> fields = new List<ims.Model.Field>(objItem.Data.Count);
            // Only readable preview fields take part, and 图片 fields are excluded. SortFields then
            // drops invisible fields and orders the rest by design row and ID.
            foreach (ims.Model.Field fld in objItem.Data.Keys)
                if (fld.PreView && fld.DataType != DataType.图片 && ims.DAL.Power.IsReadableField(fld, tPower))
                    fields.Add(fld);

            Field.SortFields(fields, LayoutType.OnlyVisible);

            foreach (ims.Model.Field fld in fields)
            {
                // Values are formatted by getValueString and trimmed. Blank values appear only
                // when showBlankField is set.
                valueText = getValueString(fld, objItem.Data[fld]).Trim();
                if (!string.IsNullOrEmpty(valueText) || showBlankField)
                {
                    // Rich text over 200 characters counts as long. A query field counts as long
                    // when its source field, found through getQuerySrcField, is rich text and the
                    // value exceeds 200.
                    bool isLongStr = fld.DataType == DataType.文本 
                        && fld.EnEditor
                        && valueText.Length > 200;

                    if (!isLongStr && fld.DataType == DataType.查询)
                    {
                        ims.Model.Field f = ims.DAL.Field.getQuerySrcField(fld.Query.Value);
                        isLongStr = f.DataType == DataType.文本
                            && f.EnEditor
                            && valueText.Length > 200;
                    }

                    // Long rich text loses its tags and is cut to 100. Plain 文本 is cut to 100 and
                    // HTML-encoded. Short rich text keeps its markup uncut. Other types, which may
                    // already be markup such as hyperlinks, are cut to 100 without encoding. Lines
                    // are joined by <br />, and the final one is removed on return.
                    if (isLongStr)
                        overView.Append(fld.Name + "：" + funcs.TrimStr(funcs.ClearHtmlTages(valueText, false), 100) + "<br />");
                    else if (fld.DataType == DataType.文本 && !fld.EnEditor)
                        overView.Append(fld.Name + "：" + HttpUtility.HtmlEncode(funcs.TrimStr(valueText, 100)) + "<br />");
                    else
                        overView.Append(fld.Name + "：" + (fld.DataType == DataType.文本 && fld.EnEditor ? valueText : funcs.TrimStr(valueText, 100)) + "<br />");
                }
            }
            return funcs.TrimEnd(overView.ToString(),"<br />");
        }
        #endregion


        #region Description
        /// <summary>
        /// 获得对象概要
        /// </summary>
        /// <param name="objItem"></param>        
        /// <param name="count">返回字符总数</param>
        /// <returns></returns>
        public static string getDescription(ims.Model.ObjItem objItem, int count, bool allowHTML)
        {
            // descript collects preview fields and the master identification field, while des2
            // collects the rest. They are joined at the end, so the first group always comes
            // first. charCount is shared by both and limits the total to about count characters,
            // measured with funcs.CountCharsAsCHS.
            StringBuilder descript = new StringBuilder();
            StringBuilder des2 = new StringBuilder();

           
            string strTemp;
            TempletPower tPower = ims.DAL.Power.getTempletPower(objItem.TempletId);
            StringBuilder curDes;
            int charCount = 0;

            // Only visible fields the user may read are described.
            List<ims.Model.Field> fields = new List<ims.Model.Field>(objItem.Data.Count);
            foreach (ims.Model.Field fld in objItem.Data.Keys)
                if (ims.DAL.Power.IsReadableField(fld, tPower)
                    && fld.Visible)
                    fields.Add(fld);

            string mainIden = (string)ims.DAL.Templet.getAttribute(objItem.TempletId, "FirstIdenField");
            // The master identification field, when present, is moved to the front so it uses the
            // budget before any other field.
            ims.Model.Field mainField = fields.Find(f => f.FieldName == mainIden);
            if (mainField != null)
            {
                fields.Remove(mainField);
                fields.Insert(0, mainField);
            }

            foreach (ims.Model.Field fld in fields)
            {
                strTemp = getValueString(fld, objItem.Data[fld]).Trim();
                // Empty values add nothing, not even the field name.
                if (strTemp == "")
                    continue;

                curDes = fld.PreView || fld.FieldName == mainIden ? descript : des2;

                if (allowHTML)
                {
                    // The cost of rich text is its tag-free length plus the name length. The
                    // original markup is kept only when that cost fits the remaining budget and
                    // the text is at most 50. Otherwise the tag-free text is cut.
                    if (fld.DataType == DataType.文本 && fld.EnEditor)
                    {
                        string str = funcs.ClearHtmlTages(strTemp, false);
                        int strLen = (funcs.CountCharsAsCHS(str) + funcs.CountCharsAsCHS(fld.Name));
                        //当描述文本总长度超过相当于50个中文字符时，
                        //如此字符串还没达到允许的最大字符数，
                        //则进行截取。
                        if (charCount + strLen > count || strLen > 50)
                        {
                            // The cut length is what the budget leaves after the name, capped at
                            // 50. For example, with count 100, charCount 80 and a 4-character
                            // name, 16 characters are kept. When nothing is left, only this field
                            // is skipped.
                            int subLen = Math.Min(count - charCount - funcs.CountCharsAsCHS(fld.Name), 50);

                            if (subLen > 0)
                            {
                                str = funcs.TrimStr(str, subLen);
                                curDes.Append(fld.Name + ":" + str + " ");
                                charCount += funcs.CountCharsAsCHS(str + fld.Name) + 1;
                            }
                        }
                        else
                        {
                            curDes.Append(fld.Name + ":" + strTemp + " ");
                            charCount += funcs.CountCharsAsCHS(strTemp + fld.Name) + 1;
                        }
                    }
                    else if (fld.DataType == DataType.文件 || fld.DataType == DataType.图片)
                    {
                        // The raw stored value is used so each "description#stored name" entry
                        // yields both parts. Each becomes a link under UploadPicts or UploadFiles
                        // plus the database type folder. Entries without exactly one # are
                        // skipped, and only descriptions count toward the budget.
                        strTemp = (string)objItem.Data[fld];

                        List<string> sValList = funcs.SplitStringAsList(strTemp, new char[] { '|' }, false);
                        curDes.Append(fld.Name + ":");
                        charCount += funcs.CountCharsAsCHS(fld.Name);

                        for (int i = 0; i < sValList.Count; i++)
                        {
                            string[] sVals = sValList[i].Split('#');

                            if (sVals.Length != 2)
                                continue;

                            curDes.Append("<a href=\""
                                + HttpUtility.HtmlAttributeEncode((fld.DataType == DataType.图片 ? "UploadPicts" : "UploadFiles")
                                + "/" + ims.DAL.Comm.Vars.DatabaseType + "/" + sVals[1]) + "\" target='_blank'>" + HttpUtility.HtmlEncode(sVals[0]) + @"</a>");
                            curDes.Append((i < sValList.Count - 1 ? "、" : " "));
                            charCount += funcs.CountCharsAsCHS(sVals[0]) + 1;

                            // Links stop once the budget is used up, leaving this field's list
                            // partial.
                            if (charCount >= count)
                                break;
                        }
                    }
                    else if (fld.DataType == DataType.超链接)
                    {
                        // Hyperlinks are appended whole as markup and never cut. Only their
                        // tag-free text and the name are counted.
                        curDes.Append(fld.Name + ":" + strTemp + " ");
                        charCount += funcs.CountCharsAsCHS(funcs.ClearHtmlTages(strTemp, false) + fld.Name) + 1;
                    }
                    else
                    {
                        // Other fields are cut to the budget left after the name, at most 50, and
                        // plain 文本 is HTML-encoded. When no budget is left, the whole loop stops
                        // and the remaining fields are skipped.
                        int subLen = Math.Min(count - charCount - funcs.CountCharsAsCHS(fld.Name), 50);
                        if (subLen <= 0)
                            break;

                        strTemp = funcs.TrimStr(strTemp, subLen);
                        curDes.Append(fld.Name + ":" + (fld.DataType == DataType.文本 ? HttpUtility.HtmlEncode(strTemp) : strTemp) + " ");
                        charCount += funcs.CountCharsAsCHS(strTemp + fld.Name) + 1;
                    }
                }
                else
                {

                    // Without HTML, file and picture fields are left out entirely. Rich text and
                    // hyperlinks are reduced to their text, and hyperlinks are appended uncut.
                    if (fld.DataType == DataType.文件 || fld.DataType == DataType.图片)
                        continue;

                    if (fld.DataType == DataType.文本 && fld.EnEditor)
                        strTemp = funcs.ClearHtmlTages(strTemp, false);

                    if (fld.DataType == DataType.超链接)
                    {
                        strTemp = funcs.ClearHtmlTages(strTemp, false);
                        curDes.Append(fld.Name + ":" + strTemp + " ");
                        charCount += funcs.CountCharsAsCHS(strTemp + fld.Name) + 1;
                    }
                    else
                    {
                        int subLen = Math.Min(count - charCount - funcs.CountCharsAsCHS(fld.Name), 50);
                        if (subLen <= 0)
                            break;

                        strTemp = funcs.TrimStr(strTemp, subLen);
                        curDes.Append(fld.Name + ":" + strTemp + " ");
                        charCount += funcs.CountCharsAsCHS(strTemp + fld.Name) + 1;
                    }
                }

                // Once the counted length reaches count, no further field is described.
                if (charCount >= count)
                    break;
            }
            return descript.ToString() + des2.ToString();
        }


        #endregion


        #region 筛选
        /// <summary>
        /// 缓存数据索引及读取设置
        /// </summary>
        /// <param name="indexes"></param>
        /// <param name="setting"></param>
        public static void CacheObjIndexes(List<ObjIndex> indexes, getData_setting setting)
        {
            // The index cache goes to the session, and the setting also goes to the user profile.
            // GetDataReadingSetting can then recover the last setting after the session cache is
            // gone.
            HttpContext.Current.Session["CurObjIndexes"] = new DataIndexCache(setting, indexes);
            HttpContext.Current.Profile["DataReadingSetting"] = setting;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="cache"></param>
        /// <returns></returns>
        public static List<ObjIndex> GetObjIndexes(getData_setting setting, bool cache)
        {
            // Resolves a reading setting into the list of templet and record indexes it covers,
            // and caches the list with the setting when asked. Indirect ways (a filter by name, an
            // inner link) rewrite setting in place into a direct way and recurse. The caller's
            // setting object therefore ends up in the resolved form.
            List<ObjIndex> cachedIndexes = null;
            
            switch (setting.Way)
            {
                case GettingDataWay.FromOneTemplet:
                    int templetID = (int)setting.Argument;
                    // A templet protected against OutPut yields no indexes rather than an error.
                    // The null becomes an empty list further down.
                    if (!ims.DAL.Power.CheckProtect(templetID, OperateMode.OutPut))
                        cachedIndexes = ims.DAL.ObjItem.Search(templetID, setting.SortSetting, setting.Filters);

                    break;
                case GettingDataWay.FromOneDirectory:
                    cachedIndexes = ims.DAL.ObjItem.getObjItems((int)setting.Argument, setting.SortSetting, setting.Filters);
                    break;
                case GettingDataWay.FromOneFilter:
                    ims.Model.Filter f = (ims.Model.Filter)setting.Argument;
                    // The filter from the setting comes first, followed by any extra filters of
                    // the setting, all searched within the filter's templet.
                    List<ims.Model.Filter> newfs = new List<ims.Model.Filter> { f };
                    if (setting.Filters != null)
                        newfs.AddRange(setting.Filters);
                    cachedIndexes = ims.DAL.ObjItem.Search(f.TempletID, setting.SortSetting, newfs);
                    break;
                
                case GettingDataWay.FromOneFilterByNameInTemplet:
                    KeyValuePair<int, string> tid_filterName = (KeyValuePair<int, string>)setting.Argument;
                    ims.Model.Templet templet = ims.DAL.Templet.getTempletById(tid_filterName.Key);
                    // A missing templet returns an empty list without caching, so any earlier
                    // cache stays in place.
                    if (templet == null)
                        return new List<ObjIndex>();

                    // The filter is matched by exact name among the templet's filters.
                    ims.Model.Filter filter = templet.Filters.Find(delegate(ims.Model.Filter f1)
                    {
                        return f1.Name == tid_filterName.Value;
                    });

                    if (filter == null)
                        throw new Exception("模板『"+templet.Name+"』中不存在名为“" + tid_filterName.Value + "”的过滤器！");

                    // The caller's setting is changed to FromOneFilter with the filter found, and
                    // that form is what the recursive call caches.
                    setting.Way = GettingDataWay.FromOneFilter;
                    setting.Argument = filter;

                    return ObjItem.GetObjIndexes(setting, cache);
                case GettingDataWay.FromInnerLink:
                    ims.Model.InnerLink innerLink = (ims.Model.InnerLink)setting.Argument;

                    switch (innerLink.Target)
                    {
                        case InnerLinkTarget.Templet:
                            ims.Model.Templet tempTemplet = ims.DAL.Templet.getTemplet(innerLink.TempletTable);
                            if (tempTemplet == null)
                                throw new Exception("链接已失效：链接目标已被删除！");

                            bool hasCondition =
                                innerLink.DynConditions != null
                                && innerLink.DynConditions.Count > 0;

                            // A named filter is taken from the target templet through
                            // funcs.FullClone, and the link conditions are appended to that
                            // result. Without a name, a new filter for the templet is built, and
                            // its name depends on whether conditions exist.
                            if (!string.IsNullOrEmpty(innerLink.Filter))
                            {
                                ims.Model.Filter tempFilter = tempTemplet.Filters.Find(item => item.Name == innerLink.Filter);
                                if (tempFilter == null)
                                    throw new Exception("链接已失效：指定的过滤器已被删除！");
                                tempFilter = (ims.Model.Filter)ims.Common.funcs.FullClone(tempFilter);
                                f = tempFilter;
                            }
                            else
                            {
                                f = new ims.Model.Filter();
                                f.TempletID = tempTemplet.ID;

                                if (hasCondition)
                                    f.Name = "根据链接条件查询的“" + tempTemplet.Name + "”";
                                else
                                    f.Name = "『" + tempTemplet.Name + "』";
                            }

                            if (hasCondition)
                            {
                                foreach (DynCondition cond in innerLink.DynConditions)
                                {
                                    FilterCondition fc = new FilterCondition();

                                    // Conditions are numbered from one past any existing ones, so
                                    // a filter that already has two gets CondIndex 3 for the first
                                    // link condition. 是否 fields read the value with bool.TryParse,
                                    // giving false when it fails. Other fields take it as text in
                                    // Value1.
                                    fc.CondIndex = (byte)(f.Filters.Count + 1);
                                    fc.FieldName = cond.SourceField;
                                    fc.Operator = cond.Operator;

                                    ims.Model.Field fld = ims.DAL.Field.getField(tempTemplet.ID, cond.SourceField);
                                    if (fld != null && fld.DataType == DataType.是否)
                                    {
                                        bool bl;
                                        bool.TryParse(cond.CondValue, out bl);
                                        fc.BoolValue = bl;
                                    }
                                    else
                                    {
                                        fc.Value1 = cond.CondValue;
                                    }

                                    f.Filters.Add(fc);
                                }

                                // The link's logic operators are appended after the filter's own.
                                f.LogicOperators.AddRange(innerLink.LogicOperators);
                            }

                            // Both link targets are rewritten into a direct way and resolved by
                            // the recursive call below.
                            setting.Way = GettingDataWay.FromOneFilter;
                            setting.Argument = f;

                            break;
                        case InnerLinkTarget.Directory:
                            setting.Way = GettingDataWay.FromOneDirectory;
                            setting.Argument = innerLink.TargetDirID;

                            break;
                        default:
                            throw new Exception("意外的InnerLinkTarget枚举值！");
                    }
                    // Re-enters with the rewritten setting and the same cache flag.
                    return ObjItem.GetObjIndexes(setting, cache);
                case GettingDataWay.FromCrossSearch:
                    SearchSetting ss = (SearchSetting)setting.Argument;
                    List<ims.Model.Templet> templets = new List<ims.Model.Templet>();

                    // An unrestricted cross search runs over every templet the user may read. A
                    // restricted one passes an empty list and leaves the restriction to the
                    // SearchSetting.
                    if (!ss.RestrictTemplet)
                    {
                        templets = Templet.getTemplets(OperatePower.Read);
                    }

                    cachedIndexes = ims.DAL.ObjItem.Search(ss, templets, setting.SortSetting, setting.Filters);

                    break;
                case GettingDataWay.FromObjIndexes:
                    // An explicit index list is filtered and sorted again by the data layer.
                    cachedIndexes = ims.DAL.ObjItem.FilterIndexes((List<ObjIndex>)setting.Argument, setting.Filters, setting.SortSetting);
                    break;
            }

            // Unknown ways and empty searches both end as an empty list, which is still cached
            // when requested.
            if (cachedIndexes == null)
                cachedIndexes = new List<ObjIndex>(); 

            if (cache)
                ObjItem.CacheObjIndexes(cachedIndexes, setting);
            
            return cachedIndexes;
        }

        /// <summary>
        /// 获得当前数据范围内的对象
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        public static List<ims.Model.ObjItem> getObjItems(getData_setting setting, bool needOrder)
        {
            // Serves a page of records. It first tries the small object cache, but only when that
            // cache is newer than the last data change and was built for an equal setting.
            // Otherwise it pages through the index cache and loads only the records of that page.
            HttpSessionState ses = HttpContext.Current.Session;

            // Fresh bypasses the object cache entirely.
            if (!setting.Fresh && ses["CurObjItems"] != null)
            {
                DataCache datacache = (DataCache)ses["CurObjItems"];

                if (datacache.CacheTime > ims.DAL.Comm.LastUpdated)
                {
                    // A GetAll request can use the object cache only when the whole cached list
                    // fits within one page size.
                    if (!setting.GetAll || datacache.ObjItems.Count <= setting.PageSize)
                    {
                        if (setting == datacache.DataReader)
                        {
                            // For example, PageIndex 2 and PageSize 10 over 25 cached records
                            // return records 20 to 24. A start past the end falls through to the
                            // index path.
                            int start = setting.PageIndex * setting.PageSize;

                            if (start < datacache.ObjItems.Count)
                            {
                                return datacache.ObjItems.GetRange(start,
                                    Math.Min(setting.PageSize, datacache.ObjItems.Count - start));
                            }
                        }
                    }
                }
            }

            // The index cache is rebuilt when Fresh is set, when none exists, or when it is older
            // than the last data change. GetObjIndexes stores the list in the session, which the
            // next line reads, so its return value is not needed.
            if (setting.Fresh || ses["CurObjIndexes"] == null
                || ((DataIndexCache)ses["CurObjIndexes"]).CacheTime < ims.DAL.Comm.LastUpdated)
            {
                ObjItem.GetObjIndexes(setting, true);
            }

            List<ObjIndex> curObjIndexes = ((DataIndexCache)ses["CurObjIndexes"]).ObjIndexes;
            int totalCount = curObjIndexes.Count;

            if (!setting.GetAll)
            {
                int start = setting.PageIndex * setting.PageSize;

                // A page past the end returns an empty list and leaves both caches as they are.
                if (start >= totalCount)
                    return new List<ims.Model.ObjItem>();

                curObjIndexes = curObjIndexes.GetRange(start, Math.Min(setting.PageSize, totalCount - start));
            }

            List<ims.Model.ObjItem> objItems = ims.DAL.ObjItem.getObjItemsByIndexes(curObjIndexes, needOrder);

            // The object cache is kept only when the page loaded holds the whole result and that
            // result has at most 50 records. Otherwise any earlier object cache is removed.
            if (objItems.Count <= 50 && objItems.Count == totalCount)
                ses["CurObjItems"] = new DataCache(setting, objItems);
            else
                ses.Remove("CurObjItems");

            return objItems;
        }

        /// <summary>
        /// 获得指定tid和多个對象ID的對象
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="ids">用','连接的多个ID</param>
        /// <returns></returns>
        public static List<ims.Model.ObjItem> getObjItems(int tid, string ids)
        {
            // Ids that do not parse as integers, including blanks from doubled commas, are skipped
            // without error.
            string[] idarr = ids.Split(',');
            List<ObjIndex> indexes = new List<ObjIndex>(idarr.Length);
            int rid;

            foreach (string id in idarr)
            {
                if (int.TryParse(id, out rid))
                    indexes.Add(new ObjIndex(tid, rid));
            }

            return ims.DAL.ObjItem.getObjItemsByIndexes(indexes, true);
        }

        #region 数据索引缓存
        /// <summary>
        /// 移除Session["CurObjIndexes"]中对应指定tid和ids的数据索引
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="ids"></param>
        public static void RemoveObjIndex(int tid, string ids)
        {
            // Wrapping ids in commas makes each record ID match only as a whole entry. For
            // example, ",3,17," matches 17 but not 7 or 1.
            if (HttpContext.Current.Session["CurObjIndexes"] != null)
            {
                List<ObjIndex> indcache = ((DataIndexCache)HttpContext.Current.Session["CurObjIndexes"]).ObjIndexes;
                ids = "," + ids + ",";
                indcache.RemoveAll(index => index.TempletID == tid && 
                    ids.IndexOf("," + index.RecordID + ",") > -1);
            }
        }

        /// <summary>
        /// Dropping the index cache makes the next reader rebuild it. GetDataReadingSetting then
        /// falls back to the profile copy of the setting.
        /// </summary>
        public static void ClearObjIndexCache()
        {
            HttpContext.Current.Session.Remove("CurObjIndexes");
        }

        /// <summary>
        /// 在Session["CurObjIndexes"]中添加一项ObjIndex
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="rid"></param>
        /// <param name="pageIndex">对象所在页在分页导航中的序号(从0开始)</param>
        /// <param name="pageSize">每页记录数</param>
        public static void AddObjIndex(int tid, int rid, int pageIndex, int pageSize)
        {
            if (HttpContext.Current.Session["CurObjIndexes"] != null)
            {
                List<ObjIndex> indcache = ((DataIndexCache)HttpContext.Current.Session["CurObjIndexes"]).ObjIndexes;

                ObjIndex objIndex = new ObjIndex(tid, rid);
                // Any existing entry for the record is removed first, so it appears only once.
                if (indcache.IndexOf(objIndex) > -1)
                    indcache.Remove(objIndex);

                // The record goes to the last slot of its page, clamped to the list bounds. For
                // example, pageIndex 1 and pageSize 20 give position 39, or the end of the list
                // when it is shorter.
                int insertedIndex = (pageIndex + 1) * pageSize-1;
                insertedIndex = Math.Max(0, Math.Min(insertedIndex, indcache.Count));
                
                indcache.Insert(insertedIndex, objIndex);
            }
        }
        
        #endregion

        /// <summary>
        /// 获得结果对象总数
        /// </summary>
        /// <returns>如果未执行过查询，则按当前数据读取设置进行查询后统计</returns>
        public static int getObjItemsCount()
        {
            // Without a cached result, the stored reading setting is run and cached first. This
            // throws if the user has never browsed.
            if (HttpContext.Current.Session["CurObjIndexes"] == null)
            {
                getData_setting setting = GetDataReadingSetting();

                ObjItem.GetObjIndexes(setting, true);
            }

            return ((DataIndexCache)HttpContext.Current.Session["CurObjIndexes"]).ObjIndexes.Count;
        }


        /// <summary>
        /// The session's own list is returned, so changes made by the caller alter the cached
        /// result.
        /// </summary>
        public static List<ObjIndex> getCurrentObjIndexes() //返回( templetid , rid )序列
        {

            if (HttpContext.Current.Session["CurObjIndexes"] == null)
            {
                getData_setting setting = GetDataReadingSetting();

                ObjItem.GetObjIndexes(setting, true);
            }

            return ((DataIndexCache)(HttpContext.Current.Session["CurObjIndexes"])).ObjIndexes;
        }

        /// <summary>
        /// Reports whether the current result belongs to a single templet, and which one. Without a
        /// cache, single-templet ways answer from the setting without querying. Otherwise the index
        /// list decides: an empty list gives (false, -1), mixed templets give (false, 0), and
        /// anything else gives (true, the first entry's templet).
        /// </summary>
        public static KeyValuePair<bool, int> InSameTemplet()
        {
            List<ObjIndex> indcache;
            if (HttpContext.Current.Session["CurObjIndexes"] == null)
            {
                getData_setting setting = ObjItem.GetDataReadingSetting();

                if (setting.Way == GettingDataWay.FromOneTemplet)
                    return new KeyValuePair<bool, int>(true, (int)setting.Argument);
                else if (setting.Way == GettingDataWay.FromOneFilter)
                    return new KeyValuePair<bool, int>(true, ((ims.Model.Filter)setting.Argument).TempletID);
                else if (setting.Way == GettingDataWay.FromOneFilterByNameInTemplet)
                {
                    KeyValuePair<int, string> tidAndFilterName = (KeyValuePair<int, string>)setting.Argument;
                    return new KeyValuePair<bool, int>(true, tidAndFilterName.Key);
                }
                else
                    indcache = ObjItem.GetObjIndexes(setting, true);
            }
            else
                indcache = ((DataIndexCache)HttpContext.Current.Session["CurObjIndexes"]).ObjIndexes;
            if (indcache == null || indcache.Count == 0)
                return new KeyValuePair<bool, int>(false, -1);

            int tid = indcache[0].TempletID;

            if (indcache.FindIndex(index => index.TempletID != tid) > -1)
                return new KeyValuePair<bool, int>(false, 0);

            return new KeyValuePair<bool, int>(true, tid);
        }

        /// <summary>
        /// Collects the distinct templet IDs of the cached result in order of first appearance,
        /// building the cache first when it is missing.
        /// </summary>
        public static List<int> getCachedTids()
        {
            if (HttpContext.Current.Session["CurObjIndexes"] == null)
            {
                ObjItem.GetObjIndexes(ObjItem.GetDataReadingSetting(), true);
            }

            List<ObjIndex> indcache = ((DataIndexCache)HttpContext.Current.Session["CurObjIndexes"]).ObjIndexes;

            List<int> tids = new List<int> ();

            if (indcache != null)
            {
                foreach (ObjIndex ind in indcache)
                {
                    if (!tids.Contains(ind.TempletID))
                        tids.Add(ind.TempletID);
                }
            }
            
            return tids;
        }

        /// <summary>
        /// The setting attached to the current index cache comes first. The profile copy written by
        /// CacheObjIndexes is the fallback, and with neither the method throws.
        /// </summary>
        public static getData_setting GetDataReadingSetting()
        {
            if (HttpContext.Current.Session["CurObjIndexes"] != null)
            {
                return ((DataIndexCache)HttpContext.Current.Session["CurObjIndexes"]).DataReader;
            }
            else
            {
                object o = HttpContext.Current.Profile.GetPropertyValue("DataReadingSetting");

                // A null or DBNull profile value counts as no setting.
                if (!funcs.IsDbNullOrNull(o))
                    return (getData_setting)o;

                throw new Exception("尚未浏览任何数据！");
            }
        }

        /// <summary>
        /// 聚合字段进行统计
        /// </summary>
        /// <param name="fieldNames"></param>
        /// <param name="fun"></param>
        /// <returns></returns>
        public static Dictionary<string, double> ComputeFields(List<string> fieldNames, ComputeFunction fun)
        {
            // The setting is fetched before the cache check, so this throws when nothing has been
            // browsed.
            getData_setting setting = ObjItem.GetDataReadingSetting();

            if (HttpContext.Current.Session["CurObjIndexes"] == null)
            {
                ObjItem.GetObjIndexes(setting, true);
            }

            List<ObjIndex> indexCache = ((DataIndexCache)HttpContext.Current.Session["CurObjIndexes"]).ObjIndexes;

            // An unfiltered single-templet result is aggregated over the whole templet directly.
            // Any other range is aggregated over the cached index list.
            if (setting.Way == GettingDataWay.FromOneTemplet && 
                (setting.Filters == null || setting.Filters.Count == 0))
            {
                return ims.DAL.ObjItem.ComputeFields((int)setting.Argument, fieldNames, fun);
            }

            return ims.DAL.ObjItem.ComputeFields(indexCache, fieldNames, fun);
        }

        /// <summary>
        /// Returns a window of up to 21 records around objIndex in the current result, plus its
        /// position and the result's first and last entries. For example, with 100 entries and
        /// curIndex 50 the window is 40 to 60. With curIndex 3 it is 0 to 20, and with 8 entries it
        /// is 0 to 7. The window is fetched sorted by main identification, so its order can differ
        /// from the result order.
        /// </summary>
        public static List<CompactObj> getContextCompactObjs(ObjIndex objIndex, out int curIndex, 
            out ObjIndex? firstObjIndex, out ObjIndex? lastObjIndex)
        {
            if (HttpContext.Current.Session["CurObjIndexes"] == null)
            {
                getData_setting setting = ObjItem.GetDataReadingSetting();

                ObjItem.GetObjIndexes(setting, true);
            }

            List<ObjIndex> curIndexCache = ((DataIndexCache)HttpContext.Current.Session["CurObjIndexes"]).ObjIndexes;

            // When the record is not in the result, the method returns an empty list, and
            // firstObjIndex and lastObjIndex are null.
            curIndex = curIndexCache.IndexOf(objIndex);

            if (curIndex > -1)
            {
                firstObjIndex = curIndexCache[0];
                lastObjIndex = curIndexCache[curIndexCache.Count-1];

                int startIdx = Math.Max(0, curIndex - 10);
                int endIdx = Math.Min(curIndexCache.Count - 1, startIdx + 20);

                SortSetting ss = new SortSetting(SortAccording.Iden, "MainIdentification", SortDirection.Ascending);

                return ims.DAL.ObjItem.getCompactObjsByIndexes(curIndexCache.GetRange(startIdx, endIdx - startIdx + 1), ss);
            }
            else
            {
                lastObjIndex = firstObjIndex = null;
                return new List<CompactObj>();
            }
        }

        /// <summary>
        /// Throws when the result is empty, so the returned index always refers to an entry.
        /// </summary>
        public static ObjIndex getFirstObjIndex()
        {
            if (HttpContext.Current.Session["CurObjIndexes"] == null)
            {
                getData_setting setting = ObjItem.GetDataReadingSetting();

                ObjItem.GetObjIndexes(setting, true);
            }

            List<ObjIndex> curIndexCache = ((DataIndexCache)HttpContext.Current.Session["CurObjIndexes"]).ObjIndexes;

            if (curIndexCache.Count > 0)
                return curIndexCache[0];

            throw new Exception("没有可浏览的记录！");
        }

        #endregion



        #region 从相应查询结果同步到指定查询结果

        /// <summary>
        /// 从当前的对象同步相应的字段到指定查询结果里具有相应字段值的资料项
        /// </summary>
        /// <param name="curfid">源Model.Field</param>
        /// <param name="tartid"></param>
        /// <param name="tarfid"></param>
        /// <returns></returns>
        public static List<ObjIndex> GetObjIndexes(int curfid, int tartid, int tarfid)
        {
            // Throws when nothing has been browsed. The data layer receives both the setting and
            // the cached index list, or null when there is no cache.
            getData_setting setting = GetDataReadingSetting();
            List<ObjIndex> cachedIndexes = HttpContext.Current.Session["CurObjIndexes"] == null ? null :
                ((DataIndexCache)HttpContext.Current.Session["CurObjIndexes"]).ObjIndexes;

            return ims.DAL.ObjItem.GetObjIndexes(curfid, tartid, tarfid, cachedIndexes, setting);
        }
        #endregion


        /// <summary>
        /// 在ses["CurObjItems"]中更新对象信息
        /// 如果ses["CurObjItems"]中不存在此对象则不添加
        /// </summary>
        /// <param name="objItem"></param>
        public static void UpdateCache(ims.Model.ObjItem objItem)
        {
            // CacheTime on both caches is set to now, so getObjItems compares them as newer
            // against LastUpdated. An entry in the object cache that compares equal to objItem is
            // replaced by the given instance. Records that are not cached are not added.
            if (HttpContext.Current.Session["CurObjIndexes"] != null)
            {
                DataIndexCache objIndexes = (DataIndexCache)HttpContext.Current.Session["CurObjIndexes"];
                objIndexes.CacheTime = DateTime.Now;
                HttpContext.Current.Session["CurObjIndexes"] = objIndexes;
            }

            if (HttpContext.Current.Session["CurObjItems"] != null)
            {
                DataCache objItems = (DataCache)HttpContext.Current.Session["CurObjItems"];
                objItems.CacheTime = DateTime.Now;
                if (objItems.ObjItems.Contains(objItem))
                {
                    objItems.ObjItems[objItems.ObjItems.IndexOf(objItem)] = objItem;
                }

                HttpContext.Current.Session["CurObjItems"] = objItems;
            }
        }

        #region 加入指定文件夹
        /// <summary>
        /// 加入指定文件夹，并保存资料条目。
        /// </summary>
        /// <param name="objItem">要保存的资料条目</param>
        /// <param name="srctid"></param>
        /// <param name="rids"></param>
        /// <param name="srcfid">对应项的源字段Model.Field.ID</param>
        /// <param name="tarfid">对应项要同步到的Model.Field.ID</param>
        public static List<ObjIndex> AddTo(ims.Model.ObjItem objItem, int srctid, string rids, int srcfid, int tarfid)
        {
            // Requires permission to add data to the record's templet. The rids string goes to the
            // data layer unchanged.
            if (!ims.DAL.Power.AllowAddData(objItem.TempletId, false))
                throw new Exception("没有权限！");

            return ims.DAL.ObjItem.AddTo(objItem, srctid, rids, srcfid, tarfid);
        }

        public static List<ObjIndex> AddTo(ims.Model.ObjItem objItem, int srctid, int srcfid, int tarfid)
        {
            if (!ims.DAL.Power.AllowAddData(objItem.TempletId, false))
                throw new Exception("没有权限！");

            // The range defaults to the reading setting, which throws if nothing has been browsed.
            // When a cache exists, the range is replaced by its index list if that list is null or
            // has at most 200 entries. Larger results are passed as the setting instead.
            object objIndexes = GetDataReadingSetting();

            if (HttpContext.Current.Session["CurObjIndexes"] != null)
            {
                List<ObjIndex> curIndexes = ((DataIndexCache)HttpContext.Current.Session["CurObjIndexes"]).ObjIndexes;
                if (curIndexes == null || curIndexes.Count <= 200)
                    objIndexes = curIndexes;
            }

            return ims.DAL.ObjItem.AddTo(objItem, srctid, objIndexes, srcfid, tarfid);
        }

        #endregion

        #region 多维分析报表
        public static ReportData BuildReport(ReportSetting reportSetting, getData_setting setting)
        {

            // The cached indexes are reused only when the cache was built for a setting equal to
            // the requested one. Otherwise a cache holding just the setting is passed to the data
            // layer.
            DataIndexCache cache;

            if (HttpContext.Current.Session["CurObjIndexes"] == null)
            {
                cache = new DataIndexCache(setting, null);
            }
            else
            {
                cache = (DataIndexCache)HttpContext.Current.Session["CurObjIndexes"];

                if (cache.DataReader != setting)
                {
                    cache = new DataIndexCache(setting, null);
                }
            }

            return ims.DAL.ObjItem.BuildReport(reportSetting, cache);
        }
        #endregion

        #region update field
        public static void Update(ims.Model.Field f, object value, int rid)
        {
            // IsDynamicType, 自动编号 and 变量 fields are refused before any permission check.
            if (f.IsDynamicType || f.DataType == DataType.自动编号 || f.DataType == DataType.变量)
                throw new Exception("不允许编辑的字段类型！");

            TempletPower tPower = ims.DAL.Power.getTempletPower(f.TempletId);
            // Write permission is checked per field through the templet's power.
            if (!tPower.WritableField(f.ID))
                throw new Exception("没有权限！");

            // After a direct update both session caches are dropped, because the new value can
            // change which records match and their order as well as what is shown.
            ims.DAL.ObjItem.Update(f, value, rid);
            HttpContext.Current.Session.Remove("CurObjItems");
            HttpContext.Current.Session.Remove("CurObjIndexes");
        }
        #endregion



        /// <summary>
        /// Derives a reading setting limited to templet tid from the current one, working on the
        /// result of funcs.FullClone. When the current setting cannot be narrowed to tid, the
        /// method returns FromObjIndexes with a null list.
        /// </summary>
        public static getData_setting getReaderOnlyFor(int tid)
        {
            getData_setting oldSetting = GetDataReadingSetting();
            oldSetting = (getData_setting)funcs.FullClone(oldSetting);

            getData_setting newSetting;
            ims.Model.Filter f;
            ims.Model.Dir dir;
            ims.Model.Templet templet;
            ims.Model.InnerLink innerLink;
            SearchSetting ss;
            List<ObjIndex> cachedIndexes;
            KeyValuePair<int, string> tidAndFilterName;

            switch (oldSetting.Way)
            {
                case GettingDataWay.FromOneTemplet:
                case GettingDataWay.FromOneFilter:
                    int argTid = oldSetting.Way == GettingDataWay.FromOneFilter
                        ? ((ims.Model.Filter)oldSetting.Argument).TempletID
                        : (int)oldSetting.Argument;
                    // A templet or filter way already tied to tid is returned as it is. One tied
                    // to another templet becomes an empty FromObjIndexes setting.
                    if (argTid == tid)
                    {
                        return oldSetting;
                    }
                    return new getData_setting(GettingDataWay.FromObjIndexes, null);
                case GettingDataWay.FromOneDirectory:
                    // A directory may hold records of several templets. A filter carrying only
                    // TempletID tid is therefore attached, and its name, such as 目录“A”中的『B』, also
                    // becomes the description.
                    newSetting = new getData_setting(GettingDataWay.FromOneDirectory, (int)oldSetting.Argument);

                    f = new ims.Model.Filter();
                    f.TempletID = tid;

                    dir = Dir.getDirById((int)oldSetting.Argument);
                    templet = ims.DAL.Templet.getTempletById(tid);

                    f.Name = "目录“" + dir.DirName + "”中的『" + templet.Name + "』";
                    newSetting.Description = f.Name;

                    newSetting.Filters = new List<ims.Model.Filter>(1);
                    newSetting.Filters.Add(f);

                    return newSetting;
                case GettingDataWay.FromInnerLink:
                    innerLink = (ims.Model.InnerLink)oldSetting.Argument;

                    switch (innerLink.Target)
                    {
                        // A link to a templet keeps the setting only when the linked templet still
                        // exists and is tid.
                        case InnerLinkTarget.Templet:
                            templet = ims.DAL.Templet.getTemplet(innerLink.TempletTable);
                            if (templet == null || templet.ID != tid)
                                return new getData_setting(GettingDataWay.FromObjIndexes, null);
                            
                            return oldSetting;
                        // A link to a directory becomes the same directory-plus-filter setting as
                        // the FromOneDirectory case.
                        case InnerLinkTarget.Directory:
                            newSetting = new getData_setting(GettingDataWay.FromOneDirectory, innerLink.TargetDirID);

                            f = new ims.Model.Filter();
                            f.TempletID = tid;

                            dir = Dir.getDirById(innerLink.TargetDirID);
                            templet = ims.DAL.Templet.getTempletById(tid);

                            f.Name = "目录“" + dir.DirName + "”中的『" + templet.Name + "』";
                            newSetting.Description = f.Name;

                            newSetting.Filters = new List<ims.Model.Filter>(1);
                            newSetting.Filters.Add(f);

                            return newSetting;
                        default:
                            throw new Exception("意外的InnerLinkTarget枚举值！");
                    }
                case GettingDataWay.FromCrossSearch:
                    ss = (SearchSetting)oldSetting.Argument;
                    // A cross search restricted to another templet cannot be narrowed. Otherwise
                    // the search setting is restricted to tid and stored back on the returned
                    // setting.
                    if (ss.RestrictTemplet && ss.TempletId != tid)
                        return new getData_setting(GettingDataWay.FromObjIndexes, null);

                    ss.RestrictTemplet = true;
                    ss.TempletId = tid;
                    
                    oldSetting.Argument = ss;
                    return oldSetting;
                case GettingDataWay.FromObjIndexes:
                    // An explicit index list keeps only entries of tid, and a null list stays
                    // null.
                    cachedIndexes = (List<ObjIndex>)oldSetting.Argument;
                    if (cachedIndexes != null)
                        cachedIndexes.RemoveAll(idx => idx.TempletID != tid);

                    oldSetting.Argument = cachedIndexes;
                    return oldSetting;
                case GettingDataWay.FromOneFilterByNameInTemplet:
                    tidAndFilterName = (KeyValuePair<int, string>)oldSetting.Argument;
                    // A filter-by-name way is kept only when it names templet tid.
                    if (tidAndFilterName.Key != tid)
                        return new getData_setting(GettingDataWay.FromObjIndexes, null);
                    return oldSetting;
                default:
                    throw new Exception("意外的GettingDataWay枚举值！");
            }
        }
    }
}
