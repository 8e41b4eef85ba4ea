/*
 * Holds one record of a templet and the small types that address, list and fetch records. ObjIndex
 * points at a record by templet and record ID. getData_setting describes how a record set is read.
 * The two cache classes pair such a setting with the indexes or records it produced. Records and
 * indexes compare by templet and record ID only, so lookups in lists and dictionaries ignore the
 * loaded values.
 */
using System;
using System.Collections.Generic;

namespace ims.Model
{
    /// <summary>一条记录：模板数据表的一行</summary>
    [Serializable]
    public class ObjItem
    {
        public int ID;
        public int TempletId;
        public int DirId;
        /// <summary>
        /// Defaults to 1, the lowest SecLevels value.
        /// </summary>
        public byte SecLevel = 1;
        public string Builder;
        public string LastMender;
        public DateTime LastModified;
        /// <summary>
        /// Keyed by Field, whose equality is ID plus TempletId. getValueByField reads it with the
        /// indexer, so every non-attribute field it looks up must be present.
        /// </summary>
        public Dictionary<Field, object> Data = new Dictionary<Field, object>();

        public override bool Equals(object obj)
        {
            ObjItem o = obj as ObjItem;
            // Field values are not compared: two records are equal when templet and record ID
            // match.
            return o != null && o.TempletId == TempletId && o.ID == ID;
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so this is (TempletId * 397) ^ ID, wrapping
            // on overflow in the default unchecked context. For example, TempletId 2 and ID 5 give
            // 794 ^ 5 = 799.
            return TempletId * 397 ^ ID;
        }
    }

    [Serializable]
    public struct ObjIndex
    {
        public int TempletID;
        public int RecordID;

        public ObjIndex(int tid, int rid)
        {
            TempletID = tid;
            RecordID = rid;
        }

        public override bool Equals(object obj)
        {
            // The is test rejects null and other types before the unboxing casts.
            return obj is ObjIndex && ((ObjIndex)obj).TempletID == TempletID && ((ObjIndex)obj).RecordID == RecordID;
        }

        public override int GetHashCode()
        {
            return TempletID * 397 ^ RecordID;
        }
    }

    /// <summary>记录的简要形式（上一条、下一条列表用）</summary>
    [Serializable]
    public class CompactObj
    {
        public ObjIndex Index;
        public string Iden;
    }

    [Serializable]
    public class Dir
    {
        public int ID;
        public string DirName;
        public int ParentID;
    }

    /// <summary>读取数据的方式：Way与其参数Argument，附加的筛选、排序与分页</summary>
    [Serializable]
    public class getData_setting
    {
        public GettingDataWay Way;
        /// <summary>int（模板或目录ID）、Filter、InnerLink、SearchSetting、List&lt;ObjIndex&gt;或KeyValuePair&lt;int,string&gt;</summary>
        public object Argument;
        public string Description;
        public List<Filter> Filters;
        public SortSetting SortSetting;
        public bool Fresh;
        public bool GetAll;
        public int PageIndex;
        /// <summary>
        /// Fifteen rows per page unless the caller sets another size.
        /// </summary>
        public int PageSize = 15;

        /// <summary>
        /// Filters and SortSetting stay null until set. toShowData treats null Filters on a
        /// directory like an empty list.
        /// </summary>
        public getData_setting(GettingDataWay way, object argument)
        {
            Way = way;
            Argument = argument;
        }
    }

    [Serializable]
    public class DataIndexCache
    {
        public getData_setting DataReader;
        public List<ObjIndex> ObjIndexes;
        /// <summary>
        /// Stamped with local time when the cache object is constructed.
        /// </summary>
        public DateTime CacheTime = DateTime.Now;

        public DataIndexCache(getData_setting setting, List<ObjIndex> indexes)
        {
            // Both caches keep the caller's setting and list by reference, not as copies.
            DataReader = setting;
            ObjIndexes = indexes;
        }
    }

    [Serializable]
    public class DataCache
    {
        public getData_setting DataReader;
        public List<ObjItem> ObjItems;
        public DateTime CacheTime = DateTime.Now;

        public DataCache(getData_setting setting, List<ObjItem> objItems)
        {
            DataReader = setting;
            ObjItems = objItems;
        }
    }

    /// <summary>全文检索：Keyword出现在记录的任一可读字段中；RestrictTemplet时只查TempletId</summary>
    [Serializable]
    public class SearchSetting
    {
        public string Keyword;
        public bool RestrictTemplet;
        public int TempletId;
    }
}
