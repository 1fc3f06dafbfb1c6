/*
 * Editor part that shows and changes the settings of a BaseList web part. It offers dropdowns of
 * the current web's lists, of the chosen list's views and of its field titles, a Field/Template
 * choice, and template text boxes. SyncChanges copies the web part's stored values into these
 * controls and ApplyChanges writes them back. Picking another list posts back and reloads the
 * field and view dropdowns from that list.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Collections;
using Microsoft.SharePoint;

namespace GALVEVIK.SPS.JQueryLists
{
    public class ConnectionEditor : EditorPart
    {
        /// <summary>
        /// The controls are created along with the editor, so the event handlers and the sync code
        /// can reach them. CreateChildControls adds each one to the control tree.
        /// </summary>
        protected DropDownList ddlList = new DropDownList();
        protected DropDownList ddlViews = new DropDownList();
        protected DropDownList ddlGroupField = new DropDownList();
        protected RadioButtonList rblContentType = new RadioButtonList();
        protected DropDownList ddlContentField = new DropDownList();
        protected TextBox txtContentTemplate = new TextBox();
        protected TextBox txtGroupTemplate = new TextBox();

        /// <summary>
        /// The list dropdown is filled first because LoadViews and LoadFields read its selected
        /// value. The order of creation is also the order in which the controls render.
        /// </summary>
        protected override void CreateChildControls()
        {
            this.Controls.Add(new LiteralControl("<span style=\"color: #000000;\">© 2011</span> <a href=\"http://www.vendor.example/\">GALVEVIK</a><br>Version 1.1.0<br>&nbsp;<br>"));
            CreateTitle("List Name", "");
            CreateListDDL();
            CreateSpacer();

            CreateTitle("View Name", "");
            CreateViewDDL();
            CreateSpacer();

            CreateTitle("Grouping Field", "");
            CreateGroupFieldDDL();
            CreateSpacer();
            
            CreateTitle("Grouping Template", "");
            CreateGroupTemplateTXT();
            CreateSpacer();

            // The description becomes the tooltip of the heading through CreateTitle.
            CreateTitle("Content Type", "Choose a Field from your List as Content or create a Content Template. You can use [Row.Index] or [Row.FieldTitle] in your Template (e.g. \"&lt;a href=\"[Row.Link]\"&gt;[Row.0]&lt;/a&gt;\").");
            CreateContentTypeRBL();
            CreateContentFieldDDL();
            CreateContentTXT();
            CreateSpacer();
        }

        protected void CreateContentTypeRBL()
        {
            // ApplyChanges turns these values ("0" and "1") into a ContentType with
            // Convert.ToInt32 and a cast. SyncChanges pairs item 0 with ContentType.ListField.
            rblContentType.Items.Add(new ListItem("Field", "0"));
            rblContentType.Items.Add(new ListItem("Template", "1"));
            rblContentType.RepeatDirection = RepeatDirection.Horizontal;
            rblContentType.Items[0].Selected = true;
            rblContentType.AutoPostBack = true;
            rblContentType.SelectedIndexChanged += new EventHandler(rblContentType_SelectedIndexChanged);
            this.Controls.Add(rblContentType);
        }

        protected void CreateContentFieldDDL()
        {
            LoadFields(ddlContentField);
            this.Controls.Add(ddlContentField);
        }

        protected void CreateContentTXT()
        {
            txtContentTemplate.Width = Unit.Parse("200px");
            // The template box starts hidden because "Field" is the default choice.
            txtContentTemplate.Visible = false;
            txtContentTemplate.TextMode = TextBoxMode.MultiLine;
            txtContentTemplate.Height = Unit.Parse("150px");
            this.Controls.Add(txtContentTemplate);
        }

         protected void CreateGroupTemplateTXT()
        {
            txtGroupTemplate.Width = Unit.Parse("200px");
            txtGroupTemplate.TextMode = TextBoxMode.MultiLine;
            txtGroupTemplate.Height = Unit.Parse("150px");
            this.Controls.Add(txtGroupTemplate);
        }

        protected void CreateGroupFieldDDL()
        {
            this.Controls.Add(ddlGroupField);
            
            LoadFields(ddlGroupField);
        }

        /// <summary>
        /// Fills the dropdown with the distinct field titles of the selected list, sorted, or of
        /// the first list in the web when none is selected. Item values equal their titles, so the
        /// title is what the web part stores and later looks up.
        /// </summary>
        protected void LoadFields(DropDownList ddl)
        {
            ddl.Items.Clear();
            string listname = ddlList.SelectedValue;
            if (string.IsNullOrEmpty(listname))
            {
                listname = SPContext.Current.Web.Lists[0].Title;
            }

            SPList sp = SPContext.Current.Web.Lists[listname];
            if (sp != null)
            {
                SortedList l = new SortedList();
                foreach (SPField field in sp.Fields)
                {
                    // SortedList.Add throws on a duplicate key, and several fields can share a
                    // title, so each title is checked first.
                    if (l[field.Title] == null)
                    {
                        l.Add(field.Title, field.Title);
                    }
                }
                foreach (Object o in l.Keys)
                {
                    ddl.Items.Add(new ListItem(o.ToString()));
                }
            }
        }

        protected void CreateListDDL()
        {
            foreach (SPList sp in SPContext.Current.Web.Lists)
            {
                // Items are list titles, which matches BaseList's lookup of lists by title.
                ddlList.Items.Add(new ListItem(sp.Title));
            }

            ddlList.AutoPostBack = true;
            ddlList.SelectedIndexChanged += new EventHandler(ddlList_SelectedIndexChanged);
            this.Controls.Add(ddlList);
        }

        protected void CreateViewDDL()
        {
            LoadViews();
            this.Controls.Add(ddlViews);
        }

        protected void LoadViews()
        {
            ddlViews.Items.Clear();
            // The empty value stands for "no view", and BaseList then reads all items. Views with
            // an empty title are skipped because BaseList looks views up by title.
            ddlViews.Items.Add(new ListItem("No View selected",""));

            if (ddlList.SelectedValue != null)
            {
                SPList sp = SPContext.Current.Web.Lists[ddlList.SelectedValue];
                foreach (SPView v in sp.Views)
                {
                    if (!string.IsNullOrEmpty(v.Title))
                    {
                        ddlViews.Items.Add(new ListItem(v.Title));
                    }
                }
            }
        }

        protected void CreateTitle(string Title, string Description)
        {
            string style = "<span style=\"color: #000000;\"";
            if (!string.IsNullOrEmpty(Description))
                style += " title=\"" + Description.Replace("\"", "&quot;") + "\"";
            style += ">" + Title + ":</span><br>";
            this.Controls.Add(new LiteralControl(style));
        }


        protected void CreateSpacer()
        {
            this.Controls.Add(new LiteralControl("<br>&nbsp;<br>"));
        }

        /// <summary>
        /// The fields and views depend on the chosen list, so all three dependent dropdowns are
        /// reloaded.
        /// </summary>
        protected void ddlList_SelectedIndexChanged(Object sender, EventArgs e)
        {
            LoadFields(ddlGroupField);
            LoadFields(ddlContentField);
            LoadViews();
        }

        protected void rblContentType_SelectedIndexChanged(Object sender, EventArgs e)
        {
            if (rblContentType.SelectedValue == "0")
            {
                ddlContentField.Visible = true;
                txtContentTemplate.Visible = false;
            }
            else
            {
                ddlContentField.Visible = false;
                txtContentTemplate.Visible = true;
            }

        }

        /// <summary>
        /// Copies every control value into the edited part and always returns true. The cast means
        /// the editor only works for parts derived from BaseList.
        /// </summary>
        public override bool ApplyChanges()
        {
            this.EnsureChildControls();

            if (WebPartToEdit != null)
            {
                BaseList wp = (BaseList)WebPartToEdit;

                wp.ListName = ddlList.SelectedValue;
                wp.GroupField = ddlGroupField.SelectedValue;
                wp.ContentType = (ContentType)Convert.ToInt32(rblContentType.SelectedValue);
                wp.ContentField = ddlContentField.SelectedValue;
                wp.ContentTemplate = txtContentTemplate.Text;
                wp.GroupTemplate = txtGroupTemplate.Text;
                wp.ViewName = ddlViews.SelectedValue;
            }
            return true;

        }

        /// <summary>
        /// Selects the saved list first, then reloads the fields and views from that list before
        /// selecting the saved values. The flags make sure at most one item is selected in each
        /// dropdown, since a DropDownList with several selected items fails to render.
        /// </summary>
        public override void SyncChanges()
        {

            this.EnsureChildControls();

            if (WebPartToEdit != null)
            {
                BaseList wp = (BaseList)WebPartToEdit;

                bool syncListName = true;
                foreach (ListItem item in ddlList.Items)
                {
                    if (item.Value == wp.ListName && syncListName)
                    {
                        item.Selected = true;
                        syncListName = false;
                    }else
                    {
                        item.Selected = false;
                    }
                }



                bool syncGroupField = true;
                LoadFields(ddlGroupField);
                foreach (ListItem item in ddlGroupField.Items)
                {
                    if (item.Value == wp.GroupField && syncGroupField)
                    {
                        item.Selected = true;
                        syncGroupField = false;
                    }else
                    {
                        item.Selected = false;
                    }
                }

                if (wp.ContentType == ContentType.ListField)
                {
                    rblContentType.Items[0].Selected = true;
                    rblContentType.Items[1].Selected = false;
                    ddlContentField.Visible = true;
                    txtContentTemplate.Visible = false;
                }
                else
                {
                    rblContentType.Items[0].Selected = false;
                    rblContentType.Items[1].Selected = true;
                    ddlContentField.Visible = false;
                    txtContentTemplate.Visible = true;
                }

                bool syncContentField = true;
                LoadFields(ddlContentField);
                foreach (ListItem item in ddlContentField.Items)
                {
                    if (item.Value == wp.ContentField && syncContentField)
                    {
                        item.Selected = true;
                        syncContentField = false;
                    }else
                    {
                        item.Selected = false;
                    }
                }

                txtContentTemplate.Text = wp.ContentTemplate;

                if (string.IsNullOrEmpty(wp.GroupTemplate))
                {
                    // An empty group template is shown as "[WebPart.Group]". Saving it unchanged
                    // stores a template that GetTemplate fills with the GroupField value.
                    txtGroupTemplate.Text = "[WebPart.Group]";
                }else
                {
                    txtGroupTemplate.Text = wp.GroupTemplate;
                }

                LoadViews();
                foreach (ListItem item in ddlViews.Items)
                {
                    if (item.Value == wp.ViewName)
                    {
                        item.Selected = true;
                    }
                    else
                    {
                        item.Selected = false;
                    }
                }
            }
        }

    }
}
