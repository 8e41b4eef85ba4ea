/*
 * Opens a fresh connection for each call to run SQL with positional parameters, returning affected
 * counts, scalar values, new row IDs or a loaded DataTable. It also converts objects to and from
 * byte arrays for blob columns. The static constructor reads the connection settings. When
 * sqlite_master shows no Settings table, it runs App_Data/schema.sql before any member is used.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;

namespace ims.DAL
{
    /// <summary>
    /// 数据库访问：web.config中名为ims的连接字符串，经DbProviderFactories取得提供程序。
    /// 库中尚无表时执行App_Data/schema.sql建库。SQL中的值一律以@p0、@p1……参数传入。
    /// </summary>
    public static class Db
    {
        private static readonly DbProviderFactory factory;
        private static readonly string connectionString;

        static Db()
        {
            ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings["ims"];
            factory = DbProviderFactories.GetFactory(cs.ProviderName);
            connectionString = cs.ConnectionString;
            // This check must come after factory and connectionString are assigned, since Scalar
            // depends on them through Open.
            if (Convert.ToInt32(Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Settings'")) == 0)
            {
                string root = HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory;
                Execute(File.ReadAllText(Path.Combine(root, "App_Data/schema.sql")));
            }
        }

        public static DbConnection Open()
        {
            DbConnection conn = factory.CreateConnection();
            conn.ConnectionString = connectionString;
            conn.Open();
            return conn;
        }

        private static DbCommand Command(DbConnection conn, string sql, object[] args)
        {
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                DbParameter p = cmd.CreateParameter();
                // Names follow argument position, so the SQL must refer to the first argument as
                // @p0, the second as @p1 and so on. A null argument becomes DBNull.Value.
                p.ParameterName = "@p" + i;
                p.Value = args[i] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        public static int Execute(string sql, params object[] args)
        {
            using (DbConnection conn = Open())
            using (DbCommand cmd = Command(conn, sql, args))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>执行插入并返回新行的ID</summary>
        public static int Insert(string sql, params object[] args)
        {
            // The appended SELECT runs on the same connection as the insert, so last_insert_rowid
            // reports the row this statement created.
            using (DbConnection conn = Open())
            using (DbCommand cmd = Command(conn, sql + "; SELECT last_insert_rowid();", args))
                return Convert.ToInt32(cmd.ExecuteScalar());
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (DbConnection conn = Open())
            using (DbCommand cmd = Command(conn, sql, args))
                return cmd.ExecuteScalar();
        }

        /// <summary>复杂的值以二进制序列化后存为一列</summary>
        public static byte[] Serialize(object o)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, o);
                return ms.ToArray();
            }
        }

        public static T Deserialize<T>(object blob)
        {
            // blob must be a byte array, as Serialize produces; any other value fails the cast.
            using (MemoryStream ms = new MemoryStream((byte[])blob))
                return (T)new BinaryFormatter().Deserialize(ms);
        }

        public static DataTable Query(string sql, params object[] args)
        {
            using (DbConnection conn = Open())
            using (DbCommand cmd = Command(conn, sql, args))
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                DataTable dt = new DataTable();
                // The whole result is loaded before the reader and connection are disposed, so the
                // returned table stays usable.
                dt.Load(reader);
                return dt;
            }
        }
    }
}
