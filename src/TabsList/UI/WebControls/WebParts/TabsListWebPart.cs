/*
 * Renders a web part that shows grouped list data as jQuery UI tabs. OnLoad calls
 * EnsureChildControls, which runs CreateChildControls once; that step adds the stylesheet and
 * scripts and fills in default property values. Render then either shows an error or runs
 * RenderTabs. RenderTabs checks the licence before CreateList writes the tab markup. The _error
 * flag is shared by every stage: an exception in loading or in creating the controls sets it
 * through HandleException, and later stages then skip their work and show only the exception
 * message.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Collections;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Web.UI.WebControls;
using System.Collections.Generic;

namespace TabsList.UI.WebControls.WebParts
{
    [Guid("0709088e-d124-41cf-81e8-8b0145e025be")]
    public class TabsListWebPart : GALVEVIK.SPS.JQueryLists.BaseList, IWebEditable
    {
        /// <summary>
        /// A value of 0 counts as unset, and CreateControl replaces it with 11 before the font size
        /// reaches the rendered style attribute.
        /// </summary>
        private int _TitleFontSize;
        [Category("Tabs List Style")]
        [WebDescription("The Font Size of a Title")]
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(true)]
        [WebDisplayName("Title Font Size")]
        public int TitleFontSize
        {
            get { return _TitleFontSize; }
            set { _TitleFontSize = value; }
        }

        private bool _TitleBold;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(true)]
        [WebDisplayName("Title Bold")]
        [Category("Tabs List Style")]
        [WebDescription("Whether the Title is Bold")]
        public bool TitleBold
        {
            get { return _TitleBold; }
            set { _TitleBold = value; }
        }

        /// <summary>
        /// When this is true, the bundled jquery.min.js is not registered, but jQuery UI still is,
        /// so the page must already load jQuery before the tabs script runs.
        /// </summary>
        private bool _JQueryAvailable;
        [WebDescription("Select in case a JQuery already exists on your page")]
        [WebDisplayName("Use existing JQuery")]
        [Category("Tabs List Style")]
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(true)]
        public bool JQueryAvailable
        {
            get { return _JQueryAvailable; }
            set { _JQueryAvailable = value; }
        }

        /// <summary>
        /// Once this is true, OnLoad and CreateChildControls do nothing, and Render outputs only
        /// the Controls collection, which HandleException left holding the exception message.
        /// </summary>
        private bool _error = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="TabsListWebPart"/> class.
        /// </summary>
        public TabsListWebPart()
        {
            this.ExportMode = WebPartExportMode.All;
        }

        /// <summary>
        /// Create the child controls.
        /// </summary>
        protected override void CreateChildControls()
        {
            if (!_error)
            {
                try
                {
                    CreateControl();
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
        }

        /// <summary>
        /// Create content controls
        /// </summary>
        protected void CreateControl()
        {
            // Page.Header must not be null here, which requires a server-side head element; the
            // link points at the embedded TabsList.css resource.
            this.Page.Header.Controls.Add(new LiteralControl("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "TabsList.TabsList.css") + "\"/>"));
            if (JQueryAvailable == false)
            {
                // The "JQuery" key means the include is emitted only once per page, even when
                // several instances of this web part are present.
                this.Page.ClientScript.RegisterClientScriptInclude("JQuery", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "TabsList.jquery.min.js"));
            }
            this.Page.ClientScript.RegisterClientScriptInclude("GALVEVIKTabsListJQueryUI", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "TabsList.jquery-ui.min.js"));
            // The title falls back to ListName only when ListName is set and no title has been
            // given.
            if (ListName != null && String.IsNullOrEmpty(this.Title))
            {
                this.Title = ListName;
            }
            if (TitleFontSize == 0)
            {
                TitleFontSize = 11;
            }
            if (String.IsNullOrEmpty(GroupTemplate))
            {
                GroupTemplate = "[WebPart.Group]";
            }
        }

        /// <summary>
        /// Render this Web Part to the output parameter specified.
        /// </summary>
        /// <param name="writer">The HTML writer to write out to</param>
        protected override void Render(HtmlTextWriter writer)
        {
            // Rendering goes straight to the contents, and the default web part rendering is not
            // used.
            if (_error)
                base.RenderContents(writer);
            else
                RenderTabs(writer);
        }

        /// <summary>
        /// Render the content of this Web Part
        /// </summary>
        /// <param name="writer">The HTML writer to write out to</param>
        protected void RenderTabs(HtmlTextWriter writer)
        {
            Literal literal = new Literal();
            // Both licence calls must succeed before the list is drawn. If either fails, the err
            // text goes into a Literal that base.RenderContents writes out at the end of this
            // method.
            if (initLicence())
            {
                if (validateLicence())
                {
                    CreateList(writer);
                }
                else
                {
                    literal.Text = err;
                    this.Controls.Add(literal);
                }
            }
            else
            {
                literal.Text = err;
                this.Controls.Add(literal);
            }
            // This runs on every branch, so any child controls render after the tabs container
            // that CreateList wrote.
            base.RenderContents(writer);
        }

        /// <summary>
        /// Create and Render the Tabs List
        /// </summary>
        /// <param name="writer">The HTML writer to write out to</param>
        protected void CreateList(HtmlTextWriter writer)
        {
            writer.WriteLine("<script language=\"javascript\">");
            writer.WriteLine("$(document).ready(function () {");
            // The container id is built from ClientID, so several tab sets on the same page bind
            // to their own elements.
            writer.WriteLine("    $(\"#" + this.ClientID + "_Tabs\").tabs();");
            writer.WriteLine("});");
            writer.WriteLine("</script>");
            writer.WriteLine("<div id=\"" + this.ClientID + "_Tabs\" style=\"border-width: 0px;\" class=\"TabsContainer\">");
            // The tab loop and the panel loop both walk the SortedList keys in the same sorted
            // order, and each restarts the counter at 1, so the nth link matches the nth panel.
            // For example, keys "A" and "B" produce hrefs #id_1 and #id_2 and panel ids id_1 and
            // id_2.
            SortedList theList = GetHashTableFromList();
            if (theList == null)
            {
                // The outer container div is still closed after this call, because the closing tag
                // is written after both branches.
                CreateNoListFound();
            }
            else
            {
                int count = 1;
                writer.WriteLine("<ul style=\"border-width: 0px;\">");
                foreach (object key in theList.Keys)
                {
                    string strKey = key.ToString();
                    if (TitleBold)
                    {
                        strKey = "<b>" + strKey + "</b>";
                    }
                    // The key text is written without encoding, and it is wrapped in a b element
                    // when TitleBold is set.
                    writer.WriteLine("<li><a class=\"ms-quicklaunch TABLE.ms-navheader TD\" href=\"#" + this.ClientID + "_" + count + "\" style=\"font-size: " + TitleFontSize + "px;\"><span>" + strKey + "</span></a></li>");
                    count++;
                }
                writer.WriteLine("</ul>");
                count = 1;
                foreach (object key in theList.Keys)
                {
                    // Each value must be an ArrayList of strings; the cast, or the string loop
                    // below, throws if it is not.
                    ArrayList itemsList = (ArrayList)theList[key];

                    writer.WriteLine("<div id=\"" + this.ClientID + "_" + count + "\" class=\"TabsListContent\">");
                    foreach (string item in itemsList)
                        writer.WriteLine("<p class=\"TabsListP\">" + item + "</p>");
                    writer.WriteLine("</div>");
                    count++;
                }
            }
            writer.WriteLine("</div>");
        }

        /// <summary>
        /// Raises the <see cref="E:System.Web.UI.Control.Load"/> event.
        /// </summary>
        /// <param name="e">
        /// The <see cref="T:System.EventArgs"/> object that contains the event data.
        /// </param>
        protected override void OnLoad(EventArgs e)
        {
            if (!_error)
            {
                try
                {
                    // EnsureChildControls after base.OnLoad makes CreateChildControls, with its
                    // script registration, run during load rather than at render time.
                    base.OnLoad(e);

                    //
                    // Ensure that your control(s) have been instantiated
                    // before performing any action
                    //

                    this.EnsureChildControls();
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
        }

        /// <summary>
        /// Handles any unexpected exceptions that may have occurred
        /// </summary>
        private void HandleException(Exception ex)
        {
            // Clearing the controls drops anything built so far, so only the message is rendered
            // and the flag stops later stages from repeating the failed work.
            _error = true;
            this.Controls.Clear();
            this.Controls.Add(new LiteralControl(ex.Message));
        }




        /// <summary>
        /// This is the IWebEditable member; the editor part collection it returns holds a single
        /// TabsConnectionEditor.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            List<EditorPart> editors = new List<EditorPart>();
            editors.Add(new TabsConnectionEditor());
            return new EditorPartCollection(editors);
        }
    }
}
