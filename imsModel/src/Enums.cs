/*
 * Declares the enumerations shared by the model and the web pages. Several are round-tripped
 * through their member names: the web code uses names as list item values and reads them back with
 * Enum.Parse, and SortAccording is parsed from the field name held in AutoComplete.SortField.
 * Renaming a member therefore changes those strings.
 */
namespace ims.Model
{
    /// <summary>字段的数据类型（名称即界面显示的名称）</summary>
    public enum DataType
    {
        /// <summary>
        /// Declaration order matters: BindDataTypeList lists the types in this order.
        /// </summary>
        文本, 数字, 日期时间, 单选列表, 多选列表, 是否, 图片, 文件, 超链接, 公式, 查询, 自动编号, 特殊文本, 变量, 属性
    }

    /// <summary>记录本身的属性；属性字段的字段名即此名称</summary>
    public enum BaseAttribute
    {
        息录时间, 息录人员, 最后修改人员, 保密级别, 对象ID
    }

    /// <summary>日期时间显示到哪一部分（亦为Excel样式ID）</summary>
    public enum DateTimeType
    {
        Day, Minute, Second
    }

    public enum GettingDataWay
    {
        FromOneTemplet, FromOneDirectory, FromOneFilterByNameInTemplet, FromCrossSearch, FromOneFilter, FromInnerLink, FromObjIndexes
    }

    public enum LicenseType
    {
        Free, Personal, Commercial, Network, DisguiseCracked
    }

    /// <summary>操作权限，由弱到强</summary>
    public enum OperatePower
    {
        /// <summary>
        /// Code relies on this order: TempletPower.WritableField tests MainPower &gt;= Add, so
        /// Delete and Edit also allow writing.
        /// </summary>
        None, Read, Add, Delete, Edit
    }

    public enum InnerLinkTarget
    {
        Templet, Directory
    }

    public enum SortAccording
    {
        /// <summary>
        /// The trailing members repeat the BaseAttribute names, so an attribute field name parses
        /// straight to a sort key in GetCompletionList.
        /// </summary>
        Id, Name, UserDefined, Iden, 自定义字段, 息录时间, 息录人员, 最后修改人员, 保密级别, 对象ID
    }

    public enum OperateMode
    {
        ChangeMasterIden, OutPut, DeleteTemplet
    }

    public enum LayoutType
    {
        Seperated, OnlyVisible
    }

    public enum UserFields
    {
        Address, Email, PassWord, Answer, Question, Phone, Sex, Zip, RealName
    }

    /// <summary>条件运算符；Not使用表示不作为条件</summary>
    public enum CondOperator
    {
        /// <summary>
        /// BindCondOperators offers every member except BetweenAnd. GetCompletionList uses 开始于 for
        /// a typed prefix and Not使用 for an empty one.
        /// </summary>
        Not使用, 大于, 大于等于, 小于, 小于等于, 开始于, BetweenAnd
    }

    public enum ComputeFunction
    {
        合计, 平均值, 最大值, 最小值, 方差, 标准偏差, 计数
    }

    /// <summary>特殊文本字段的内容类别</summary>
    public enum SpecialText
    {
        邮件地址, 手机号码, QQ号码, MSN号码, 用户名
    }

    public enum DataViews
    {
        Overview, Object, Data, Detail, Chart, Report
    }

    public enum DateSection
    {
        日, 周, 月, 季度, 年
    }

    public enum DatePart
    {
        前几, 当前, 后几, 过去, 未来
    }

    public enum ItemLocation
    {
        Front, Behind
    }

    public enum LogicOperator
    {
        And, Or
    }

    public enum SecLevels : byte
    {
        /// <summary>
        /// BindSecLevelList uses these explicit values 1 to 3 as item values, and ObjItem.SecLevel
        /// starts at 1.
        /// </summary>
        一 = 1, 二 = 2, 三 = 3
    }

    /// <summary>详细模板中可用的全局变量（$名称$），也是变量字段的取值</summary>
    public enum Variable
    {
        /// <summary>
        /// getDetailHtml checks $Name$ tokens against these names with Enum.IsDefined, which is
        /// case-sensitive, so only the exact spelling resolves.
        /// </summary>
        Today, SysName, OrgName
    }
}
