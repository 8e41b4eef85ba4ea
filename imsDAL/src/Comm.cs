/*
 * Holds the application-wide settings object and two timestamps. The settings are read once from
 * the Settings row named Vars when the class is first used. Other data methods set the timestamps
 * after changing records or templets.
 */
using System;
using ims.Model;

namespace ims.DAL
{
    public static class Comm
    {
        /// <summary>系统的环境变量（唯一实例），从Settings表读出；没有保存过时为默认值</summary>
        public static readonly EnvironmentVars Vars = LoadVars();

        /// <summary>记录最后一次被改动的时间</summary>
        public static DateTime LastUpdated = DateTime.Now;

        /// <summary>模板最后一次被改动的时间</summary>
        public static DateTime TempletChanged = DateTime.Now;

        private static EnvironmentVars LoadVars()
        {
            object blob = Db.Scalar("SELECT Value FROM Settings WHERE Name='Vars'");
            // A missing or null row yields a new default instance.
            return blob == null || blob is DBNull ? new EnvironmentVars() : Db.Deserialize<EnvironmentVars>(blob);
        }

        /// <summary>保存Vars</summary>
        public static void setVars()
        {
            Db.Execute("INSERT OR REPLACE INTO Settings (Name, Value) VALUES ('Vars', @p0)", Db.Serialize(Vars));
        }
    }
}
