/*
 * Holds the per-license user and record caps and exposes the environment values and templet change
 * time kept by the data layer's Comm, so both layers read the same objects. It also turns numbers
 * and dates into display text. getDoubleTxt builds a custom numeric pattern from a NumberFormat,
 * and getDateTimeString picks one of three fixed layouts.
 */
using System;
using ims.Model;

namespace ims.BLL
{
    public static class Comm
    {
        public const int UsersLimitOnFree = 10;
        public const int UsersLimitOnPersonal = 30;
        public const int RecordLimitOnFree = 1000;
        public const int RecordLimitOnPersonal = 10000;
        public const int RecordLimitOnDisguiseCracked = 100;

        /// <summary>系统的环境变量（与DAL.Comm.Vars为同一对象）</summary>
        public static EnvironmentVars Vars
        {
            get { return ims.DAL.Comm.Vars; }
        }

        /// <summary>模板最后一次被改动的时间</summary>
        public static DateTime TempletChanged
        {
            get { return ims.DAL.Comm.TempletChanged; }
        }

        /// <summary>按数字格式显示数值：小数位数、千位分隔符，withUnit时加上单位</summary>
        public static string getDoubleTxt(double value, NumberFormat format, bool withUnit)
        {
            if (format == null)
                return value.ToString();
            // With UseGroupSeparator on and DecimalDigits 2 the pattern is "#,##0.00", so 1234.56
            // shows as 1,234.56 under comma grouping. With grouping off and no decimals the
            // pattern is "0", which rounds 1234.56 to 1235.
            string pattern = (format.UseGroupSeparator ? "#,##0" : "0") + (format.DecimalDigits > 0 ? "." + new string('0', format.DecimalDigits) : "");
            return value.ToString(pattern) + (withUnit ? format.Unit : "");
        }

        public static string getDateTimeString(DateTime dt, DateTimeType type)
        {
            switch (type)
            {
                case DateTimeType.Day: return dt.ToString("yyyy-MM-dd");
                case DateTimeType.Minute: return dt.ToString("yyyy-MM-dd HH:mm");
                default: return dt.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }
    }
}
