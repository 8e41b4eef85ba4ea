/*
 * Holds a user's personal settings in serializable classes, and the constructors supply the
 * defaults: both bars open, 50 items per thumbnail page, 15 rows per table page, the details pane
 * shown while editing, no action after saving, and home.aspx opened as a common page.
 */
using System;

namespace ims.web
{
    //默认打开面板
    [Serializable]
    public class DefaultPage{

        public DefaultPageType PageType;

        public string Argument;

        public DefaultPage()
        {
            PageType = DefaultPageType.CommonPage;
            Argument = "home.aspx";
        }
    }

    //存储用户的个性化设置
    [Serializable]
    public class CommProfile
    {
        public bool TopBarClosed;
        public bool LeftBarClosed;
	    public int PagesizeInThumbnail;   //浏览目录缩略图模式的每页记录数
        public int PagesizeInTable;
        //记录编辑文件和空白窗口时，是否呈现右侧详细信息栏
        public bool ShowAttrsInEditing;
        //用于控制打开时的默认面板
        public DefaultPage DefaultPage;

        public ActionAfterSaved AfterSaved;

        public Model.SidebarLayout SidebarLayout;

        public CommProfile()
        {
            TopBarClosed = false;
            LeftBarClosed = false;
            PagesizeInThumbnail = 50;
            PagesizeInTable = 15;
            ShowAttrsInEditing = true;
            // Nested objects are created here, so a new profile never holds a null DefaultPage or
            // SidebarLayout.
            DefaultPage = new DefaultPage();
            AfterSaved = ActionAfterSaved.None;
            SidebarLayout = new Model.SidebarLayout();
        }
    }
}
