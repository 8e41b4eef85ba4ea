/*
 * Collects, for the user of the current request, the real name, the admin flags, the pop-helper
 * switch and the theme, all read once in the constructor from the data layer, the profile and the
 * session. Per-templet and per-directory permissions are looked up on each call instead. Since it
 * uses HttpContext.Current, it must be built while a request is running.
 */
using System.Web;
using System.IO;

namespace ims.web
{
    public class UserContext 
    {
        public string RealName;
        public bool DataAdmin;
        public bool TempletAdmin;
        public bool AllowPopHelper;
        public string Theme;

        public Model.RolePower RolePower = null;

        public UserContext()
        {

            RealName = DAL.UserAndRole.getRealName(HttpContext.Current.User.Identity.Name);
            Model.RolePower rp = DAL.Power.getRolePower();
            RolePower = rp;
            // Counts as data admin when a system admin or when at least one templet grants
            // Read; template admin also accepts the create-templet right.
            DataAdmin = rp.SysAdmin || BLL.Templet.getTemplets(Model.OperatePower.Read).Count > 0;
            TempletAdmin = rp.SysAdmin || rp.EnCreatTemplet || BLL.Templet.getTemplets(Model.OperatePower.Edit).Count > 0;
            AllowPopHelper = ((Model.PopHelper)(HttpContext.Current.Profile.GetPropertyValue("PopHelper"))).Enabled;

            // Theme is settled last, after the identity-based data is loaded.
            setTheme();
        }

        public void setTheme()
        {
            //暂时只在程序中更换，重启后失效
            string theme = HttpContext.Current.Session["FrameInPageTheme"] == null ? (string)HttpContext.Current.Profile.GetPropertyValue("Theme") : (string)HttpContext.Current.Session["FrameInPageTheme"];

            // A theme stored in the session overrides the profile's. Either way, an empty name or
            // one with no folder under ~/App_Themes (for example "Blue" with no App_Themes/Blue)
            // gives "Default".
            if (string.IsNullOrEmpty(theme) || !new DirectoryInfo(HttpContext.Current.Server.MapPath("~/App_Themes/" + theme)).Exists)//新用户或不存在的主题，还原为默认主题
            {
                Theme = "Default";
            }
            else
            {
                Theme = theme;
            }
        }

        //根据模板id获取模板权限
        public Model.TempletPower TempletPower(int tid)
        {
            // This is queried on every call and is not cached in this object.
            return DAL.Power.getTempletPower(tid);
        }

        //根据目录id获取目录权限
        public Model.OperatePower DirPower(int dirid)
        {
            return DAL.Power.getDirPower(dirid);
        }
    }
}
