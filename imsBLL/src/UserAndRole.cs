/*
 * Static business-layer rules for users, roles and units, built on the ASP.NET Membership and
 * Roles providers plus an extended user-info store in DAL.UserAndRole. To create a user, the user
 * name and real name are checked first, then the membership record is created, then the extended
 * info is saved, and then the default role is added. For first-time setup, SaveUserDefaultValue
 * stores default profile values in DAL.Comm.Vars.InitUserData and CreateInitUser reads them back
 * through getInitData, so the first must run before the second. Other methods delete users and
 * roles, sync a user's roles while keeping at least one system administrator, update the logged-in
 * user's profile, and split name lists into known and unknown names.
 */
using System;
using System.Collections.Generic;
using System.Web.Security;

using ims.Common;
using ims.Model;
using ims.DAL;

namespace ims.BLL
{
    ///<summary>
    ///系统用户和角色管理类
    ///</summary>
    public class UserAndRole
    {
        /// <summary>
        /// 创建新用户
        /// </summary>
        public static void CreateUser(string UserName, string RealName, int united, string PassWord, bool Sex, string Address, string Zip, string Phone, string Question, string Answer, string Email, bool AutoLogin)
        {
            // Both checks run before any membership record exists, so a rejected name leaves
            // nothing behind; chkRealName gets a null exclusion, so the real name is compared
            // against every existing user.
            chkUserName(UserName);
            chkRealName(RealName, null);

            MembershipCreateStatus status;
            // The user is created already approved (true); on failure the call returns null and
            // status holds the reason used by the else branch.
            MembershipUser user= Membership.CreateUser(UserName, PassWord, Email, Question, Answer, true, out status);
            if (user != null)
            {
                // If saving the extended info fails, the membership user just created is deleted
                // before the exception is rethrown, so the two stores do not end up with a user
                // that exists in only one.
                try
                {
                    DAL.UserAndRole.SaveUserExInfo(UserName, united, Sex, Phone, Address, Zip, RealName);
                }
                catch (Exception ex)
                {
                    Membership.DeleteUser(UserName);
                    throw ex;
                }

                // A default role that is not configured, or that the role provider does not know,
                // is skipped without error.
                if (!string.IsNullOrEmpty(DAL.Comm.Vars.DefaultRole) && Roles.RoleExists(DAL.Comm.Vars.DefaultRole))
                {
                    Roles.AddUserToRole(UserName, DAL.Comm.Vars.DefaultRole);
                }

                if (AutoLogin)
                {
                    // The false argument gives a session cookie rather than a persistent one.
                    FormsAuthentication.SetAuthCookie(UserName, false);
                }
            }
            else
            {
                string err;
                // Known statuses get a Chinese message; any other status falls back to its enum
                // name, e.g. InvalidQuestion gives the message "InvalidQuestion".
                switch (status)
                {
                    case MembershipCreateStatus.InvalidUserName:
                        err = "无效的用户名。";
                        break;
                    case MembershipCreateStatus.DuplicateUserName:
                        err = "已存在该用户名。";
                        break;
                    case MembershipCreateStatus.DuplicateEmail:
                        err = "电子邮件地址已被使用。";
                        break;
                    case MembershipCreateStatus.InvalidEmail:
                        err = "无效的电子邮件地址。";
                        break;
                    case MembershipCreateStatus.InvalidPassword:
                        err = "无效的密码。";
                        break;
                    default:
                        err = status.ToString();
                        break;
                }

                throw new Exception(err);
            }
        }

        /// <summary>
        /// 保存用户资料的默认值（注册新用户时使用）
        /// </summary>
        public static void SaveUserDefaultValue(string PassWord, bool Sex, string Address, string Zip, string Phone, string Question, string Answer, string Email)
        {
            bool isValidPassWord = true;
            // The password is checked against the provider's length and non-alphanumeric settings
            // so bad defaults are rejected before being stored.
            if (PassWord.Length >= Membership.MinRequiredPasswordLength)
            {
                if (Membership.MinRequiredNonAlphanumericCharacters > 0)
                {
                    int n = 0;
                    foreach (char c in PassWord)
                    {
                        int i = c;
                        // Only ASCII 0-9 (48–57), A-Z (65–90) and a-z (97–122) count as
                        // alphanumeric, so Chinese characters count as non-alphanumeric; e.g.
                        // "abc12!" gives n = 1.
                        if ((i < 48 || i > 57) && (i < 65 || i > 90) && (i < 97 || i > 122))
                        {
                            n++;
                        }
                    }

                    isValidPassWord = n >= Membership.MinRequiredNonAlphanumericCharacters;
                }
            }
            else
            {
                isValidPassWord = false;
            }

            if (!isValidPassWord)
            {
                throw new Exception("密码无效！密码必须不少于" + Membership.MinRequiredPasswordLength
                    + "位" + (Membership.MinRequiredNonAlphanumericCharacters > 0 ? 
                    "，并至少包含" + Membership.MinRequiredNonAlphanumericCharacters + "个既非字母也非数字的字符！" : "。"));
            }

            Model.EnvironmentVars v = DAL.Comm.Vars;
            // A new dictionary replaces any earlier defaults, and the filled vars are then passed
            // to DAL.Comm.setVars.
            v.InitUserData = new Dictionary<UserFields, string>();
            v.InitUserData.Add(UserFields.Address, Address);
            v.InitUserData.Add(UserFields.Email, Email);
            v.InitUserData.Add(UserFields.PassWord, PassWord);
            v.InitUserData.Add(UserFields.Answer, Answer);
            v.InitUserData.Add(UserFields.Question, Question);
            v.InitUserData.Add(UserFields.Phone, Phone);
            v.InitUserData.Add(UserFields.Sex, Sex.ToString());
            v.InitUserData.Add(UserFields.Zip, Zip);
            DAL.Comm.setVars();
        }

        /// <summary>
        /// 创建系统初始管理员用户
        /// </summary>
        public static void CreateInitUser(string UserName, int unitid, string Role)
        {
            // Any field missing from the stored defaults comes back as an empty string.
            string PassWord = getInitData(UserFields.PassWord);
            string Email = getInitData(UserFields.Email);
            string Question = getInitData(UserFields.Question);
            string Answer = getInitData(UserFields.Answer);
            bool Sex = true;
            try
            {
                // bool.Parse throws on "" or any text other than True/False, and the empty catch
                // keeps Sex at true in that case.
                Sex = bool.Parse(getInitData(UserFields.Sex));
            }
            catch { }
            string Address = getInitData(UserFields.Address);
            string Zip = getInitData(UserFields.Zip);
            string Phone = getInitData(UserFields.Phone);

            // When real names are enabled and required, chkRealName would reject null, so a name
            // of "U" plus a generated string is used; otherwise null passes the check.
            string RealName = DAL.Comm.Vars.EnRealName && DAL.Comm.Vars.UserFieldRequired(UserFields.RealName) ? "U" + funcs.GenerateRanString() : null;

            // AutoLogin is false, so creating the initial user does not change who is signed in.
            CreateUser(UserName, RealName, unitid, PassWord, Sex, Address, Zip, Phone, Question, Answer, Email, false);
            // CreateUser has already added the default role if it exists; an explicit Role is
            // added on top of it unless it is that role.
            if (!string.IsNullOrEmpty(Role) && !Roles.IsUserInRole(UserName, Role))
            {
                Roles.AddUserToRole(UserName, Role);
            }
            else
            {
                // Reached when no Role is given or the user already has it; the default role is
                // added only if CreateUser did not add it.
                EnvironmentVars v = DAL.Comm.Vars;
                if (!string.IsNullOrEmpty(v.DefaultRole) && Roles.RoleExists(v.DefaultRole)
                    && !Roles.IsUserInRole(UserName, v.DefaultRole))
                {
                    Roles.AddUserToRole(UserName, v.DefaultRole);
                }
            }
        }

        public static void chkUserName(string UserName)
        {
            // n is the count before the new user is added, so with a limit of 5 and 5 existing
            // users the sixth is refused; license types other than Free and Personal have no limit
            // here.
            int n = DAL.UserAndRole.getUserCount();
            if (DAL.Comm.Vars.LicenseType == LicenseType.Free)
            {
                if (n >= Comm.UsersLimitOnFree)
                {
                    throw new Exception("系统当前的授权版本类型为免费版，不能添加更多的用户！请购买并注册软件以解除此限制。");
                }
            }
            else if (DAL.Comm.Vars.LicenseType == LicenseType.Personal)
            {
                if (n >= Comm.UsersLimitOnPersonal)
                {
                    throw new Exception("系统当前的授权版本类型为个人版，不能添加更多的用户！请购买并注册软件以解除此限制。");
                }
            }

            // Several of these characters are the separators FindValidUserNames splits name lists
            // on, so a name containing them could not be found in such a list.
            string invalidChars = "'\"<>,，&|;；";
            char c;
            for (int i = 0; i < invalidChars.Length; i++)
            {
                c = invalidChars[i];
                if (UserName.IndexOf(c) > -1)
                {
                    throw new Exception("用户名不允许包含引号、逗号等特殊字符！");
                }
            }
            if (UserName == "匿名用户")
            {
                throw new Exception("不允许使用的用户名！");
            }

            // chkRealName uses the same ExistName lookup for real names, passing the user being
            // edited as the one to skip.
            if (DAL.UserAndRole.ExistName(UserName, null))
            {
                throw new Exception("用户名“" + UserName + "”已被使用！");
            }
        }

        public static void chkRealName(string RealName, string excludeUserName)
        {
            // An empty or null real name is accepted unless real names are both enabled and
            // required.
            if (string.IsNullOrEmpty(RealName))
            {
                if (DAL.Comm.Vars.EnRealName && DAL.Comm.Vars.UserFieldRequired(UserFields.RealName))
                {
                    throw new Exception("必须填写真实姓名！");
                }
                return;
            }
            
            // excludeUserName lets a user being updated keep their own real name without it
            // counting as taken.
            if (DAL.UserAndRole.ExistName(RealName, excludeUserName))
            {
                throw new Exception("真实姓名“" + RealName + "”已被使用！");
            }

            string invalidChars = "'\"<>,，;&|；";
            char c;
            for (int i = 0; i < invalidChars.Length; i++)
            {
                c = invalidChars[i];
                if (RealName.IndexOf(c) > -1)
                {
                    throw new Exception("真实姓名不允许包含引号、逗号等特殊字符！");
                }
            }
            if (RealName == "匿名用户")
            {
                throw new Exception("不允许使用的名称！");
            }
        }

        public static string getInitData(UserFields field)
        {
            // Looking the key up first returns "" for an absent field instead of throwing;
            // InitUserData itself must already be set.
            if (DAL.Comm.Vars.InitUserData.ContainsKey(field))
            {
                return DAL.Comm.Vars.InitUserData[field];
            }
            return "";
        }

        /// <summary>
        /// 删除系统用户
        /// </summary>
        public static void DelUser(string userName)
        {
            // Compared against the logged-in identity so an administrator cannot remove the
            // account in use.
            if (userName == System.Web.HttpContext.Current.User.Identity.Name)
            {
                throw new Exception("禁止删除自己当前登录所使用的用户帐户！");
            }
            // Extended info and role links are cleaned up only when the provider reports that the
            // user was deleted; on false nothing else changes.
            if (Membership.DeleteUser(userName, true))
            {
                DAL.UserAndRole.DelUserExInfo(userName);

                string[] roles= Roles.GetRolesForUser(userName);
                // The length check skips the removal call when the user has no roles.
                if (roles.Length > 0)
                {
                    Roles.RemoveUserFromRoles(userName, roles);
                }
            }
        }

        /// <summary>
        /// 创建角色
        /// </summary>
        public static void AddRole(string roleName)
        {
            // The existence check uses the name as given, while the role is created with every
            // apostrophe removed, e.g. "a'b" is created as "ab".
            if (Roles.RoleExists(roleName))
            {
                throw new Exception("该角色已经存在！");
            }

            Roles.CreateRole(roleName.Replace("'", ""));
        }

        /// <summary>
        /// 删除角色
        /// </summary>
        public static void DelRole(string roleName)
        {
            // Only roles with no users may be deleted; DeleteRole is also told to refuse a role
            // that still has users.
            if(Roles.GetUsersInRole(roleName).Length > 0)
            {
                throw new Exception("该角色不为空，不能删除！");
            }

            if (Roles.DeleteRole(roleName, true))
            {
                // Role-related data kept by the DAL is removed only after the provider confirms
                // the deletion.
                DAL.UserAndRole.delRoleRelatedData(roleName);
            }
        }

        /// <summary>
        /// 设置用户的角色
        /// </summary>
        /// <param name="selectedRoles">用户所属的角色</param>
        public static void setRolesForUser(string user, List<string> selectedRoles)
        {
            // The guard applies only if the user now has system-admin power through a role: it
            // passes if a selected role grants it, or if another user holds an admin role.
            if (DAL.Power.getRolePowerForUser(user).SysAdmin)
            {
                bool adminRemains = false;
                foreach (string r in selectedRoles)
                {
                    if (DAL.Power.getRolePower(r).SysAdmin)
                    { adminRemains = true; break; }
                }
                if (!adminRemains)
                {
                    foreach (string r1 in Roles.GetAllRoles())
                    {
                        if (DAL.Power.getRolePower(r1).SysAdmin)
                        {
                            string[] us = Roles.GetUsersInRole(r1);
                            if (us.Length > 0)
                            {
                                // Example: the only admin role holds just "alice"; setting alice's
                                // roles to ["guest"] gives us = ["alice"], so no other admin is
                                // found and the call throws.
                                if (us.Length > 1 || us[0] != user)
                                {
                                    adminRemains = true; break;
                                }
                            }
                        }
                    }
                    if (!adminRemains)
                    {
                        throw new Exception("该用户是当前唯一的具有系统管理权的用户，不允许将其从具有系统管理权限的角色中移除!");
                    }
                }
            }

            // Syncs membership against every role that exists: selected roles are added if missing
            // and all others removed; selected names that are not existing roles are ignored.
            foreach (string r in Roles.GetAllRoles())
            {
                if (selectedRoles.Contains(r))
                {
                    if (!Roles.IsUserInRole(user, r))
                    {
                        Roles.AddUserToRole(user, r);
                    }
                }
                else if (Roles.IsUserInRole(user, r))
                {
                    Roles.RemoveUserFromRole(user, r);
                }
            }
        }

        public static void UpdateUserInfo(string Password, bool Sex, string Email, string Address, string Zip, string Phone, string Question, string Answer,string RealName)
        {
            // Works only on the logged-in user, whose name is also passed to chkRealName so their
            // own real name is not counted as taken.
            string userName = System.Web.HttpContext.Current.User.Identity.Name;
            chkRealName(RealName, userName);

            MembershipUser user = Membership.GetUser(false);

            // ChangePasswordQuestionAndAnswer also checks the password: a wrong password returns
            // false and nothing is saved; the question and answer are rewritten on each call.
            if(user.ChangePasswordQuestionAndAnswer(Password, Question, Answer))
            {
                // The membership record is written only when the email has changed.
                if (user.Email != Email)
                {
                    user.Email = Email;
                    Membership.UpdateUser(user);
                }

                DAL.UserAndRole.UpdateUserExInfo(userName, Sex, Phone, Address, Zip, RealName);
            }
            else
            {
                throw new Exception("密码错误！");
            }
        }

        public static int CreateUnit(string unitName, int unitid)
        {
            // Only these ASCII characters are rejected; the full-width comma and the semicolons
            // rejected in user names are allowed here.
            if (unitName.IndexOf('\'')>-1 || unitName.IndexOf('"')>-1 || unitName.IndexOf('<')>-1
                || unitName.IndexOf('>')>-1 || unitName.IndexOf(',')>-1 || unitName.IndexOf('&') > -1)
            {
                throw new Exception("机构名称不允许包含引号、逗号等特殊字符！");
            }

            return DAL.UserAndRole.CreateUnit(unitName, unitid);
        }

        /// <summary>
        /// 查询有效的用户名。
        /// </summary>
        public static string FindValidUserNames(string names, out string invalidNames)
        {
            // invalidNames is set before any return; a null or empty input returns null rather
            // than "".
            invalidNames = "";
            if(string.IsNullOrEmpty(names))
                return null;

            // Full-width commas wrap each accepted name, so the lookup "，name，" matches whole
            // names only and ignores case, so "Bob" and "bob" are kept once.
            string validNames = "，";
            Dictionary<string, string> users = DAL.UserAndRole.getUsers();
            foreach (string s in names.Split(",;，；、".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
            {
                string ss = s.Trim();
                if (string.IsNullOrEmpty(ss))
                { continue; }
                else if (validNames.IndexOf("，" + ss + "，", StringComparison.OrdinalIgnoreCase) > -1)
                { continue; }
                else if (users.ContainsKey(ss) || funcs.ContainsItem(users.Values, ss))
                {
                    validNames += ss + "，";
                }
                else
                {
                    // Unknown names are not deduplicated: "x,x" gives "x、x".
                    invalidNames += ss + "、";
                }
            }

            if (invalidNames != "")
                invalidNames = invalidNames.TrimEnd('、');

            // Example: "bob; 张三, x", where bob and 张三 are found, returns "bob，张三" and sets
            // invalidNames to "x".
            return validNames.Trim('，');
        }
    }
}
