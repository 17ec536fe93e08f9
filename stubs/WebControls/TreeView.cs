// Small stand-in for the old Internet Explorer WebControls library (Microsoft.Web.UI.WebControls):
// a TreeView fed an XML TreeNodeSrc, covering only what WebDedip's pages use.
// Renders nested <ul>/<li> with one <a class="treenode" data-nodedata="..."> per TREENODE, always expanded.
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

namespace Microsoft.Web.UI.WebControls
{
    public class TreeView : WebControl
    {
        XmlDocument doc;

        /// <summary>An XML string (&lt;TREENODES&gt;&lt;TREENODE TEXT=.. NAVIGATEURL=.. NODEDATA=.. ImageUrl=.. DefaultStyle=..&gt;)
        /// or an app-relative path of such an XML file. Kept in view state, so postbacks re-render the tree.</summary>
        public string TreeNodeSrc
        {
            get { return (string)ViewState["TreeNodeSrc"] ?? ""; }
            set { ViewState["TreeNodeSrc"] = value; doc = null; }
        }

        /// <summary>Name of a client function called as fn('NODEDATA','TEXT') when a node without NAVIGATEURL is clicked.</summary>
        public string ClientNodeClick
        {
            get { return (string)ViewState["ClientNodeClick"] ?? ""; }
            set { ViewState["ClientNodeClick"] = value; }
        }

        public override void DataBind()
        {
            base.DataBind();
            doc = Parse();
        }

        XmlDocument Parse()
        {
            string s = TreeNodeSrc.Trim();
            if (s.Length == 0) return null;
            var d = new XmlDocument { XmlResolver = null };
            if (s.StartsWith("<")) d.LoadXml(s); else d.Load(Page.MapPath(s));
            return d;
        }

        protected override HtmlTextWriterTag TagKey { get { return HtmlTextWriterTag.Div; } }

        protected override void RenderContents(HtmlTextWriter w)
        {
            XmlDocument d = doc ?? Parse();
            if (d != null && d.DocumentElement != null) RenderNodes(w, d.DocumentElement);
        }

        void RenderNodes(HtmlTextWriter w, XmlNode parent)
        {
            bool open = false;
            foreach (XmlNode n in parent.ChildNodes)
            {
                if (n.NodeType != XmlNodeType.Element || !string.Equals(n.Name, "TREENODE", StringComparison.OrdinalIgnoreCase)) continue;
                if (!open) { w.Write("<ul>"); open = true; }
                string text = Attr(n, "TEXT") ?? "", data = Attr(n, "NODEDATA") ?? "", nav = Attr(n, "NAVIGATEURL"),
                       img = Attr(n, "ImageUrl"), style = Attr(n, "DefaultStyle");
                var a = new StringBuilder("<li><a class=\"treenode\" data-nodedata=\"").Append(Enc(data)).Append('"');
                if (!string.IsNullOrEmpty(nav))
                    a.Append(" href=\"").Append(Enc(nav)).Append('"');
                else
                {
                    string fn = ClientNodeClick.Trim(), click = "return false;";
                    if (fn.Length > 0)
                        click = fn + "('" + HttpUtility.JavaScriptStringEncode(data) + "','" + HttpUtility.JavaScriptStringEncode(text) + "');" + click;
                    a.Append(" href=\"#\" onclick=\"").Append(Enc(click)).Append('"');
                }
                if (!string.IsNullOrEmpty(style)) a.Append(" style=\"").Append(Enc(style)).Append('"');
                a.Append('>');
                if (!string.IsNullOrEmpty(img))
                    a.Append("<img src=\"").Append(Enc(img.StartsWith("~") ? ResolveClientUrl(img) : img)).Append("\" alt=\"\" style=\"border:0;vertical-align:middle\" /> ");
                a.Append(HttpUtility.HtmlEncode(text)).Append("</a>");
                w.Write(a.ToString());
                RenderNodes(w, n);
                w.Write("</li>");
            }
            if (open) w.Write("</ul>");
        }

        static string Attr(XmlNode n, string name)
        {
            foreach (XmlAttribute a in n.Attributes)
                if (string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) return a.Value;
            return null;
        }

        static string Enc(string s) { return HttpUtility.HtmlAttributeEncode(s); }
    }
}
