/*
 * Keeps each user's extra details in UserExInfo keyed by user name, next to the ASP.NET Membership
 * accounts that own the user names themselves. It also creates units under a parent and removes a
 * role's rows from the three power tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.Security;

namespace ims.DAL
{
    /// <summary>用户的附加资料（机构、性别、电话、地址、邮编、真实姓名）与机构</summary>
    public static class UserAndRole
    {
        public static void SaveUserExInfo(string userName, int unitid, bool sex, string phone, string address, string zip, string realName)
        {
            // The unit is set only here; UpdateUserExInfo leaves UnitID unchanged.
            Db.Execute("INSERT INTO UserExInfo (UserName, UnitID, Sex, Phone, Address, Zip, RealName) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                userName, unitid, sex, phone, address, zip, realName);
        }

        public static void UpdateUserExInfo(string userName, bool sex, string phone, string address, string zip, string realName)
        {
            // A user without a UserExInfo row is not inserted; the update simply matches nothing.
            Db.Execute("UPDATE UserExInfo SET Sex=@p1, Phone=@p2, Address=@p3, Zip=@p4, RealName=@p5 WHERE UserName=@p0",
                userName, sex, phone, address, zip, realName);
        }

        public static void DelUserExInfo(string userName)
        {
            Db.Execute("DELETE FROM UserExInfo WHERE UserName=@p0", userName);
        }

        /// <summary>真实姓名；没有时为用户名</summary>
        public static string getRealName(string userName)
        {
            object name = Db.Scalar("SELECT RealName FROM UserExInfo WHERE UserName=@p0", userName);
            // A missing row (null), a NULL column (DBNull) and an empty name all fall back to
            // userName.
            return name == null || name is DBNull || (string)name == "" ? userName : (string)name;
        }

        /// <summary>全部用户：用户名到真实姓名（没有时为空串）</summary>
        public static Dictionary<string, string> getUsers()
        {
            // Both dictionaries ignore case, so a Membership name finds its UserExInfo row
            // regardless of case.
            Dictionary<string, string> realNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in Db.Query("SELECT UserName, RealName FROM UserExInfo").Rows)
                realNames[(string)row[0]] = row[1] as string ?? "";

            Dictionary<string, string> users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only Membership users are returned. UserExInfo rows without an account are ignored,
            // and accounts without a row map to "".
            foreach (MembershipUser user in Membership.GetAllUsers())
            {
                string realName;
                users[user.UserName] = realNames.TryGetValue(user.UserName, out realName) ? realName : "";
            }
            return users;
        }

        public static int getUserCount()
        {
            return Membership.GetAllUsers().Count;
        }

        /// <summary>name是否已被excludeUserName以外的用户用作用户名或真实姓名</summary>
        public static bool ExistName(string name, string excludeUserName)
        {
            // The Membership check is skipped when name is the excluded user's own user name,
            // ignoring case, so a user can keep their own name.
            if (!string.Equals(name, excludeUserName, StringComparison.OrdinalIgnoreCase) && Membership.GetAllUsers()[name] != null)
                return true;
            return Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM UserExInfo WHERE RealName=@p0 AND UserName<>@p1",
                name, excludeUserName ?? "")) > 0;
        }

        /// <summary>在机构unitid下创建机构，返回新机构的ID</summary>
        public static int CreateUnit(string unitName, int unitid)
        {
            return Db.Insert("INSERT INTO Units (Name, ParentID) VALUES (@p0, @p1)", unitName, unitid);
        }

        /// <summary>删除角色的各项权限</summary>
        public static void delRoleRelatedData(string roleName)
        {
            Db.Execute("DELETE FROM RolePowers WHERE Role=@p0; DELETE FROM TempletPowers WHERE Role=@p0; DELETE FROM DirPowers WHERE Role=@p0", roleName);
            // The power rows just deleted may still be cached, so the cache is cleared.
            Power.ClearPowerCache();
        }
    }
}
