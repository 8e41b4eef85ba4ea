/*
 * Checks that at least one item of a CheckBoxList is ticked. On the server it scans the list's
 * items, and in the browser, when client script is enabled, a small evaluation function registered
 * at pre-render does the check.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace ims.web {
	public class CheckBoxListRequiredValidator : BaseValidator {
		/// <summary>
		/// Accepts every ControlToValidate setting, and the cast in EvaluateIsChecked relies on it
		/// naming a CheckBoxList.
		/// </summary>
		protected override bool ControlPropertiesValid() {
			return true;    //not nessessary to call base.ControlPropertiesValid();
		}

		protected override bool EvaluateIsValid() {
			return EvaluateIsChecked();
		}

		protected bool EvaluateIsChecked() {
			CheckBoxList cbl = (CheckBoxList)this.FindControl(ControlToValidate);
			foreach (ListItem li in cbl.Items)
				if (li.Selected)
					return true;
			return false;
		}

		#region Optional Client-side Vlidation Support ( to isolate CheckBoxList from required)

		protected override void OnPreRender(EventArgs e) {
			if (this.EnableClientScript) {
				ClientScript();
			}
			base.OnPreRender(e);
		}

		protected void ClientScript() {
			// The client validation framework calls the function named in this attribute. The
			// script block is registered under one type and key, so several validators on a page
			// share a single copy.
			this.Attributes["evaluationfunction"] = "cb_vefify";
			string script = "function cb_vefify(src){return hasSelected($f(src.id).controltovalidate);}";
			Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "RBLScript", script, true);
		}
		#endregion
	}
}
