/*
 * Gives typed access to per-user ASP.NET profile values, anonymous users included. Each property
 * reads and writes the base property bag under its own name and casts the result, so the stored
 * value must be of the declared type. Most values are binary-serialized objects from the model
 * layer, and Theme is kept as a plain string.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Profile;
using System.Configuration;
using ims.web;
using ims.Model;
using System.Collections.Generic;

public class ProfileCommon : System.Web.Profile.ProfileBase {
	/// <summary>
	/// Binary serialization requires the stored type to be serializable, and anonymous access lets
	/// the value be kept for visitors who are not signed in.
	/// </summary>
	[SettingsSerializeAs(SettingsSerializeAs.Binary), SettingsAllowAnonymous(true), DefaultSettingValue("")]
	public virtual ims.web.SearchProfile SearchProfile {
		get {
			// The cast throws if a value of a different type was stored under this key.
			return ((ims.web.SearchProfile)(base.GetPropertyValue("SearchProfile")));
		}
		set {
			base.SetPropertyValue("SearchProfile", value);
		}
	}
	[SettingsSerializeAs(SettingsSerializeAs.Binary), SettingsAllowAnonymous(true), DefaultSettingValue("")]
	public virtual ims.Model.InfoListSetting InfoListSetting {
		get {
			return ((ims.Model.InfoListSetting)(base.GetPropertyValue("InfoListSetting")));
		}
		set {
			base.SetPropertyValue("InfoListSetting", value);
		}
	}
	/// <summary>
	/// Unlike most properties here, this one declares no default value attribute.
	/// </summary>
	[SettingsSerializeAs(SettingsSerializeAs.Binary), SettingsAllowAnonymous(true)]
	public virtual ims.Model.getData_setting DataReadingSetting {
		get {
			return ((ims.Model.getData_setting)(base.GetPropertyValue("DataReadingSetting")));
		}
		set {
			base.SetPropertyValue("DataReadingSetting", value);
		}
	}
	[SettingsSerializeAs(SettingsSerializeAs.Binary), SettingsAllowAnonymous(true), DefaultSettingValue("")]
	public virtual ims.Model.Cart ShoppingCart {
		get {
			return ((ims.Model.Cart)(base.GetPropertyValue("ShoppingCart")));
		}
		set {
			base.SetPropertyValue("ShoppingCart", value);
		}
	}
	[SettingsSerializeAs(SettingsSerializeAs.Binary), SettingsAllowAnonymous(true), DefaultSettingValue("")]
	public virtual ims.Model.DirOrders DirOrders {
		get {
			return ((ims.Model.DirOrders)(base.GetPropertyValue("DirOrders")));
		}
		set {
			base.SetPropertyValue("DirOrders", value);
		}
	}
	[SettingsSerializeAs(SettingsSerializeAs.Binary), SettingsAllowAnonymous(true), DefaultSettingValue("")]
	public virtual ims.web.CommProfile CommProfile {
		get {
			return ((ims.web.CommProfile)(base.GetPropertyValue("CommProfile")));
		}
		set {
			base.SetPropertyValue("CommProfile", value);
		}
	}
	[SettingsSerializeAs(SettingsSerializeAs.Binary), SettingsAllowAnonymous(true), DefaultSettingValue("")]
	public virtual List<ims.Model.Shortcut> MyShortcuts {
		get {
			return ((List<ims.Model.Shortcut>)(base.GetPropertyValue("MyShortcuts")));
		}
		set {
			base.SetPropertyValue("MyShortcuts", value);
		}
	}
	[SettingsSerializeAs(SettingsSerializeAs.Binary), SettingsAllowAnonymous(true), DefaultSettingValue("")]
	public virtual ims.Model.PopHelper PopHelper {
		get {
			return ((ims.Model.PopHelper)(base.GetPropertyValue("PopHelper")));
		}
		set {
			base.SetPropertyValue("PopHelper", value);
		}
	}
	[SettingsSerializeAs(SettingsSerializeAs.Binary), SettingsAllowAnonymous(true), DefaultSettingValue("")]
	public virtual ims.Model.TempletOrders TempletOrders {
		get {
			return ((ims.Model.TempletOrders)(base.GetPropertyValue("TempletOrders")));
		}
		set {
			base.SetPropertyValue("TempletOrders", value);
		}
	}
	[SettingsSerializeAs(SettingsSerializeAs.Binary), SettingsAllowAnonymous(true), DefaultSettingValue("")]
	public virtual Dictionary<ims.Model.ObjIndex, String> Favorites { //收藏夹
		get {
			return ((Dictionary<ims.Model.ObjIndex, String>)(base.GetPropertyValue("Favorites")));
		}
		set {
			base.SetPropertyValue("Favorites", value);
		}
	}
	/// <summary>
	/// Stored as plain text, unlike the binary-serialized properties above it.
	/// </summary>
	[SettingsSerializeAs(SettingsSerializeAs.String), SettingsAllowAnonymous(true)]
	public virtual string Theme {
		get {
			return ((string)(base.GetPropertyValue("Theme")));
		}
		set {
			base.SetPropertyValue("Theme", value);
		}
	}
	/// <summary>
	/// Builds the profile for the named user through the static Create method and casts it to this
	/// class; the values of the current instance play no part.
	/// </summary>
	public virtual ProfileCommon GetProfile(string username) {
		return ((ProfileCommon)(ProfileCommon.Create(username)));
	}
}
