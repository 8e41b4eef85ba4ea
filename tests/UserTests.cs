/*
 * Tests user accounts, roles, units and powers through UserAndRole and the DAL, on top of ASP.NET
 * Membership and Roles. EnsureUser and WithUsers are shared with the templet tests. EnsureUser
 * only adds what is missing, so calling it twice is harmless. WithUsers removes the named
 * accounts, their roles and their UserExInfo rows after the body, even when an assertion failed.
 * Tests that act as a particular user pass its name to Web.Run.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using ims.BLL;
using ims.Model;
using Xunit;
using Db = ims.DAL.Db;
using Power = ims.DAL.Power;

/// <summary>Users, roles, units and powers (imsBLL/src/UserAndRole.cs on ims.DAL).</summary>
public class UserTests
{
    /// <summary>Makes the user (password "pass!1", e-mail name@example.com) unless it exists.</summary>
    public static void EnsureUser(string name, string realName, params string[] roles)
    {
        // A new account gets the fixed password and an e-mail built from the name. Each role is
        // then created if absent and joined if not already held.
        if (Membership.GetUser(name) == null)
            UserAndRole.CreateUser(name, realName, 0, "pass!1", true, "", "", "", "", "", name + "@example.com", false);
        foreach (string role in roles)
        {
            if (!Roles.RoleExists(role))
                Roles.CreateRole(role);
            if (!Roles.IsUserInRole(name, role))
                Roles.AddUserToRole(name, role);
        }
    }

    /// <summary>Runs body, then removes the given users (accounts, extra rows, roles) whatever happened.</summary>
    public static void WithUsers(string[] users, Action body)
    {
        try
        {
            body();
        }
        finally
        {
            foreach (string user in users)
            {
                string[] roles = Roles.GetRolesForUser(user);
                if (roles.Length > 0)
                    Roles.RemoveUserFromRoles(user, roles);
                Membership.DeleteUser(user, true);
                ims.DAL.UserAndRole.DelUserExInfo(user);
            }
        }
    }

    [Fact]
    public void CreateUserSavesTheExtraDataGivesTheDefaultRoleAndLogsIn()
    {
        Web.Run(null, () => UserTests.WithUsers(new[] { "carol" }, () =>
        {
            // With the last argument true, the new user is also logged in, which shows as a
            // forms-authentication cookie on the response. The unit id and real name go to
            // UserExInfo, the e-mail goes to Membership, and the default role is added.
            UserAndRole.CreateUser("carol", "卡罗", 3, "pass!1", false, "Road 2", "200000", "123", "q", "a", "carol@example.com", true);
            Assert.Equal("carol@example.com", Membership.GetUser("carol").Email);
            Assert.Equal("卡罗", ims.DAL.UserAndRole.getRealName("carol"));
            Assert.Equal(3, Convert.ToInt32(Db.Scalar("SELECT UnitID FROM UserExInfo WHERE UserName='carol'")));
            Assert.True(Roles.IsUserInRole("carol", "普通用户"));
            Assert.NotNull(HttpContext.Current.Response.Cookies[FormsAuthentication.FormsCookieName]);
        }));
    }

    [Fact]
    public void CreateUserRefusesBadNamesTakenNamesAndWhatMembershipRefuses()
    {
        Web.Run(null, () => UserTests.WithUsers(new[] { "dave" }, () =>
        {
            EnsureUser("dave", "大卫");
            Func<string, string, string, string, string> refusal = (name, realName, password, email) =>
                Assert.Throws<Exception>(() => UserAndRole.CreateUser(name, realName, 0, password, true, "", "", "", "", "", email, false)).Message;
            // A quote or a full-width comma in the name is refused, and the anonymous role name is
            // reserved.
            Assert.Equal("用户名不允许包含引号、逗号等特殊字符！", refusal("o'neil", null, "pass!1", "o@example.com"));
            Assert.Equal("用户名不允许包含引号、逗号等特殊字符！", refusal("a，b", null, "pass!1", "o@example.com"));
            Assert.Equal("不允许使用的用户名！", refusal("匿名用户", null, "pass!1", "o@example.com"));
            // Names clash regardless of case, and the message repeats the name as given. A user
            // name also clashes with an existing real name, and a real name with an existing real
            // name.
            Assert.Equal("用户名“dave”已被使用！", refusal("dave", null, "pass!1", "o@example.com"));
            Assert.Equal("用户名“DAVE”已被使用！", refusal("DAVE", null, "pass!1", "o@example.com"));
            Assert.Equal("用户名“大卫”已被使用！", refusal("大卫", null, "pass!1", "o@example.com"));
            Assert.Equal("真实姓名“大卫”已被使用！", refusal("dave2", "大卫", "pass!1", "o@example.com"));
            Assert.Equal("真实姓名不允许包含引号、逗号等特殊字符！", refusal("dave2", "a<b", "pass!1", "o@example.com"));
            // Password and e-mail checks come from Membership, and its messages are passed on.
            // After every refusal no account was made.
            Assert.Equal("无效的密码。", refusal("dave2", null, "short", "o@example.com"));
            Assert.Equal("电子邮件地址已被使用。", refusal("dave2", null, "pass!1", "dave@example.com"));
            Assert.Null(Membership.GetUser("dave2"));
        }));
    }

    [Fact]
    public void CreateUserRemovesTheAccountWhenTheExtraRowCannotBeSaved()
    {
        Web.Run(null, () =>
        {
            // The leftover UserExInfo row makes saving the extra data fail. CreateUser must then
            // remove the Membership account it had just made.
            Db.Execute("INSERT INTO UserExInfo (UserName, RealName) VALUES ('ghost', 'Old ghost')");
            Assert.ThrowsAny<Exception>(() => UserAndRole.CreateUser("ghost", null, 0, "pass!1", true, "", "", "", "", "", "ghost@example.com", false));
            Assert.Null(Membership.GetUser("ghost"));
            Db.Execute("DELETE FROM UserExInfo WHERE UserName='ghost'");
        });
    }

    [Fact]
    public void TheFreeLicenceRefusesTheEleventhUser()
    {
        Web.Run("nobody", () =>
        {
            List<string> made = new List<string>();
            try
            {
                // Users are added until the total reaches the free limit, however many already
                // exist. Only the users made here are deleted in finally.
                for (int i = 0; Membership.GetAllUsers().Count < Comm.UsersLimitOnFree; i++)
                {
                    UserAndRole.CreateUser("many" + i, null, 0, "pass!1", true, "", "", "", "", "", "many" + i + "@example.com", false);
                    made.Add("many" + i);
                }
                Assert.Equal(LicenseType.Free, Comm.Vars.LicenseType);
                Exception e = Assert.Throws<Exception>(() => UserAndRole.CreateUser("eleventh", null, 0, "pass!1", true, "", "", "", "", "", "e@example.com", false));
                Assert.StartsWith("系统当前的授权版本类型为免费版", e.Message);
            }
            finally
            {
                made.ForEach(UserAndRole.DelUser);
            }
        });
    }

    [Fact]
    public void CreateInitUserMakesTheFirstAdministratorWithTheSavedDefaults()
    {
        Web.Run(null, () => UserTests.WithUsers(new[] { "root" }, () =>
        {
            // CreateInitUser takes the password, e-mail and address from these saved defaults. The
            // role it is given makes the user a system administrator.
            UserAndRole.SaveUserDefaultValue("root!pw", false, "Main St", "300000", "999", "", "", "root@example.com");
            UserAndRole.CreateInitUser("root", 0, "系统管理员");
            Assert.True(Membership.ValidateUser("root", "root!pw"));
            Assert.Equal("root@example.com", Membership.GetUser("root").Email);
            Assert.Equal("Main St", Db.Scalar("SELECT Address FROM UserExInfo WHERE UserName='root'"));
            Assert.True(Roles.IsUserInRole("root", "系统管理员"));
            Assert.True(Power.getRolePowerForUser("root").SysAdmin);
        }));
    }

    [Fact]
    public void DelUserRemovesAccountExtraRowAndRolesButNotYourself()
    {
        Web.Run("erin", () => UserTests.WithUsers(new[] { "erin", "frank" }, () =>
        {
            EnsureUser("erin", null);
            EnsureUser("frank", "弗兰克", "普通用户");
            // The user running the request cannot delete its own account. Deleting another user
            // removes the account, its UserExInfo row and its UsersInRoles rows.
            Assert.Equal("禁止删除自己当前登录所使用的用户帐户！", Assert.Throws<Exception>(() => UserAndRole.DelUser("erin")).Message);
            UserAndRole.DelUser("frank");
            Assert.Null(Membership.GetUser("frank"));
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM UserExInfo WHERE UserName='frank'")));
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM UsersInRoles WHERE Username='frank'")));
        }));
    }

    [Fact]
    public void AddRoleAndDelRoleWithItsPowers()
    {
        Web.Run(null, () => UserTests.WithUsers(new[] { "gina" }, () =>
        {
            UserAndRole.AddRole("编辑");
            // A duplicate role is refused, and a role that still has members cannot be deleted.
            Assert.Equal("该角色已经存在！", Assert.Throws<Exception>(() => UserAndRole.AddRole("编辑")).Message);
            Db.Execute("INSERT INTO RolePowers (Role, EnCreatTemplet) VALUES ('编辑', 1); INSERT INTO TempletPowers (Role, TempletID, MainPower) VALUES ('编辑', 99, 4)");
            EnsureUser("gina", null, "编辑");
            Assert.Equal("该角色不为空，不能删除！", Assert.Throws<Exception>(() => UserAndRole.DelRole("编辑")).Message);
            Roles.RemoveUserFromRole("gina", "编辑");
            // Once the role is empty, DelRole also removes its RolePowers and TempletPowers rows,
            // and the role power no longer grants templet creation.
            UserAndRole.DelRole("编辑");
            Assert.False(Roles.RoleExists("编辑"));
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT (SELECT COUNT(*) FROM RolePowers WHERE Role='编辑') + (SELECT COUNT(*) FROM TempletPowers WHERE Role='编辑')")));
            Assert.False(Power.getRolePower("编辑").EnCreatTemplet);
        }));
    }

    [Fact]
    public void SetRolesForUserAddsAndRemovesButKeepsAnAdministrator()
    {
        Web.Run(null, () => UserTests.WithUsers(new[] { "hank", "ivy" }, () =>
        {
            // Every administrator is removed first, so the user added next is the only one and the
            // last-administrator rule applies.
            foreach (string u in Roles.GetUsersInRole("系统管理员"))
                Roles.RemoveUserFromRole(u, "系统管理员");
            EnsureUser("hank", null, "系统管理员");
            EnsureUser("ivy", null);
            if (!Roles.RoleExists("审核"))
                Roles.CreateRole("审核");

            // setRolesForUser replaces the whole role set.
            UserAndRole.setRolesForUser("ivy", new List<string> { "审核" });
            Assert.Equal(new[] { "审核" }, Roles.GetRolesForUser("ivy"));
            // Taking the administrator role from its only holder is refused, and the role stays.
            // Once a second user holds it, the same change is accepted.
            Exception e = Assert.Throws<Exception>(() => UserAndRole.setRolesForUser("hank", new List<string> { "审核" }));
            Assert.StartsWith("该用户是当前唯一的具有系统管理权的用户", e.Message);
            Assert.True(Roles.IsUserInRole("hank", "系统管理员"));

            UserAndRole.setRolesForUser("ivy", new List<string> { "系统管理员" });
            UserAndRole.setRolesForUser("hank", new List<string> { "审核" });
            Assert.Equal(new[] { "审核" }, Roles.GetRolesForUser("hank"));
            Assert.Equal(new[] { "系统管理员" }, Roles.GetRolesForUser("ivy"));
        }));
    }

    [Fact]
    public void UpdateUserInfoNeedsThePassword()
    {
        Web.Run("jack", () => UserTests.WithUsers(new[] { "jack", "dave" }, () =>
        {
            EnsureUser("jack", "杰克");
            // The current password must match before anything changes. A real name already used by
            // another user is refused.
            Assert.Equal("密码错误！", Assert.Throws<Exception>(() =>
                UserAndRole.UpdateUserInfo("wrong!1", true, "new@example.com", "", "", "", "q", "a", "杰克")).Message);
            UserAndRole.UpdateUserInfo("pass!1", false, "jack2@example.com", "Hill 3", "400000", "777", "q", "a", "杰克");
            Assert.Equal("jack2@example.com", Membership.GetUser("jack").Email);
            Assert.Equal("Hill 3", Db.Scalar("SELECT Address FROM UserExInfo WHERE UserName='jack'"));
            Assert.Equal("真实姓名“大卫”已被使用！", Assert.Throws<Exception>(() =>
            {
                EnsureUser("dave", "大卫");
                UserAndRole.UpdateUserInfo("pass!1", false, "jack2@example.com", "", "", "", "q", "a", "大卫");
            }).Message);
        }));
    }

    [Fact]
    public void CreateUnitReturnsTheNewIdAndRefusesQuotes()
    {
        Web.Run(null, () =>
        {
            // CreateUnit returns the new row's id, and the child stores it as ParentID.
            int head = UserAndRole.CreateUnit("总部", 0);
            int branch = UserAndRole.CreateUnit("分部", head);
            Assert.True(branch > head);
            Assert.Equal(head, Convert.ToInt32(Db.Scalar("SELECT ParentID FROM Units WHERE ID=@p0", branch)));
            Assert.Equal("机构名称不允许包含引号、逗号等特殊字符！", Assert.Throws<Exception>(() => UserAndRole.CreateUnit("a'b", 0)).Message);
        });
    }

    [Fact]
    public void FindValidUserNamesByUserOrRealName()
    {
        Web.Run(null, () => UserTests.WithUsers(new[] { "tom", "bob" }, () =>
        {
            EnsureUser("tom", null);
            EnsureUser("bob", "鲍勃");
            string invalid;
            // Names may be split by commas, semicolons or the enumeration comma and may be user or
            // real names. Matches come back as written, joined by a full-width comma, and a repeat
            // in another case is dropped. Unknown names go to invalid, and empty input gives null.
            Assert.Equal("tom，鲍勃", UserAndRole.FindValidUserNames("tom, 鲍勃；nobody、TOM", out invalid));
            Assert.Equal("nobody", invalid);
            Assert.Null(UserAndRole.FindValidUserNames("", out invalid));
        }));
    }

    [Fact]
    public void TheStrongestPowerOverSeveralRolesAndUnreadableFields()
    {
        Web.Run("kate", () => UserTests.WithUsers(new[] { "kate" }, () =>
        {
            EnsureUser("kate", null, "读者", "作者");
            int tid = ims.DAL.Templet.addTemplet("权限模板", null, 0);
            Db.Execute("UPDATE Templets SET Creator=NULL WHERE ID=@p0", tid);
            // Both roles set their main power (1 and 2) and their hidden and read-only field lists
            // on one templet, and both also hold powers on directory 5.
            Db.Execute("INSERT INTO TempletPowers (Role, TempletID, MainPower, HiddenFields, ReadOnlyFields) VALUES ('读者', @p0, 1, '7,8', ''), ('作者', @p0, 2, '8', '9')", tid);
            Db.Execute("INSERT INTO DirPowers (Role, DirID, Power) VALUES ('读者', 5, 1), ('作者', 5, 2)");
            Power.ClearPowerCache();

            // The strongest main power wins (Add). A field is readable if any role shows it (7)
            // and hidden only when every role hides it (8). A field read-only for one role (9) is
            // not writable.
            TempletPower tp = Power.getTempletPower(tid);
            Assert.Equal(OperatePower.Add, tp.MainPower);
            Assert.True(Power.IsReadableField(new ims.Model.Field { ID = 7, TempletId = tid }));
            Assert.False(Power.IsReadableField(new ims.Model.Field { ID = 8, TempletId = tid }));
            Assert.True(tp.WritableField(7));
            Assert.False(tp.WritableField(9));
            // Directory powers also take the strongest role. Directory 6 has no row, so the check
            // fails there.
            Assert.Equal(OperatePower.Add, Power.getDirPower(5));
            Assert.True(Power.chkPower(5, tid));
            Assert.False(Power.chkPower(6, tid));
            Assert.False(Power.EnDataAdmin(tid));
            Assert.False(Power.getRolePower().SysAdmin);
        }));
    }
}
