/*
 * Works out what the current user may do at system, template and directory level from role data
 * held in three tables. Each role's rows are read once by getRoleData into a process-wide cache,
 * and every public check reads through that cache. Results for a user are built from all of the
 * user's roles: flags are ORed, and levels take the highest. Cached entries are never refreshed
 * except by ClearPowerCache, so it must be called after the power tables change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Security;
using ims.Common;
using ims.Model;

namespace ims.DAL
{
    /// <summary>
    /// 权限：按角色保存的系统权限（RolePowers）、模板权限（TempletPowers）与目录权限（DirPowers）。
    /// 用户的权限取其各角色中最强者；匿名访问的角色为“匿名用户”；模板的创建者对其有全部权限。
    /// </summary>
    public static class Power
    {
        /// <summary>
        /// Returned by currentRoles when there is no user name; its powers are looked up like those
        /// of any other role.
        /// </summary>
        public const string AnonymousRole = "匿名用户";

        /// <summary>
        /// Everything loaded for one role. A role with no rows keeps these freshly constructed
        /// values.
        /// </summary>
        private class RoleData
        {
            public RolePower RolePower = new RolePower();
            public Dictionary<int, TempletPower> Templets = new Dictionary<int, TempletPower>();
            public Dictionary<int, OperatePower> Dirs = new Dictionary<int, OperatePower>();
        }

        /// <summary>
        /// Keyed by role name and shared by all requests, so every access takes lock(cache).
        /// </summary>
        private static readonly Dictionary<string, RoleData> cache = new Dictionary<string, RoleData>();

        /// <summary>
        /// Forces the next lookup of every role to re-query the tables.
        /// </summary>
        public static void ClearPowerCache()
        {
            lock (cache)
                cache.Clear();
        }

        /// <summary>
        /// The lock is held during the queries, so lookups for other roles wait until this load
        /// finishes.
        /// </summary>
        private static RoleData getRoleData(string role)
        {
            lock (cache)
            {
                RoleData rd;
                if (cache.TryGetValue(role, out rd))
                    return rd;
                rd = new RoleData();
                // If a role has several RolePowers rows, the last row read wins.
                foreach (DataRow r in Db.Query("SELECT SysAdmin, EnCreatTemplet, AllowMail, AllowSms FROM RolePowers WHERE Role=@p0", role).Rows)
                {
                    rd.RolePower.SysAdmin = Convert.ToBoolean(r[0]);
                    rd.RolePower.EnCreatTemplet = Convert.ToBoolean(r[1]);
                    rd.RolePower.MailPower.AllowSend = Convert.ToBoolean(r[2]);
                    rd.RolePower.SmsPower.AllowSend = Convert.ToBoolean(r[3]);
                }
                foreach (DataRow r in Db.Query("SELECT TempletID, MainPower, HiddenFields, ReadOnlyFields FROM TempletPowers WHERE Role=@p0", role).Rows)
                {
                    TempletPower tp = new TempletPower();
                    tp.MainPower = (OperatePower)Convert.ToInt32(r[1]);
                    tp.HiddenFields = ParseIds(r[2]);
                    tp.ReadOnlyFields = ParseIds(r[3]);
                    // A later row for the same template replaces an earlier one.
                    rd.Templets[Convert.ToInt32(r[0])] = tp;
                }
                foreach (DataRow r in Db.Query("SELECT DirID, Power FROM DirPowers WHERE Role=@p0", role).Rows)
                    rd.Dirs[Convert.ToInt32(r[0])] = (OperatePower)Convert.ToInt32(r[1]);
                // Stored even when nothing was found, so a role without rows is not queried again.
                cache[role] = rd;
                return rd;
            }
        }

        /// <summary>
        /// Turns comma-separated ID text into integers; int.Parse throws on any non-numeric piece,
        /// and getRoleData then caches nothing.
        /// </summary>
        private static List<int> ParseIds(object ids)
        {
            List<int> list = new List<int>();
            foreach (string s in funcs.SplitStringAsList(funcs.ObjectToString(ids), new char[] { ',' }, false))
                list.Add(int.Parse(s));
            return list;
        }

        private static string[] currentRoles()
        {
            string user = funcs.getCurrentUserName();
            return string.IsNullOrEmpty(user) ? new string[] { AnonymousRole } : Roles.GetRolesForUser(user);
        }

        /// <summary>
        /// A flag is true if any role grants it; an empty role array leaves all flags false.
        /// Example: role A grants only AllowMail and role B only SysAdmin, so both come back true.
        /// </summary>
        private static RolePower combine(string[] roles)
        {
            RolePower rp = new RolePower();
            foreach (string role in roles)
            {
                RolePower p = getRoleData(role).RolePower;
                rp.SysAdmin |= p.SysAdmin;
                rp.EnCreatTemplet |= p.EnCreatTemplet;
                rp.MailPower.AllowSend |= p.MailPower.AllowSend;
                rp.SmsPower.AllowSend |= p.SmsPower.AllowSend;
            }
            return rp;
        }

        /// <summary>当前用户在其全部角色中的系统权限</summary>
        public static RolePower getRolePower()
        {
            return combine(currentRoles());
        }

        public static RolePower getRolePower(string role)
        {
            return combine(new string[] { role });
        }

        /// <summary>
        /// Uses the given user's roles instead of the current user's.
        /// </summary>
        public static RolePower getRolePowerForUser(string user)
        {
            return combine(Roles.GetRolesForUser(user));
        }

        /// <summary>
        /// 当前用户对模板的权限：系统管理员与模板的创建者有全部权限；否则取各角色中最强的MainPower，
        /// 一个字段只有在每个给予权限的角色中都不可读（不可写）时才不可读（不可写）。
        /// </summary>
        public static TempletPower getTempletPower(int tid)
        {
            TempletPower result = new TempletPower();
            string user = funcs.getCurrentUserName();
            string[] roles = currentRoles();
            // The creator query runs only when the user is not an administrator and the name is
            // not the empty string.
            if (combine(roles).SysAdmin || user != "" && user == Db.Scalar("SELECT Creator FROM Templets WHERE ID=@p0", tid) as string)
            {
                result.MainPower = OperatePower.Edit;
                return result;
            }
            // null means no granting role has been seen yet: the first one seeds each list, and
            // later ones intersect with it.
            List<int> hidden = null, readOnly = null;
            foreach (string role in roles)
            {
                TempletPower tp;
                // Roles with no entry for the template, or with None, affect neither the level nor
                // the field lists.
                if (!getRoleData(role).Templets.TryGetValue(tid, out tp) || tp.MainPower == OperatePower.None)
                    continue;
                if (tp.MainPower > result.MainPower)
                    result.MainPower = tp.MainPower;
                // A field stays hidden only if every granting role hides it. Example: A hides
                // {3,5}, B hides {5}, so {5} is hidden.
                hidden = hidden == null ? new List<int>(tp.HiddenFields) : hidden.FindAll(tp.HiddenFields.Contains);
                // Only roles that can add take part. For such a role, hidden fields count as not
                // writable. Example: A (Add) hides {3} and makes {4} read-only, giving {3,4}; B
                // (Edit) makes {4} read-only; the result is {4}.
                if (tp.MainPower >= OperatePower.Add)
                {
                    List<int> notWritable = new List<int>(tp.HiddenFields);
                    notWritable.AddRange(tp.ReadOnlyFields);
                    readOnly = readOnly == null ? notWritable : readOnly.FindAll(notWritable.Contains);
                }
            }
            // With no granting role, both lists are empty.
            result.HiddenFields = hidden ?? new List<int>();
            result.ReadOnlyFields = readOnly ?? new List<int>();
            return result;
        }

        /// <summary>当前用户对目录的权限：系统管理员有全部权限，否则取各角色中最强者</summary>
        public static OperatePower getDirPower(int dirid)
        {
            // Same rule as for templates, except that there is no creator shortcut.
            string[] roles = currentRoles();
            if (combine(roles).SysAdmin)
                return OperatePower.Edit;
            OperatePower result = OperatePower.None;
            foreach (string role in roles)
            {
                OperatePower op;
                if (getRoleData(role).Dirs.TryGetValue(dirid, out op) && op > result)
                    result = op;
            }
            return result;
        }

        public static bool chkDirPower(int dirid, OperatePower op)
        {
            return getDirPower(dirid) >= op;
        }

        /// <summary>能否把模板tid的记录放入目录dirid（dirid小于1表示不在目录中）</summary>
        public static bool chkPower(int dirid, int tid)
        {
            // A dirid below 1 skips the directory check, so only the template's Add right counts.
            return getTempletPower(tid).MainPower >= OperatePower.Add && (dirid < 1 || chkDirPower(dirid, OperatePower.Add));
        }

        /// <summary>
        /// Recomputes the template power on every call; loops should use the overload that takes
        /// tp.
        /// </summary>
        public static bool IsReadableField(Model.Field f)
        {
            return IsReadableField(f, getTempletPower(f.TempletId));
        }

        /// <summary>
        /// ReadOnlyFields plays no part here; only Read level and hidden fields matter.
        /// </summary>
        public static bool IsReadableField(Model.Field f, TempletPower tp)
        {
            return tp.MainPower >= OperatePower.Read && !tp.HiddenFields.Contains(f.ID);
        }

        /// <summary>数据管理员：可删除、批量修改模板中的数据</summary>
        public static bool EnDataAdmin(int tid)
        {
            return getTempletPower(tid).MainPower >= OperatePower.Delete;
        }

        /// <summary>模板是否接受新记录；checkPower为真时还要求当前用户有添加权限</summary>
        public static bool AllowAddData(int tid, bool checkPower)
        {
            // When checkPower is false, null is passed, and the second overload never reads tp in
            // that case.
            return AllowAddData(tid, checkPower ? getTempletPower(tid) : null, checkPower);
        }

        public static bool AllowAddData(int tid, TempletPower tp, bool checkPower)
        {
            // A template that does not exist never accepts data.
            Model.Templet t = Templet.getTempletById(tid);
            return t != null && !t.DenyAddData && (!checkPower || tp.MainPower >= OperatePower.Add);
        }

        /// <summary>能否对记录进行mode操作：模板未对此操作加保护，且用户可删改数据，或有添加权限且是记录的创建者</summary>
        public static bool AllowOperate(Model.ObjItem o, OperateMode mode, TempletPower tp)
        {
            // Protection is checked first and overrides every power, including an administrator's
            // Edit.
            if (CheckProtect(o.TempletId, mode))
                return false;
            return tp.MainPower >= OperatePower.Delete
                || tp.MainPower >= OperatePower.Add && o.Builder == funcs.getCurrentUserName();
        }

        /// <summary>模板是否对mode操作加了保护</summary>
        public static bool CheckProtect(int tid, OperateMode mode)
        {
            // If the ID matches no template, the operation counts as unprotected.
            return CheckProtect(Templet.getTempletById(tid), mode);
        }

        public static bool CheckProtect(Model.Templet t, OperateMode mode)
        {
            return t != null && t.ProtectedModes.Contains(mode);
        }
    }
}
