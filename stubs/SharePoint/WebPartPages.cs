// Stand-in for SharePoint's side of a web part page, which SharePoint itself would give: the page's web part
// manager, which keeps the web parts' [Personalizable] properties, and the tool pane that edits a web part.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>
    /// Keeps the personalizable properties of the page's web parts in the file that web.config names (appSettings
    /// "PersonalizationFile"): applies them before the parts load, and at the end of a request saves those of the
    /// parts marked dirty that differ from the values of the part's tag.
    /// </summary>
    public class SPWebPartManager : WebPartManager
    {
        private readonly Dictionary<WebPart, Dictionary<string, string>> declared = new Dictionary<WebPart, Dictionary<string, string>>();
        private string file;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            file = Page.Server.MapPath(ConfigurationManager.AppSettings["PersonalizationFile"]);
            XElement saved = ReadFile();
            foreach (WebPart part in WebParts(Page))
            {
                declared[part] = Values(part);
                PropertyDescriptorCollection properties = Personalizable(part);
                foreach (XElement property in Saved(saved, part).Elements("Property"))
                {
                    PropertyDescriptor p = properties[(string)property.Attribute("Name")];
                    p.SetValue(part, p.Converter.ConvertFromInvariantString(property.Value));
                }
            }
        }

        protected override void OnUnload(EventArgs e)
        {
            if (DirtyParts.Count > 0)
            {
                XElement saved = ReadFile();
                foreach (WebPart part in DirtyParts)
                {
                    Saved(saved, part).Remove();
                    saved.Add(new XElement("Part", new XAttribute("ID", part.ID),
                        Values(part).Where(v => declared[part][v.Key] != v.Value)
                            .Select(v => new XElement("Property", new XAttribute("Name", v.Key), v.Value))));
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                saved.Save(file);
            }
            base.OnUnload(e);
        }

        private XElement ReadFile()
        {
            return File.Exists(file) ? XElement.Load(file) : new XElement("Personalization");
        }

        private static IEnumerable<XElement> Saved(XElement saved, WebPart part)
        {
            return saved.Elements("Part").Where(p => (string)p.Attribute("ID") == part.ID);
        }

        private static IEnumerable<WebPart> WebParts(Control control)
        {
            foreach (Control child in control.Controls)
            {
                if (child is WebPart)
                    yield return (WebPart)child;
                foreach (WebPart part in WebParts(child))
                    yield return part;
            }
        }

        private static PropertyDescriptorCollection Personalizable(WebPart part)
        {
            return new PropertyDescriptorCollection(TypeDescriptor.GetProperties(part).Cast<PropertyDescriptor>()
                .Where(p => ((PersonalizableAttribute)p.Attributes[typeof(PersonalizableAttribute)]).IsPersonalizable).ToArray());
        }

        private static Dictionary<string, string> Values(WebPart part)
        {
            return Personalizable(part).Cast<PropertyDescriptor>()
                .ToDictionary(p => p.Name, p => p.Converter.ConvertToInvariantString(p.GetValue(part)));
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// The tool pane, open on a page requested with ToolPaneView=2: holds the editor parts of the web part named by
    /// WebPartID, syncs them when it opens, applies them on OK and has the part's settings saved; OK and Cancel close it.
    /// </summary>
    public class ToolPane : Panel
    {
        public string WebPartID { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (Page.Request.QueryString["ToolPaneView"] != "2")
                return;
            WebPart part = (WebPart)NamingContainer.FindControl(WebPartID);
            foreach (EditorPart editor in ((IWebEditable)part).CreateEditorParts())
            {
                editor.WebPartToEdit = part;
                Controls.Add(new LiteralControl("<h3>" + editor.Title + "</h3>"));
                Controls.Add(editor);
            }
            Button ok = new Button { ID = ID + "OK", Text = "OK" };
            ok.Click += delegate
            {
                foreach (EditorPart editor in Controls.OfType<EditorPart>())
                    editor.ApplyChanges();
                WebPartManager.GetCurrentWebPartManager(Page).SetPersonalizationDirty(part);
                Close();
            };
            Button cancel = new Button { ID = ID + "Cancel", Text = "Cancel" };
            cancel.Click += delegate { Close(); };
            Controls.Add(ok);
            Controls.Add(cancel);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!Page.IsPostBack)
                foreach (EditorPart editor in Controls.OfType<EditorPart>())
                    editor.SyncChanges();
        }

        private void Close()
        {
            Page.Response.Redirect(Page.Request.Path, false);
        }
    }
}
