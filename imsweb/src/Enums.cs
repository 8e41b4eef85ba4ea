/*
 * Declares small web-layer enumerations and SearchProfile, a serializable class that has no
 * members here.
 */
using System;

namespace ims.web
{
    /// <summary>提示页（prompt.aspx）的消息类别</summary>
    public enum PromptType
    {
        Info, Error
    }

    /// <summary>默认打开面板的类别</summary>
    public enum DefaultPageType
    {
        CommonPage
    }

    /// <summary>记录保存后的动作</summary>
    public enum ActionAfterSaved
    {
        None
    }

    /// <summary>用户的检索设置（保存在个性化配置中）</summary>
    [Serializable]
    public class SearchProfile
    {
    }
}
