/*
 * Defines system-wide settings and per-role and per-user preferences as serializable objects.
 * EnvironmentVars carries the system name, mail server, registration rules and display switches,
 * and comm reads it through Vars. RolePower holds what a role may do across the system, and
 * TempletPower what it may do on one templet. comm keeps PopHelper and lists of Shortcut in the
 * user profile. The four empty classes carry no data here.
 */
using System;
using System.Collections.Generic;

namespace ims.Model
{
    /// <summary>系统的环境变量，保存在数据库中</summary>
    [Serializable]
    public class EnvironmentVars
    {
        public string SysName = "信息管理系统";
        public string OrgName = "";
        /// <summary>数据库类型，也是UploadPicts与UploadFiles下的文件夹名</summary>
        public string DatabaseType = "SQLite";
        public string DefaultRole = "普通用户";
        public bool DenyAnonymous;
        public bool AllowPopHelp = true;
        public bool EnRealName;
        public bool ShowAlbumInTable;
        public bool EmailNotifyOnError;
        public bool HideCopyright;
        public SmtpInfo SmtpInfo = new SmtpInfo();
        public Dictionary<UserFields, string> InitUserData = new Dictionary<UserFields, string>();
        public List<UserFields> RequiredUserFields = new List<UserFields>();
        public TempletOrders TempletOrders = new TempletOrders();

        /// <summary>
        /// Excluded from serialization, so a deserialized copy holds LicenseType.Free, the zero
        /// value.
        /// </summary>
        [NonSerialized]
        private LicenseType licenseType;

        public LicenseType LicenseType
        {
            get { return licenseType; }
        }

        public bool UserFieldRequired(UserFields f)
        {
            return RequiredUserFields.Contains(f);
        }
    }

    [Serializable]
    public class SmtpInfo
    {
        /// <summary>
        /// Defaults to localhost on port 25 with no credentials. MailTask sets credentials only
        /// when UserName is non-empty.
        /// </summary>
        public string Host = "localhost";
        public int Port = 25;
        public string UserName;
        public string Password;
        /// <summary>发信地址，也是接收系统通知的地址</summary>
        public string Email = "";
    }

    [Serializable]
    public class SendPower
    {
        public bool AllowSend;
    }

    /// <summary>角色的系统权限</summary>
    [Serializable]
    public class RolePower
    {
        public bool SysAdmin;
        public bool EnCreatTemplet;
        public SendPower MailPower = new SendPower();
        public SendPower SmsPower = new SendPower();
    }

    /// <summary>对一个模板的权限：MainPower及不可读、不可写的字段ID</summary>
    [Serializable]
    public class TempletPower
    {
        public OperatePower MainPower;
        public List<int> HiddenFields = new List<int>();
        public List<int> ReadOnlyFields = new List<int>();

        public bool WritableField(int fid)
        {
            // Requires at least Add in OperatePower order, so Add, Delete and Edit qualify. A
            // field in either list is excluded even then: MainPower Edit with fid 7 in
            // ReadOnlyFields gives false.
            return MainPower >= OperatePower.Add && !HiddenFields.Contains(fid) && !ReadOnlyFields.Contains(fid);
        }
    }

    [Serializable]
    public class PopHelper
    {
        public bool Enabled = true;
        /// <summary>用户已关闭的帮助主题</summary>
        public List<string> ClosedSubjects = new List<string>();

        public bool AllowShow(string subject)
        {
            // Disabling turns off every subject. Otherwise a subject shows until its exact name is
            // added to ClosedSubjects.
            return Enabled && !ClosedSubjects.Contains(subject);
        }
    }

    [Serializable]
    public class Shortcut
    {
        public string Name;
        public string Url;

        public override bool Equals(object obj)
        {
            Shortcut s = obj as Shortcut;
            // Two shortcuts are equal when their Url matches, whatever their Name. AddShortcut
            // therefore refuses a second entry for the same Url.
            return s != null && s.Url == Url;
        }

        public override int GetHashCode()
        {
            // A null Url hashes to 0, in step with Equals treating two null Urls as equal.
            return Url == null ? 0 : Url.GetHashCode();
        }
    }

    [Serializable]
    public class SidebarLayout { }

    [Serializable]
    public class Cart { }

    [Serializable]
    public class DirOrders { }

    [Serializable]
    public class InfoListSetting { }
}
