/*
 * Reads items from a SharePoint list in the current web and groups them for display by the derived
 * web parts. GetHashTableFromList walks the list's items, or only a chosen view's items, and
 * builds a group key and a content string for each one. Each key and string comes either from a
 * single field or from a template that GetTemplate fills in. GetItemFieldValue turns each field
 * value into display text and HTML-encodes it. The settings are shared personalizable properties
 * written by the connection editor. A licensing section records an install date, checks a key or
 * trial period, and adds any messages to the err field.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Configuration;
using System.Web.UI.WebControls;

namespace GALVEVIK.SPS.JQueryLists
{
    public class BaseList : System.Web.UI.WebControls.WebParts.WebPart
    {

        #region properties
        /// <summary>
        /// Title of the list to read in the current web. GetHashTableFromList uses "Documents" when
        /// this is empty. The properties in this region are hidden from the standard tool pane and
        /// are set through the connection editor.
        /// </summary>
        private string _ListName = null;

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string ListName
        {
            get { return _ListName; }
            set { _ListName = value; }
        }

        /// <summary>
        /// Title of a view on the list. When set, only that view's items are grouped; when empty,
        /// all items of the list are used.
        /// </summary>
        private string _ViewName = null;

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string ViewName
        {
            get { return _ViewName; }
            set { _ViewName = value; }
        }

        /// <summary>
        /// Field title or numeric field index whose value becomes the group key when no
        /// GroupTemplate is set; it is also the value substituted for [WebPart.Group] in templates.
        /// </summary>
        private string _GroupField = null;

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string GroupField
        {
            get { return _GroupField; }
            set { _GroupField = value; }
        }

        /// <summary>
        /// When non-empty, this template replaces GroupField as the source of each item's group
        /// key.
        /// </summary>
        private string _GroupTemplate = null;

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string GroupTemplate
        {
            get { return _GroupTemplate; }
            set { _GroupTemplate = value; }
        }

        /// <summary>
        /// Selects whether each item's content comes from ContentField (ContentType.ListField) or
        /// from ContentTemplate.
        /// </summary>
        private ContentType _ContentType;

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public ContentType ContentType
        {
            get { return _ContentType; }
            set { _ContentType = value; }
        }

        private string _ContentField = null;

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string ContentField
        {
            get { return _ContentField; }
            set { _ContentField = value; }
        }

        private string _ContentTemplate = null;

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string ContentTemplate
        {
            get { return _ContentTemplate; }
            set { _ContentTemplate = value; }
        }
        #endregion

        #region Helper Funcionts
        /// <summary>
        /// Collects licensing messages as HTML fragments, each starting with "&lt;br /&gt;";
        /// initLicence and validateLicence append to it and nothing in this class clears it.
        /// </summary>
        protected string err = "";

        /// <summary>
        /// Returns a SortedList whose keys are group keys and whose values are ArrayLists of
        /// content strings, added in the order the items are enumerated. Items with equal keys
        /// share one ArrayList. Any exception, including a failed list or view lookup, makes the
        /// whole result null.
        /// </summary>
        protected SortedList GetHashTableFromList()
        {
            if (string.IsNullOrEmpty(ListName))
                ListName = "Documents";

            if (!string.IsNullOrEmpty(ListName))
            {
                try
                {
                    // The list is looked up by title in SPContext.Current.Web.
                    SPList sp = GetLists()[ListName];
                    SPListItemCollection mySPItems = sp.Items;
                    if (!string.IsNullOrEmpty(ViewName))
                        mySPItems = sp.GetItems(sp.Views[ViewName]);

                    SortedList myHashTable = new SortedList();
                    foreach (SPListItem spItem in mySPItems)
                    {
                        // Each enumerated row is read again from the list by its UniqueId, so that
                        // field lookups below go through the list's own item rather than the row
                        // returned by the view query.
                        SPListItem item = sp.Items[spItem.UniqueId];
                        string GroupByField = GroupField;
                        string GroupKey = "";

                        // Without a group template, an unset GroupField or an empty value on this
                        // item falls back to "0", the field at index 0. For example, with
                        // GroupField "Status" and no Status on an item, that item is grouped under
                        // the value of field 0.
                        if (string.IsNullOrEmpty(GroupTemplate))
                        {
                            if (string.IsNullOrEmpty(GroupByField))
                                GroupByField = "0";
                            else if (item[GroupField]==null)
                                GroupByField = "0";
                            GroupKey = GetItemFieldValue(sp, item, GroupByField);
                        }
                        else
                        {
                            GroupKey = GetTemplate(GroupTemplate, item, sp);
                        }

                        string ContentValue = "";
                        if (this.ContentType == ContentType.ListField)
                        {
                            ContentValue = GetItemFieldValue(sp, item, ContentField);
                        }
                        else
                        {
                            ContentValue = GetTemplate(ContentTemplate, item, sp);
                        }

                        // The SortedList indexer returns null for a missing key, so the first item
                        // of each group creates its list. An empty string is a valid group key.
                        if (myHashTable[GroupKey] == null)
                        {
                            ArrayList ContentList = new ArrayList();
                            ContentList.Add(ContentValue);
                            myHashTable.Add(GroupKey, ContentList);
                        }
                        else
                        {
                            ArrayList ContentList = (ArrayList)myHashTable[GroupKey];
                            ContentList.Add(ContentValue);
                        }
                    }
                    return myHashTable;

                }
                catch { return null; }
            }
            else
                return null;
        }

        /// <summary>
        /// Renders a not-found message followed by the HTML-encoded list name.
        /// </summary>
        protected void CreateNoListFound()
        {
            this.Controls.Add(new LiteralControl("The specified List could not be found!"));
            this.Controls.Add(new LiteralControl("<br>&nbsp;<br>"));
            try{
                this.Controls.Add(new LiteralControl("List Name: " + SPHttpUtility.HtmlEncode(ListName)));
            }
            catch{}
        }

        /// <summary>
        /// Requires a SharePoint request context, because the lists come from
        /// SPContext.Current.Web.
        /// </summary>
        protected SPListCollection GetLists()
        {
            return SPContext.Current.Web.Lists;
        }

        /// <summary>
        /// Expands tokens in a fixed order: [WebPart.Group] first, then the four edit/view URL
        /// tokens, then table spacing attributes, then every remaining [Row.X] token. A null
        /// template returns null.
        /// </summary>
        protected string GetTemplate(string Template, SPListItem Item, SPList list)
        {
             if (Template == null)
                return null;

             if (Template.IndexOf("[WebPart.Group]") != -1)
                Template = Template.Replace("[WebPart.Group]", GetItemFieldValue(list, Item, GroupField));

             if (Template.IndexOf("[Row.EditUrl]") != -1 || Template.IndexOf("[Row.EditJavaScript]") != -1 || Template.IndexOf("[Row.ViewUrl]") != -1 || Template.IndexOf("[Row.ViewJavaScript]") != -1)
             {
                 // The Source parameter carries the encoded URL of the current page, so the list
                 // form returns there when it closes. For item 7 this gives the list's edit form
                 // URL followed by "?ID=7&Source=" and the encoded page URL.
                 string EditURL = list.DefaultEditFormUrl + "?ID=" + Item.ID + "&Source=" + System.Web.HttpContext.Current.Server.UrlEncode(System.Web.HttpContext.Current.Request.Url.AbsoluteUri);
                 string ViewURL = list.DefaultDisplayFormUrl + "?ID=" + Item.ID + "&Source=" + System.Web.HttpContext.Current.Server.UrlEncode(System.Web.HttpContext.Current.Request.Url.AbsoluteUri);

                 Template = Template.Replace("[Row.EditUrl]", EditURL);
                 Template = Template.Replace("[Row.ViewUrl]", ViewURL);
                 Template = Template.Replace("[Row.EditJavaScript]", "javascript:window.location.href='" + EditURL + "';");
                 Template = Template.Replace("[Row.ViewJavaScript]", "javascript:window.location.href='" + ViewURL + "';");
             }

             // Sets cellspacing=0 cellpadding=0
             if (Template.IndexOf("<table", StringComparison.OrdinalIgnoreCase) != -1)
             {
                 if (Template.IndexOf("cellspacing=", StringComparison.OrdinalIgnoreCase) == -1)
                 {
                     // The attribute is inserted just after the 6 characters of the first
                     // "<table", so "<table class=x>" becomes "<table cellspacing="0" class=x>".
                     // Only the first table is changed, and nothing is added if "cellspacing="
                     // appears anywhere in the template.
                     int i = Template.IndexOf("<table", StringComparison.OrdinalIgnoreCase);
                     Template = Template.Substring(0, i + 6) + " cellspacing=\"0\"" + Template.Substring(i + 6);
                 }

                 if (Template.IndexOf("cellpadding=", StringComparison.OrdinalIgnoreCase) == -1)
                 {
                     int i = Template.IndexOf("<table", StringComparison.OrdinalIgnoreCase);
                     Template = Template.Substring(0, i + 6) + " cellpadding=\"0\"" + Template.Substring(i + 6);
                 }
             }
             
            // Row.SomeField
            if (!string.IsNullOrEmpty(Template))
            {
                // The URL tokens have already been replaced, so every [Row.X] left here is treated
                // as a field title or a numeric index.
                if (Template.IndexOf("[Row.") != -1)
                {
                    int pos = 0;
                    do
                    {
                        // The field name is the text between "[Row." (5 characters) and the next
                        // "]". For example, "[Row.Title] ([Row.0])" becomes the Title value and
                        // then the value of field 0.
                        int firstpos = Template.IndexOf("[Row.", pos);
                        int secondpos = Template.IndexOf("]", firstpos);

                        string start = Template.Substring(0, firstpos);
                        string field = Template.Substring(firstpos + 5, secondpos - firstpos - 5);
                        string end = Template.Substring(secondpos + 1, Template.Length - secondpos - 1);

                        string fieldvalue = GetItemFieldValue(list, Item, field);
                        
                        Template = start + fieldvalue + end;
                        // The search resumes after the inserted value, so a field value that
                        // itself contains "[Row." is not expanded again.
                        pos = start.Length + fieldvalue.Length;
                    } while (Template.IndexOf("[Row.", pos) != -1);

                }
            }
            return Template;
        }

        /// <summary>
        /// A Field that parses as an integer is read by index, both from list.Fields and from the
        /// item, and any other string is read by name. A null value returns "". Some field types
        /// are converted to display text first. Any exception returns a span with the text "The
        /// Field could not be found!" and the encoded exception details in its tooltip.
        /// </summary>
        protected string GetItemFieldValue(SPList list, SPListItem item, string Field)
        {
            SPField f;
            int i;
            object s;
            try{
                // A name such as "3" is therefore always used as an index, never as a field title.
                if (int.TryParse(Field, out i))
                {
                    f = list.Fields[i];
                    s = item[i];
                    
                }
                else
                { 
                    f = list.Fields[Field];
                    s = item[Field];
                }

                if (s == null)
                    return "";
                

                if (f != null)
                {
                    // User fields become the user's display name, URL fields become only the URL,
                    // booleans become "Yes" or "No", and currency and lookup fields use the item's
                    // formatted value.
                    if (f is SPFieldUser)
                    {
                      
                    	SPFieldUser userField = (SPFieldUser)f;
                    	SPFieldUserValue userValue = (SPFieldUserValue)userField.GetFieldValue(s.ToString());
                    	s = userValue.User.Name;
                    }
                    else if (f is SPFieldUrl)
                    {
                    	SPFieldUrl urlField = (SPFieldUrl)f;
                    	SPFieldUrlValue urlValue = (SPFieldUrlValue)urlField.GetFieldValue(s.ToString());
                    	s = urlValue.Url;
                    }
                    
                    else if (f is SPFieldCalculated)
                    {
                    	SPFieldCalculated calculatedField = (SPFieldCalculated)f;
                    	s = calculatedField.GetFieldValueForEdit(s.ToString());
                    }
                    else if (f is SPFieldCurrency)
                    {
                    	// The formatted value is fetched by the field's Title, which also works
                    	// when Field was an index.
                    	s = item.GetFormattedValue(f.Title);
                    }
                    else if (f is SPFieldDateTime)
                    {
                    	s = f.GetFieldValueAsHtml(s);
                    }
                    else if (f is SPFieldLookup)
                    {
                  	s = item.GetFormattedValue(f.Title);
                    }
                    else if (f is SPFieldBoolean)
                    {
			SPFieldBoolean booleanField = (SPFieldBoolean)f;
			s= booleanField.GetFieldValue(s.ToString());
			
			if((bool)s)
				s="Yes";
			else
				s="No";
                    }
                }
            }
            catch(Exception ex)
            {
                return "<span title=\""+SPHttpUtility.HtmlEncode(ex.Message+"\n\n"+ex.InnerException+"\n\n"+ex.Source)+"\">The Field could not be found!</span>";
            }

            // Date values (already produced by GetFieldValueAsHtml) and rich-text values are
            // returned as markup. Every other value is HTML-encoded.
            if (f is SPFieldDateTime || (f is SPFieldMultiLineText && ((SPFieldMultiLineText)f).RichText))
                return s.ToString();

            return SPHttpUtility.HtmlEncode(s.ToString());
        }

        #endregion

        #region Licensing

        /// <summary>
        /// Unlike the list settings, this key is shown in the tool pane. [Personalizable] without a
        /// scope means the value is stored per user.
        /// </summary>
        private string licenseKey;

        [WebBrowsable(true)]
        [WebDisplayName("License Key")]
        [Personalizable]
        [WebDescription("Enter your Product License Key")]

        public string LicenseKey
        {
            get
            { return licenseKey; }
            set
            { licenseKey = value; }
        }

        /// <summary>
        /// Length of the trial period in days, used when no key can be found.
        /// </summary>
        private int evaldays = 30;

        /// <summary>
        /// DateTime.MinValue means no install date has been recorded yet. With MinValue,
        /// validateLicence sees a huge elapsed time and treats the trial as expired.
        /// </summary>
        private DateTime installDate = DateTime.MinValue;

        [Personalizable()]
        [WebDisplayName("Install Date")]
        [WebBrowsable(false)]
        public DateTime InstallDate
        {
            get { return installDate; }
            set { installDate = value; }
        }

        /// <summary>
        /// Runs only when no install date is stored and there is no "AEMC" app setting. It stamps
        /// the current time and marks personalization dirty so the date is saved, but only when the
        /// part has a WebPartManager. Returns false only if that step throws, after adding the
        /// message to err.
        /// </summary>
        protected bool initLicence()
        {
            string APPCONFIG_KEY = ConfigurationSettings.AppSettings["AEMC"];

            if (InstallDate == DateTime.MinValue && string.IsNullOrEmpty(APPCONFIG_KEY))
            {
                try
                {
                    //prüfen, ob das WebPart der Seite hinzugefügt wurde.
                    bool result = false;
                    result = (WebPartManager.GetCurrentWebPartManager(this.Page) != null);
                    InstallDate = System.DateTime.Now;

                    if (result)
                    {
                        this.SetPersonalizationDirty();
                    }

                    return true;
                }
                catch (Exception eerr)
                {
                    err += "Web Part Manager:" + eerr.Message;
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// Looks for a key in this order: a fixed built-in key that succeeds at once, the
        /// LicenseKey property, the "AEMC" and "AEWB" app settings, and then a License.txt file
        /// under the Features folder. With no key it checks the trial period; otherwise it checks
        /// the key's format and checksum. On failure it appends a message to the err field and
        /// returns false.
        /// </summary>
        protected bool validateLicence()
        {
            string sKey = this.LicenseKey;
            // This local shadows the err field; its text reaches this.err only on the failure path
            // at the end.
            string err = "";
            bool readkey=false;

            int valid = 0;

            if (sKey != null && sKey == "MASTER-LICENSE-KEY-PLACEHOLDER")
            {
                return true;
            }

            if (string.IsNullOrEmpty(sKey))
                sKey = ConfigurationSettings.AppSettings["AEMC"];

            if (string.IsNullOrEmpty(sKey))
                sKey = ConfigurationSettings.AppSettings["AEWB"];

            if (string.IsNullOrEmpty(sKey))
            {
                try
                {
                    string s;
                    int x;
                    // Cutting the mapped _layouts path at its last backslash gives its parent
                    // folder, and the key file is read from a Features subfolder there.
                    s = System.Web.HttpContext.Current.Server.MapPath(@"~\_layouts");
                    x = s.LastIndexOf(@"\");
                    System.IO.StreamReader sr = new System.IO.StreamReader(s.Substring(0, x) + @"\Features\!ACHTUNG,HIER ANPASSEN!!!GALVEVIKAccorionList\License.txt");
                    sKey = sr.ReadToEnd();
                    sr.Close();
                    
                }
                catch (Exception e)
                {
                    if (!readkey)
                    {
                        this.err += "<br />License File Read Error:" + e.Message;
                    }
                }
            }
            if (string.IsNullOrEmpty(sKey))
            {
                // Only whole days are counted. An install 30 days ago still passes and one 31 days
                // ago is rejected.
                TimeSpan t = System.DateTime.Now - this.InstallDate;

                if (t.Days > evaldays)
                {
                    err = evaldays + " day Evaluation period has expired!";
                }
                else
                {
                    valid = 4;
                }
            }
            else
            {
                try
                {

                    err = "Invalid License Key";

                    // The key is split at dashes and needs at least six parts: a product prefix, a
                    // variant ("2" or "3" for AEMC), three integers x, y and z, and a checksum.
                    // Too few parts or a non-integer part throws, which gives "License Key Error".
                    string[] k = sKey.Split('-');

                    if ((k[0] == "AEMC" && (k[1] == "2" || k[1] == "3")) || k[0] == "AEWB")
                    {
                        int x, y, z, u;
                        x = int.Parse(k[2]);
                        y = int.Parse(k[3]);
                        z = int.Parse(k[4]);

                        // u is built from the prefix's third and fourth characters, each minus 64,
                        // so "AEMC" gives 13 * 1000 + 3 = 13003. AEMC keys use (x + y + z + u) %
                        // 999 as the checksum and AEWB keys use (x + y) % 99.
                        u = ((k[0][2] - 64) * 1000 + (k[0][3] - 64));
                        int key = (x + y + z + u) % 999;
                        if (k[0] == "AEWB")
                            key = (x + y) % 99;
                        if (key == int.Parse(k[5]))
                        {
                            // y is compared with the number of days since a fixed reference date,
                            // so y acts as the last valid day. A z of 11 marks an evaluation key,
                            // and the days left are y minus that count.
                            DateTime t = new DateTime(1951, 10, 17);
                            TimeSpan t2 = System.DateTime.Now - t;
                            int tage = t2.Days;

                            if (tage <= y)
                            {
                                err = "";
                                valid = 4;

                                if (z == 11)
                                {
                                    err = "Evaluation copy:" + (y - tage) + " days left";
                                }
                            }
                            else
                            {
                                err = "Trial License has expired!";
                            }
                        }
                    }
                }
                catch
                {
                    err = "License Key Error";
                }
            }
            // valid stays 0 unless the trial check or the key check succeeded.
            if (valid == 0)
            {
                this.err += "<br />" + err;
                return false;
            }
            return true;

        }
        #endregion
    }
}
