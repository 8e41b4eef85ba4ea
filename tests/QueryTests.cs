/*
 * Tests the ObjItem reading jobs: browsing, searching, sorting, paging, statistics and reports.
 * Each test runs inside Web.Run, seeds a four-record templet with Sales, reads it back through the
 * BLL or DAL, and checks the result as record positions using Which. The current result lives in
 * the session under "CurObjIndexes" as a DataIndexCache. When that entry is missing, it is rebuilt
 * from the profile property "DataReadingSetting". Several tests set or remove these two entries to
 * control which result later calls work on.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using ims.Model;
using Xunit;
using Db = ims.DAL.Db;
using ObjItem = ims.BLL.ObjItem;

/// <summary>Browse, search, statistics and reports (ObjItem.cs's data-reading jobs on ims.DAL).</summary>
public class QueryTests
{
    /// <summary>
    /// A templet (data administration for anonymous users) with the fields 名称, 数量, 地区, 完成 and the records
    /// 苹果 10 东 yes, 香蕉 20 西 no, 苹果派 30 东 yes, 梨 40 西 no; returns the fields by name and the records' indexes.
    /// </summary>
    public static Dictionary<string, ims.Model.Field> Sales(string name, out List<ObjIndex> records)
    {
        int tid = TempletTests.NewTemplet(name, 0);
        // Gives the 匿名用户 role OperatePower.Delete on the templet, so the anonymous user in the
        // tests may read, move and delete these records.
        TempletTests.Grant("匿名用户", tid, OperatePower.Delete);
        var f = new Dictionary<string, ims.Model.Field>();
        foreach (var kv in new Dictionary<string, DataType> { { "名称", DataType.文本 }, { "数量", DataType.数字 }, { "地区", DataType.单选列表 }, { "完成", DataType.是否 } })
            f[kv.Key] = TempletTests.NewField(tid, kv.Key, kv.Value);
        ims.Model.Templet t = ims.DAL.Templet.getTempletById(tid);
        // Makes 名称 the first identification field, so identification sorts and context Iden
        // strings show the names.
        t.FirstIdenField = f["名称"].FieldName;
        ims.DAL.Templet.Update(t);
        records = new List<ObjIndex>();
        // Each row is split on spaces into the four values in field order. 完成 is stored from the
        // strings "True" and "False", which is why conditions on it carry a BoolValue.
        foreach (string row in new[] { "苹果 10 东 True", "香蕉 20 西 False", "苹果派 30 东 True", "梨 40 西 False" })
        {
            string[] v = row.Split(' ');
            // DirId -1 keeps a record outside any directory. Records are moved into directories
            // explicitly later.
            ims.Model.ObjItem o = new ims.Model.ObjItem { TempletId = tid, DirId = -1 };
            o.Data[f["名称"]] = v[0];
            o.Data[f["数量"]] = v[1];
            o.Data[f["地区"]] = v[2];
            o.Data[f["完成"]] = v[3];
            // saveObjItem returns the new record ID. records keeps insertion order, so positions
            // 1-4 match the rows and IDs rise with position.
            records.Add(new ObjIndex(tid, ims.DAL.ObjItem.saveObjItem(o)));
        }
        return f;
    }

    public static FilterCondition Cond(ims.Model.Field f, CondOperator op, string v1, string v2 = null)
    {
        // BoolValue is true only for the exact string "True". Value2 matters only for the range
        // operator BetweenAnd.
        return new FilterCondition { FieldName = f.FieldName, Operator = op, Value1 = v1, Value2 = v2, BoolValue = v1 == "True" };
    }

    /// <summary>The positions (1-4) in records of the indexes, e.g. "1,3".</summary>
    public static string Which(List<ObjIndex> records, List<ObjIndex> found)
    {
        // found keeps its own order, so the string also checks ordering, e.g. [r[3], r[0]] gives
        // "4,1". An index missing from records gives IndexOf -1, which shows as "0".
        return string.Join(",", found.ConvertAll(i => (records.IndexOf(i) + 1).ToString()));
    }

    [Fact]
    public void GetObjIndexesForEachWayAndCachesTheResult()
    {
        // The body runs inside Web.Run, so HttpContext.Current, with the session and profile used
        // below, is available.
        Web.Run(null, () =>
        {
            List<ObjIndex> r;
            var f = Sales("浏览", out r);
            int tid = r[0].TempletID;
            int dir = RecordTests.NewDir("仓库", OperatePower.None);
            // Moving records 2 and 4 into the directory gives the directory reads and the
            // directory inner link a known subset.
            ims.DAL.ObjItem.RemoveToDir(tid, dir, r[1].RecordID + "," + r[3].RecordID);
            // The saved filter 大单 (数量 > 15) matches 20, 30 and 40, so it returns positions 2, 3
            // and 4. Because it is saved, it can also be found by name.
            Filter big = new Filter { TempletID = tid, Name = "大单" };
            big.Filters.Add(Cond(f["数量"], CondOperator.大于, "15"));
            ims.BLL.Templet.SaveFilter(big);
            Func<GettingDataWay, object, string> get = (way, arg) => Which(r, ObjItem.GetObjIndexes(new getData_setting(way, arg), true));

            getData_setting all = new getData_setting(GettingDataWay.FromOneTemplet, tid);
            Assert.Equal("1,2,3,4", Which(r, ObjItem.GetObjIndexes(all, true)));
            // GetObjIndexes caches its result in the session, and the cache keeps the very setting
            // object it was given as its DataReader.
            Assert.Same(all, ((DataIndexCache)HttpContext.Current.Session["CurObjIndexes"]).DataReader);
            Assert.Equal("2,4", get(GettingDataWay.FromOneDirectory, dir));
            Assert.Equal("2,3,4", get(GettingDataWay.FromOneFilter, big));
            Assert.Equal("2,3,4", get(GettingDataWay.FromOneFilterByNameInTemplet, new KeyValuePair<int, string>(tid, "大单")));
            // A filter name that does not exist in the templet throws, and the message names both
            // the templet and the filter.
            Assert.Equal("模板『浏览』中不存在名为“无”的过滤器！", Assert.Throws<Exception>(() => get(GettingDataWay.FromOneFilterByNameInTemplet, new KeyValuePair<int, string>(tid, "无"))).Message);

            string table = ims.DAL.Templet.getTempletById(tid).TableName;
            InnerLink link = new InnerLink { Target = InnerLinkTarget.Templet, TempletTable = table };
            // An inner link that only names the templet's table returns every record of that
            // table.
            Assert.Equal("1,2,3,4", get(GettingDataWay.FromInnerLink, link));
            // The dynamic condition 地区 开始于 东 keeps 苹果 and 苹果派, which are positions 1 and 3.
            link.DynConditions = new List<DynCondition> { new DynCondition { SourceField = f["地区"].FieldName, Operator = CondOperator.开始于, CondValue = "东" } };
            link.LogicOperators = new List<LogicOperator>();
            Assert.Equal("1,3", get(GettingDataWay.FromInnerLink, link));
            // LogicOperators holds one operator that joins the dynamic condition to the named
            // filter. The And intersects {1,3} with {2,3,4}, leaving only 3.
            link.Filter = "大单";
            link.LogicOperators.Add(LogicOperator.And);
            Assert.Equal("3", get(GettingDataWay.FromInnerLink, link));
            Assert.Equal("2,4", get(GettingDataWay.FromInnerLink, new InnerLink { Target = InnerLinkTarget.Directory, TargetDirID = dir }));

            // The cross search spans every templet, and other tests' templets also hold 苹果. The
            // result is therefore narrowed to this templet before comparing.
            List<ObjIndex> found = ObjItem.GetObjIndexes(new getData_setting(GettingDataWay.FromCrossSearch, new SearchSetting { Keyword = "苹果" }), true);
            Assert.Equal("1,3", Which(r, found.FindAll(i => i.TempletID == tid)));
            // Restricting the search to another templet ID returns an empty list, so none of these
            // records appear.
            Assert.Equal("", get(GettingDataWay.FromCrossSearch, new SearchSetting { Keyword = "苹果", RestrictTemplet = true, TempletId = tid + 1000 }));
            Assert.Equal("4,1", get(GettingDataWay.FromObjIndexes, new List<ObjIndex> { r[3], r[0] }));
        });
    }

    [Fact]
    public void EachConditionOperatorAndAndAgainstOr()
    {
        Web.Run(null, () =>
        {
            List<ObjIndex> r;
            var f = Sales("条件", out r);
            // Builds one filter from the given conditions and operators and runs DAL Search
            // directly, without the session cache. A null sort leaves records in ID order.
            Func<LogicOperator[], FilterCondition[], string> search = (ops, conds) =>
            {
                Filter filter = new Filter { TempletID = r[0].TempletID };
                filter.Filters.AddRange(conds);
                filter.LogicOperators.AddRange(ops);
                return Which(r, ims.DAL.ObjItem.Search(r[0].TempletID, null, new List<Filter> { filter }));
            };
            var none = new LogicOperator[0];
            // The 数量 values are 10, 20, 30 and 40. 大于 20 keeps 30 and 40 (positions 3,4), and 大于等于
            // adds 20.
            Assert.Equal("3,4", search(none, new[] { Cond(f["数量"], CondOperator.大于, "20") }));
            Assert.Equal("2,3,4", search(none, new[] { Cond(f["数量"], CondOperator.大于等于, "20") }));
            Assert.Equal("1", search(none, new[] { Cond(f["数量"], CondOperator.小于, "20") }));
            Assert.Equal("1,2", search(none, new[] { Cond(f["数量"], CondOperator.小于等于, "20") }));
            // BetweenAnd includes both ends: 15 to 30 keeps 20 and 30, which are positions 2 and
            // 3.
            Assert.Equal("2,3", search(none, new[] { Cond(f["数量"], CondOperator.BetweenAnd, "15", "30") }));
            Assert.Equal("1,3", search(none, new[] { Cond(f["名称"], CondOperator.开始于, "苹") }));
            // Not使用 matches all four records whatever Value1 holds.
            Assert.Equal("1,2,3,4", search(none, new[] { Cond(f["名称"], CondOperator.Not使用, "x") }));
            // On the 是否 field, 大于 with "False" (BoolValue false) returns the records stored as
            // False, positions 2 and 4.
            Assert.Equal("2,4", search(none, new[] { Cond(f["完成"], CondOperator.大于, "False") }));
            // A non-numeric value against the number field matches nothing and does not throw.
            Assert.Equal("", search(none, new[] { Cond(f["数量"], CondOperator.大于, "很多") }));
            // East (1,3) And 数量 > 15 (2,3,4) gives 3. The same conditions joined with Or give the
            // union, all four records.
            Assert.Equal("3", search(new[] { LogicOperator.And }, new[] { Cond(f["地区"], CondOperator.开始于, "东"), Cond(f["数量"], CondOperator.大于, "15") }));
            Assert.Equal("1,2,3,4", search(new[] { LogicOperator.Or }, new[] { Cond(f["地区"], CondOperator.开始于, "东"), Cond(f["数量"], CondOperator.大于, "15") }));
            // The built-in column 对象ID compares record IDs. Since IDs rise in insertion order, "at
            // most the second record's ID" keeps 1 and 2.
            Assert.Equal("1,2", search(none, new[] { new FilterCondition { FieldName = "对象ID", Operator = CondOperator.小于等于, Value1 = r[1].RecordID.ToString() } }));
        });
    }

    [Fact]
    public void EachSort()
    {
        Web.Run(null, () =>
        {
            List<ObjIndex> r;
            var f = Sales("排序", out r);
            // Passes only a SortSetting and no filters, so every record comes back and only the
            // order is tested.
            Func<SortAccording, string, SortDirection, string> sorted = (by, expression, direction) =>
                Which(r, ims.DAL.ObjItem.Search(r[0].TempletID, new SortSetting(by, expression, direction), null));
            Assert.Equal("4,3,2,1", sorted(SortAccording.Id, "", SortDirection.Descending));
            // Iden sorts by 名称, the first identification field set in Sales.
            Assert.Equal("4,1,3,2", sorted(SortAccording.Iden, "MainIdentification", SortDirection.Ascending));
            Assert.Equal("4,3,2,1", sorted(SortAccording.自定义字段, f["数量"].FieldName, SortDirection.Descending));
            // Ascending 地区 puts the 东 records (1,3) before the 西 records (2,4). Within each group,
            // ID order is kept.
            Assert.Equal("1,3,2,4", sorted(SortAccording.自定义字段, f["地区"].FieldName, SortDirection.Ascending));
            Assert.Equal("4,3,2,1", sorted(SortAccording.对象ID, "", SortDirection.Descending));
            // getCompactObjsByIndexes sorts the given indexes itself. Iden descending is the
            // reverse of the ascending order 4,1,3,2, which is 2,3,1,4.
            Assert.Equal("2,3,1,4", Which(r, ims.DAL.ObjItem.getCompactObjsByIndexes(r, new SortSetting(SortAccording.Iden, "", SortDirection.Descending)).ConvertAll(c => c.Index)));
        });
    }

    [Fact]
    public void PagesOfRecordsComeFromTheCacheUntilRecordsChange()
    {
        Web.Run(null, () =>
        {
            List<ObjIndex> r;
            var f = Sales("分页", out r);
            int tid = r[0].TempletID;
            // Reads the records as full items and joins their 名称 values, so both paging and cached
            // content can be compared.
            Func<getData_setting, string> page = s => string.Join(",", ObjItem.getObjItems(s, true).ConvertAll(o => (string)o.Data[f["名称"]]));
            // With PageSize 3 and a zero-based PageIndex, page 0 holds the first three records,
            // page 1 holds 梨, and page 2 is empty.
            getData_setting s1 = new getData_setting(GettingDataWay.FromOneTemplet, tid) { PageSize = 3 };
            Assert.Equal("苹果,香蕉,苹果派", page(s1));
            s1.PageIndex = 1;
            Assert.Equal("梨", page(s1));
            s1.PageIndex = 2;
            Assert.Equal("", page(s1));

            // GetAll ignores paging and returns all four records.
            getData_setting all = new getData_setting(GettingDataWay.FromOneTemplet, tid) { GetAll = true };
            Assert.Equal("苹果,香蕉,苹果派,梨", page(all));
            // This SQL writes the table directly, without going through ObjItem. The next read
            // still shows 苹果 because the cached items are served.
            Db.Execute("UPDATE [" + ims.DAL.Templet.getTempletById(tid).TableName + "] SET [" + f["名称"].FieldName + "]='桃' WHERE ID=@p0", r[0].RecordID);
            Assert.Equal("苹果,香蕉,苹果派,梨", page(all));
            // Updating through DAL ObjItem.Update makes the next read fresh, so the earlier direct
            // change to 桃 now shows.
            ims.DAL.ObjItem.Update(f["数量"], 11, r[0].RecordID);
            Assert.Equal("桃,香蕉,苹果派,梨", page(all));
            // The unparsable "x" is skipped and the items come back in the listed order: 梨, then
            // 桃.
            Assert.Equal("梨,桃", string.Join(",", ObjItem.getObjItems(tid, r[3].RecordID + ",x," + r[0].RecordID).ConvertAll(o => (string)o.Data[f["名称"]])));
        });
    }

    [Fact]
    public void TheCurrentResultInTheSession()
    {
        Web.Run(null, () =>
        {
            // With neither a cached result nor a profile setting, asking for the current reading
            // setting throws.
            Assert.Equal("尚未浏览任何数据！", Assert.Throws<Exception>(() => ObjItem.GetDataReadingSetting()).Message);
            List<ObjIndex> r;
            var f = Sales("当前", out r);
            int tid = r[0].TempletID;
            // Caching an empty result makes getFirstObjIndex throw, and makes InSameTemplet report
            // (false, -1).
            ObjItem.CacheObjIndexes(new List<ObjIndex>(), new getData_setting(GettingDataWay.FromObjIndexes, new List<ObjIndex>()));
            Assert.Equal("没有可浏览的记录！", Assert.Throws<Exception>(() => ObjItem.getFirstObjIndex()).Message);
            Assert.Equal(new KeyValuePair<bool, int>(false, -1), ObjItem.InSameTemplet());

            // Removing the session cache and setting the profile makes the next call rebuild the
            // current result from this FromOneTemplet setting.
            HttpContext.Current.Session.Remove("CurObjIndexes");
            HttpContext.Current.Profile.SetPropertyValue("DataReadingSetting", new getData_setting(GettingDataWay.FromOneTemplet, tid));
            Assert.Equal(new KeyValuePair<bool, int>(true, tid), ObjItem.InSameTemplet());
            Assert.Equal(4, ObjItem.getObjItemsCount());
            Assert.Equal(r, ObjItem.getCurrentObjIndexes());
            Assert.Equal(new List<int> { tid }, ObjItem.getCachedTids());
            Assert.Equal(r[0], ObjItem.getFirstObjIndex());

            int cur;
            ObjIndex? first, last;
            // cur is the zero-based position of r[2] in the current result, and last is its final
            // index. The context items come back ordered by identification, not by result order.
            List<CompactObj> context = ObjItem.getContextCompactObjs(r[2], out cur, out first, out last);
            Assert.Equal(2, cur);
            Assert.Equal(r[3], last);
            Assert.Equal("梨,苹果,苹果派,香蕉", string.Join(",", context.ConvertAll(c => c.Iden)));
            // A record ID outside the current result gives an empty context.
            Assert.Empty(ObjItem.getContextCompactObjs(new ObjIndex(tid, -5), out cur, out first, out last));

            // Removing IDs edits the cached result in place. Positions 1 and 3 go, leaving 2 and
            // 4.
            ObjItem.RemoveObjIndex(tid, r[0].RecordID + "," + r[2].RecordID);
            Assert.Equal("2,4", Which(r, ObjItem.getCurrentObjIndexes()));
            // Adding with position 0 puts record 3 at the front of the cached result.
            ObjItem.AddObjIndex(tid, r[2].RecordID, 0, 1);
            Assert.Equal("3,2,4", Which(r, ObjItem.getCurrentObjIndexes()));

            // Fresh forces a re-read. Clearing Fresh afterwards makes the next read use the cache,
            // where UpdateCache has put the renamed item. Index 3 is 梨.
            getData_setting all = new getData_setting(GettingDataWay.FromOneTemplet, tid) { GetAll = true, Fresh = true };
            ims.Model.ObjItem pear = ObjItem.getObjItems(all, true)[3];
            all.Fresh = false;
            pear.Data[f["名称"]] = "雪梨";
            ObjItem.UpdateCache(pear);
            Assert.Equal("雪梨", ObjItem.getObjItems(all, true)[3].Data[f["名称"]]);
        });
    }

    [Fact]
    public void ComputeFieldsOverTheCurrentResultAndAWholeTemplet()
    {
        Web.Run(null, () =>
        {
            List<ObjIndex> r;
            var f = Sales("统计", out r);
            Filter east = new Filter { TempletID = r[0].TempletID };
            east.Filters.Add(Cond(f["地区"], CondOperator.开始于, "东"));
            // Makes the east records (数量 10 and 30) the current result. ComputeFields works on the
            // current result.
            ObjItem.GetObjIndexes(new getData_setting(GettingDataWay.FromOneFilter, east), true);
            List<string> number = new List<string> { f["数量"].FieldName };
            Func<ComputeFunction, double> compute = fn => ObjItem.ComputeFields(number, fn)[f["数量"].FieldName];
            Assert.Equal(40, compute(ComputeFunction.合计));
            Assert.Equal(20, compute(ComputeFunction.平均值));
            Assert.Equal(30, compute(ComputeFunction.最大值));
            Assert.Equal(10, compute(ComputeFunction.最小值));
            // The variance divides by n-1: ((10-20)² + (30-20)²) / (2-1) = 200. Dividing by n
            // would give 100.
            Assert.Equal(200, compute(ComputeFunction.方差));
            Assert.Equal(Math.Sqrt(200), compute(ComputeFunction.标准偏差));
            Assert.Equal(2, compute(ComputeFunction.计数));

            // Switching the current result to the whole templet gives a sum of 10+20+30+40 = 100.
            ObjItem.GetObjIndexes(new getData_setting(GettingDataWay.FromOneTemplet, r[0].TempletID), true);
            Assert.Equal(100, compute(ComputeFunction.合计));
            // 计数 also works on a text field, counting all four records.
            Assert.Equal(4, ObjItem.ComputeFields(new List<string> { f["名称"].FieldName }, ComputeFunction.计数)[f["名称"].FieldName]);
        });
    }

    [Fact]
    public void MatchingRecordsOfAnotherTempletAndAddingToThem()
    {
        Web.Run(null, () =>
        {
            List<ObjIndex> customers, orders;
            var c = Sales("客户", out customers);
            var o = Sales("订单", out orders);
            // The current customers are 苹果 and 梨. Matching then picks the orders whose 名称 equals a
            // current customer's 名称, which are orders 1 and 4.
            ObjItem.GetObjIndexes(new getData_setting(GettingDataWay.FromObjIndexes, new List<ObjIndex> { customers[0], customers[3] }), true);
            List<ObjIndex> matching = ObjItem.GetObjIndexes(c["名称"].ID, orders[0].TempletID, o["名称"].ID);
            Assert.Equal("1,4", Which(orders, matching));

            // This item is the template for the added orders: each copy gets 数量 5.0 plus the
            // matched 名称.
            ims.Model.ObjItem item = new ims.Model.ObjItem { TempletId = orders[0].TempletID, DirId = -1 };
            item.Data[o["数量"]] = 5.0;
            Func<List<ObjIndex>, string> names = added => string.Join(",", ims.DAL.ObjItem.getObjItemsByIndexes(added, true).ConvertAll(x => x.Data[o["名称"]] + "/" + x.Data[o["数量"]]));
            // With explicit customer IDs, one order is added for each of customers 2 and 3, taking
            // 名称 from the customer.
            Assert.Equal("香蕉/5,苹果派/5", names(ObjItem.AddTo(item, customers[0].TempletID, customers[1].RecordID + "," + customers[2].RecordID, c["名称"].ID, o["名称"].ID)));
            // Without IDs, AddTo uses the current result, customers 1 and 4.
            Assert.Equal("苹果/5,梨/5", names(ObjItem.AddTo(item, customers[0].TempletID, c["名称"].ID, o["名称"].ID)));

            ims.Model.Templet t = ims.DAL.Templet.getTempletById(orders[0].TempletID);
            // DenyAddData on the target templet makes AddTo refuse with 没有权限.
            t.DenyAddData = true;
            ims.DAL.Templet.Update(t);
            Assert.Equal("没有权限！", Assert.Throws<Exception>(() => ObjItem.AddTo(item, customers[0].TempletID, c["名称"].ID, o["名称"].ID)).Message);
        });
    }

    [Fact]
    public void ReportOnTheCurrentData()
    {
        Web.Run(null, () =>
        {
            List<ObjIndex> r;
            var f = Sales("报表", out r);
            // The current result is the first three records, so 梨 is left out of the report.
            getData_setting setting = new getData_setting(GettingDataWay.FromObjIndexes, new List<ObjIndex>(r.GetRange(0, 3)));
            ObjItem.GetObjIndexes(setting, true);
            ReportSetting rs = new ReportSetting { TempletID = r[0].TempletID, RowField = f["地区"].FieldName, ColumnField = f["完成"].FieldName, ValueField = f["数量"].FieldName, Function = ComputeFunction.合计 };
            ReportData report = ObjItem.BuildReport(rs, setting);
            Assert.Equal(new[] { "东", "西" }, report.Rows.ToArray());
            Assert.Equal(new[] { "False", "True" }, report.Columns.ToArray());
            // Rows are 地区 and columns are 完成 (False, True). The 东 row sums 10+30 = 40 under True
            // and has 0 under False. The 西 row has only 香蕉 (20), under False.
            Assert.Equal(new[] { 0.0, 40 }, report.Values[0]);
            Assert.Equal(new[] { 20.0, 0 }, report.Values[1]);
            rs.Function = ComputeFunction.计数;
            // The setting passed in decides the data. Over the whole templet, 西 counts 香蕉 and 梨
            // under False, giving 2.
            Assert.Equal(new[] { 2.0, 0 }, ObjItem.BuildReport(rs, new getData_setting(GettingDataWay.FromOneTemplet, r[0].TempletID)).Values[1]);
        });
    }

    [Fact]
    public void ReaderOnlyForOneTempletForEachWay()
    {
        Web.Run(null, () =>
        {
            List<ObjIndex> r;
            Sales("单一", out r);
            int tid = r[0].TempletID;
            int dir = RecordTests.NewDir("文件柜", OperatePower.None);
            // Clears the cache and stores s in the profile, so getReaderOnlyFor derives its
            // setting from s for templet tid.
            Func<getData_setting, getData_setting> only = s =>
            {
                HttpContext.Current.Session.Remove("CurObjIndexes");
                HttpContext.Current.Profile.SetPropertyValue("DataReadingSetting", s);
                return ObjItem.getReaderOnlyFor(tid);
            };
            Assert.Equal(tid, only(new getData_setting(GettingDataWay.FromOneTemplet, tid)).Argument);
            // A setting for another templet yields a null Argument.
            Assert.Null(only(new getData_setting(GettingDataWay.FromOneTemplet, tid + 1)).Argument);
            Assert.Equal("目录“文件柜”中的『单一』", only(new getData_setting(GettingDataWay.FromOneDirectory, dir)).Description);
            // A directory inner link is narrowed by a filter on tid.
            Assert.Equal(tid, only(new getData_setting(GettingDataWay.FromInnerLink, new InnerLink { Target = InnerLinkTarget.Directory, TargetDirID = dir })).Filters[0].TempletID);
            Assert.Equal(GettingDataWay.FromInnerLink, only(new getData_setting(GettingDataWay.FromInnerLink, new InnerLink { TempletTable = ims.DAL.Templet.getTempletById(tid).TableName })).Way);
            SearchSetting ss = (SearchSetting)only(new getData_setting(GettingDataWay.FromCrossSearch, new SearchSetting { Keyword = "x" })).Argument;
            Assert.True(ss.RestrictTemplet && ss.TempletId == tid);
            // Given indexes are cut down to those of tid, so only r[1] survives.
            Assert.Equal(new[] { r[1] }, ((List<ObjIndex>)only(new getData_setting(GettingDataWay.FromObjIndexes, new List<ObjIndex> { new ObjIndex(tid + 1, 1), r[1] })).Argument).ToArray());
            // A named filter in another templet becomes a FromObjIndexes setting.
            Assert.Equal(GettingDataWay.FromObjIndexes, only(new getData_setting(GettingDataWay.FromOneFilterByNameInTemplet, new KeyValuePair<int, string>(tid + 1, "f"))).Way);
        });
    }

    [Fact]
    public void DeleteAndMoveTheCurrentResult()
    {
        Web.Run(null, () =>
        {
            List<ObjIndex> r;
            var f = Sales("当前删除", out r);
            int tid = r[0].TempletID;
            int dir = RecordTests.NewDir("归档", OperatePower.Add);
            ObjItem.GetObjIndexes(new getData_setting(GettingDataWay.FromObjIndexes, new List<ObjIndex> { r[0], r[1] }), true);
            // Moves the current result (records 1 and 2) into a directory on which the anonymous
            // role holds Add power.
            ObjItem.RemoveToDir(tid, dir, false);
            Assert.Equal("1,2", Which(r, ims.DAL.ObjItem.getObjItems(dir, null, null)));

            Filter east = new Filter { TempletID = tid };
            east.Filters.Add(Cond(f["地区"], CondOperator.开始于, "东"));
            ObjItem.GetObjIndexes(new getData_setting(GettingDataWay.FromOneFilter, east), true);
            // Deletes the current east result (records 1 and 3) and returns the count, 2. It also
            // drops the session cache.
            Assert.Equal(2, ObjItem.delCurObjItems(tid));
            Assert.Equal("2,4", Which(r, ims.DAL.ObjItem.Search(tid, null, null)));
            Assert.Null(HttpContext.Current.Session["CurObjIndexes"]);
        });
    }
}
