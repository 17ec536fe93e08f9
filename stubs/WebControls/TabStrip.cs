// Small stand-in for the old Internet Explorer WebControls library (Microsoft.Web.UI.WebControls):
// TabStrip, Tab, MultiPage and PageView, covering only what WebDedip's pages use.
// Tabs switch client-side; the chosen index travels back in a hidden input named by the TabStrip's UniqueID.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.Web.UI.WebControls
{
    /// <summary>Lets <iewc:Tab> / <iewc:PageView> children be written without runat="server" and still become
    /// child controls (so their ids are assigned to the page's fields).</summary>
    public class ChildControlBuilder : ControlBuilder
    {
        public override Type GetChildControlType(string tagName, System.Collections.IDictionary attribs)
        {
            string n = tagName.Substring(tagName.IndexOf(':') + 1);
            if (string.Equals(n, "Tab", StringComparison.OrdinalIgnoreCase)) return typeof(Tab);
            if (string.Equals(n, "PageView", StringComparison.OrdinalIgnoreCase)) return typeof(PageView);
            return base.GetChildControlType(tagName, attribs);
        }
    }

    /// <summary>One tab of a TabStrip. Rendered by its TabStrip; Enabled=false shows it greyed and unselectable.</summary>
    public class Tab : WebControl
    {
        public string Text
        {
            get { return (string)ViewState["Text"] ?? ""; }
            set { ViewState["Text"] = value; }
        }

        protected override void Render(HtmlTextWriter writer) { }
    }

    /// <summary>A row of Tab children that selects the PageView of the MultiPage named by TargetID.</summary>
    [ParseChildren(false), PersistChildren(true), ControlBuilder(typeof(ChildControlBuilder))]
    public class TabStrip : WebControl, IPostBackDataHandler
    {
        const string Script =
            "<style>a.iewc-tab{display:inline-block;padding:3px 10px;margin-right:2px;border:1px solid #888;border-bottom:0;" +
            "background:#e4e4e4;color:#000;text-decoration:none}a.iewc-sel{background:#fff;font-weight:bold}a.iewc-dis{color:#999;cursor:default}</style>\n" +
            "<script type=\"text/javascript\">function iewcTab(s,i,m){var e,k,n,t=document.getElementById(s+'_tab'+i);" +
            "if(!t||t.getAttribute('data-disabled'))return false;" +
            "for(k=0;(e=document.getElementById(s+'_tab'+k));k++)e.className='iewc-tab'+(k==i?' iewc-sel':'')+(e.getAttribute('data-disabled')?' iewc-dis':'');" +
            "document.getElementById(s).getElementsByTagName('input')[0].value=i;" +
            "var p=m&&document.getElementById(m);if(p)for(k=0,n=0;k<p.children.length;k++){e=p.children[k];" +
            "if(e.getAttribute('data-pageview')!=null){e.style.display=(n==i?'':'none');n++;}}return false;}</script>\n";

        public int SelectedIndex
        {
            get { object o = ViewState["SelectedIndex"]; return o == null ? 0 : (int)o; }
            set { ViewState["SelectedIndex"] = value; }
        }

        /// <summary>ID of the MultiPage this strip drives (looked up in the same naming container).</summary>
        public string TargetID
        {
            get { return (string)ViewState["TargetID"] ?? ""; }
            set { ViewState["TargetID"] = value; }
        }

        public IList<Tab> Tabs
        {
            get { var l = new List<Tab>(); foreach (Control c in Controls) if (c is Tab) l.Add((Tab)c); return l; }
        }

        protected override HtmlTextWriterTag TagKey { get { return HtmlTextWriterTag.Div; } }

        MultiPage Target
        {
            get
            {
                if (TargetID.Length == 0) return null;
                Control c = NamingContainer != null ? NamingContainer.FindControl(TargetID) : null;
                if (c == null && Page != null) c = Page.FindControl(TargetID);
                return c as MultiPage;
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            MultiPage mp = Target;
            if (mp != null) mp.SelectedIndex = SelectedIndex;
        }

        protected override void RenderContents(HtmlTextWriter w)
        {
            HttpContext ctx = Context;
            if (ctx == null || ctx.Items["iewc.tabjs"] == null)
            {
                if (ctx != null) ctx.Items["iewc.tabjs"] = true;
                w.Write(Script);
            }
            w.Write("<input type=\"hidden\" name=\"{0}\" value=\"{1}\" />", Enc(UniqueID), SelectedIndex);
            MultiPage mp = Target;
            string js = "return iewcTab('" + HttpUtility.JavaScriptStringEncode(ClientID) + "',{0},'" +
                        HttpUtility.JavaScriptStringEncode(mp == null ? "" : mp.ClientID) + "');";
            IList<Tab> tabs = Tabs;
            for (int i = 0; i < tabs.Count; i++)
            {
                Tab t = tabs[i];
                string cls = "iewc-tab" + (i == SelectedIndex ? " iewc-sel" : "") + (t.Enabled ? "" : " iewc-dis");
                w.Write("<a href=\"#\" id=\"{0}_tab{1}\" class=\"{2}\"{3} onclick=\"{4}\">{5}</a>",
                    Enc(ClientID), i, cls, t.Enabled ? "" : " data-disabled=\"true\"",
                    Enc(string.Format(js, i)), HttpUtility.HtmlEncode(t.Text));
            }
        }

        static string Enc(string s) { return HttpUtility.HtmlAttributeEncode(s); }

        public virtual bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            int i;
            IList<Tab> tabs = Tabs;
            if (int.TryParse(postCollection[postDataKey], out i) && i >= 0 && i < tabs.Count && tabs[i].Enabled && i != SelectedIndex)
            {
                SelectedIndex = i;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Empty in this stub, so nothing is raised when the selected tab changes. The library's
        /// TabStrip raises its SelectedIndexChange event here.
        /// </summary>
        public virtual void RaisePostDataChangedEvent()
        {
        }
    }

    /// <summary>Holds PageView children; all are rendered, the unselected ones with display:none.</summary>
    [ParseChildren(false), PersistChildren(true), ControlBuilder(typeof(ChildControlBuilder))]
    public class MultiPage : WebControl
    {
        public int SelectedIndex
        {
            get { object o = ViewState["SelectedIndex"]; return o == null ? 0 : (int)o; }
            set { ViewState["SelectedIndex"] = value; }
        }

        protected override HtmlTextWriterTag TagKey { get { return HtmlTextWriterTag.Div; } }

        protected override void RenderContents(HtmlTextWriter w)
        {
            int n = 0;
            foreach (Control c in Controls)
            {
                PageView pv = c as PageView;
                if (pv == null) continue;
                pv.Style.Remove("display");
                if (n++ != SelectedIndex) pv.Style["display"] = "none";
            }
            base.RenderContents(w);
        }
    }

    /// <summary>One page of a MultiPage; may hold any markup and server controls.</summary>
    [ParseChildren(false), PersistChildren(true)]
    public class PageView : WebControl
    {
        protected override HtmlTextWriterTag TagKey { get { return HtmlTextWriterTag.Div; } }

        protected override void AddAttributesToRender(HtmlTextWriter w)
        {
            base.AddAttributesToRender(w);
            w.AddAttribute("data-pageview", "");
        }
    }
}
