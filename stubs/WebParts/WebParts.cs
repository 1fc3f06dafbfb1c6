// Stand-in for the Web Parts types of System.Web that Mono's System.Web holds only as a skeleton (no web part
// manager, no IWebEditable, no way to set an editor part's WebPartToEdit). Compiled into TabsList.dll, where these
// types take the place of System.Web's; the attributes and enums stay System.Web's. Only what TabsList calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Web.UI.WebControls.WebParts
{
    public class Part : Panel, INamingContainer
    {
        public virtual string Title { get; set; }
    }

    public interface IWebEditable
    {
        EditorPartCollection CreateEditorParts();
        object WebBrowsableObject { get; }
    }

    public class WebPart : Part, IWebEditable
    {
        public WebPartExportMode ExportMode { get; set; }

        public virtual EditorPartCollection CreateEditorParts()
        {
            return new EditorPartCollection(new List<EditorPart>());
        }

        public virtual object WebBrowsableObject
        {
            get { return this; }
        }

        /// <summary>Has the page's web part manager save this part's personalizable properties.</summary>
        protected void SetPersonalizationDirty()
        {
            WebPartManager.GetCurrentWebPartManager(Page).SetPersonalizationDirty(this);
        }
    }

    public abstract class EditorPart : Part
    {
        /// <summary>The web part being edited, set by the tool pane that holds this editor.</summary>
        public WebPart WebPartToEdit { get; internal set; }

        public abstract bool ApplyChanges();

        public abstract void SyncChanges();
    }

    public class EditorPartCollection : ReadOnlyCollection<EditorPart>
    {
        public EditorPartCollection(IList<EditorPart> editorParts) : base(editorParts) { }
    }

    public class WebPartManager : Control
    {
        protected readonly List<WebPart> DirtyParts = new List<WebPart>();

        /// <summary>The page's web part manager, or null on a page that has none.</summary>
        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
        }

        internal void SetPersonalizationDirty(WebPart part)
        {
            if (!DirtyParts.Contains(part))
                DirtyParts.Add(part);
        }
    }
}
