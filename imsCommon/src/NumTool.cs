/*
 * Spells a money amount as Chinese uppercase numerals. ConvertSum rounds the amount to whole fen
 * and splits it into yuan, jiao and fen. IntegerText writes the yuan in four-digit groups, and
 * SectionText writes each group digit by digit.
 */
using System;
using System.Text;
using ims.Model;

namespace ims.Common
{
    public static class NumTool
    {
        private const string Digits = "零壹贰叁肆伍陆柒捌玖";
        private static readonly string[] SectionUnits = { "仟", "佰", "拾", "" };
        private static readonly string[] GroupUnits = { "", "万", "亿", "万亿" };

        /// <summary>
        /// 金额的中文大写，如123.45为“壹佰贰拾叁元肆角伍分”；按格式的小数位数（至多到分）舍入。
        /// </summary>
        public static string ConvertSum(double value, NumberFormat format)
        {
            // A null format gives two decimals. Other formats are clamped to 0–2 decimals, so fen
            // is the finest unit.
            int digits = format == null ? 2 : Math.Max(0, Math.Min(2, format.DecimalDigits));
            double rounded = Math.Round(Math.Abs(value), digits, MidpointRounding.AwayFromZero);
            // The sign is handled apart from the digits, so everything below works on the absolute
            // amount in fen.
            long fen = (long)Math.Round(rounded * 100);
            long yuan = fen / 100;
            int jiao = (int)(fen / 10 % 10), cent = (int)(fen % 10);

            // An amount such as -0.001 rounds to zero fen, so it gets no "负" prefix.
            StringBuilder sb = new StringBuilder(value < 0 && fen > 0 ? "负" : "");
            if (yuan > 0)
                sb.Append(IntegerText(yuan)).Append("元");
            // A whole amount ends with "整". A zero amount becomes "零元整".
            if (jiao == 0 && cent == 0)
                return (yuan == 0 ? "零元" : sb.ToString()) + "整";
            // With no jiao, "零" bridges yuan and fen: 1.05 gives 壹元零伍分.
            if (jiao > 0)
                sb.Append(Digits[jiao]).Append("角");
            else if (yuan > 0)
                sb.Append("零");
            if (cent > 0)
                sb.Append(Digits[cent]).Append("分");
            return sb.ToString();
        }

        private static string IntegerText(long n)
        {
            var groups = new System.Collections.Generic.List<int>();
            // The groups are stored lowest first. Their index g selects the unit from GroupUnits.
            for (; n > 0; n /= 10000)
                groups.Add((int)(n % 10000));
            StringBuilder sb = new StringBuilder();
            bool pendingZero = false;
            for (int g = groups.Count - 1; g >= 0; g--)
            {
                int v = groups[g];
                if (v == 0)
                {
                    pendingZero = sb.Length > 0;
                    continue;
                }
                // "零" marks a skipped zero group or a group below 1000. For example, 100010000
                // gives 壹亿零壹万.
                if (sb.Length > 0 && (pendingZero || v < 1000))
                    sb.Append("零");
                sb.Append(SectionText(v)).Append(GroupUnits[g]);
                pendingZero = false;
            }
            return sb.ToString();
        }

        private static string SectionText(int v)
        {
            StringBuilder sb = new StringBuilder();
            bool zero = false;
            for (int p = 0, div = 1000; p < 4; p++, div /= 10)
            {
                int d = v / div % 10;
                // Zeros are written only between nonzero digits, so leading and trailing zeros
                // vanish: 1010 gives 壹仟零壹拾.
                if (d == 0)
                    zero = sb.Length > 0;
                else
                {
                    if (zero)
                        sb.Append("零");
                    sb.Append(Digits[d]).Append(SectionUnits[p]);
                    zero = false;
                }
            }
            return sb.ToString();
        }
    }
}
