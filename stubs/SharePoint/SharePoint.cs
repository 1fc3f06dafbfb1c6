// Stand-in for the SharePoint object model (Microsoft.SharePoint), which can't be had here: only the members that
// TabsList calls. The current web's lists, with their fields, views and items, are read from the site file that
// web.config names (appSettings "SiteFile"); README.md describes its form.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A new Guid each time the site file is read, which happens once a request, so an item's
    /// UniqueId changes from one request to the next. In SharePoint it stays fixed. A Guid kept
    /// from an earlier request finds nothing here, and the Guid indexer above then gives null.
    /// </summary>
    public class SPContext
    {
        /// <summary>The context of the current request, its web read from the site file once a request.</summary>
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                SPContext context = http.Items[typeof(SPContext)] as SPContext;
                if (context == null)
                {
                    XElement site = XElement.Load(http.Server.MapPath(ConfigurationManager.AppSettings["SiteFile"]));
                    http.Items[typeof(SPContext)] = context = new SPContext { Web = new SPWeb(site) };
                }
                return context;
            }
        }

        public SPWeb Web { get; private set; }
    }

    public class SPWeb
    {
        public SPWeb(XElement web)
        {
            Lists = new SPListCollection();
            Lists.AddRange(web.Elements("List").Select(list => new SPList(list)));
        }

        public SPListCollection Lists { get; private set; }
    }

    /// <summary>A collection whose members are also found by their title, as SharePoint's are.</summary>
    public class SPTitledCollection<T> : List<T>
    {
        private readonly Func<T, string> title;

        public SPTitledCollection(Func<T, string> title)
        {
            this.title = title;
        }

        public T this[string name]
        {
            get
            {
                int i = FindIndex(member => title(member) == name);
                if (i < 0)
                    throw new ArgumentException("Value does not fall within the expected range.", name);
                return this[i];
            }
        }
    }

    public class SPListCollection : SPTitledCollection<SPList>
    {
        public SPListCollection() : base(list => list.Title) { }
    }

    public class SPFieldCollection : SPTitledCollection<SPField>
    {
        public SPFieldCollection() : base(field => field.Title) { }
    }

    public class SPViewCollection : SPTitledCollection<SPView>
    {
        public SPViewCollection() : base(view => view.Title) { }
    }

    public class SPListItemCollection : List<SPListItem>
    {
        public SPListItem this[Guid uniqueId]
        {
            get { return Find(item => item.UniqueId == uniqueId); }
        }
    }

    public class SPList
    {
        public SPList(XElement list)
        {
            Title = (string)list.Attribute("Title");
            string forms = (string)list.Attribute("Forms") ?? "/Lists/" + Title;
            DefaultEditFormUrl = forms + "/EditForm.aspx";
            DefaultDisplayFormUrl = forms + "/DispForm.aspx";
            Fields = new SPFieldCollection();
            Fields.AddRange(list.Elements("Field").Select(SPField.Create));
            Views = new SPViewCollection();
            Views.AddRange(list.Elements("View").Select(view => new SPView(view)));
            Items = new SPListItemCollection();
            foreach (XElement item in list.Elements("Item"))
                Items.Add(new SPListItem(this, item, Items.Count + 1));
        }

        public string Title { get; private set; }

        /// <summary>The server-relative URLs of the list's forms, in the folder that attribute Forms names.</summary>
        public string DefaultEditFormUrl { get; private set; }

        public string DefaultDisplayFormUrl { get; private set; }

        public SPFieldCollection Fields { get; private set; }

        public SPViewCollection Views { get; private set; }

        public SPListItemCollection Items { get; private set; }

        /// <summary>The items that the view selects.</summary>
        public SPListItemCollection GetItems(SPView view)
        {
            SPListItemCollection items = new SPListItemCollection();
            items.AddRange(Items.Where(view.Selects));
            return items;
        }
    }

    /// <summary>A view selects the items whose field (attribute Field) holds its Value, or all items.</summary>
    public class SPView
    {
        private readonly string field;
        private readonly string value;

        public SPView(XElement view)
        {
            Title = (string)view.Attribute("Title");
            field = (string)view.Attribute("Field");
            value = (string)view.Attribute("Value");
        }

        public string Title { get; private set; }

        internal bool Selects(SPListItem item)
        {
            return field == null || item.RawValue(field) == value;
        }
    }

    public class SPListItem
    {
        private readonly SPList list;
        private readonly XElement values;

        public SPListItem(SPList list, XElement values, int id)
        {
            this.list = list;
            this.values = values;
            // The item's place among the list's Item elements in the site file, counting from 1.
            // SharePoint keeps the ID it gave the item when it was added, so there IDs can have
            // gaps and need not follow the order.
            ID = id;
            // A new Guid each time the list is built from the site file, so once a request. In
            // SharePoint an item's UniqueId stays the same across requests.
            UniqueId = Guid.NewGuid();
        }

        public int ID { get; private set; }

        public Guid UniqueId { get; private set; }

        public object this[string field]
        {
            get { return list.Fields[field].GetFieldValue(RawValue(field)); }
        }

        public object this[int index]
        {
            get { return this[list.Fields[index].Title]; }
        }

        /// <summary>The value as the field shows it as text.</summary>
        public string GetFormattedValue(string field)
        {
            return list.Fields[field].GetFieldValueAsText(this[field]);
        }

        /// <summary>The value as the site file holds it: the element named after the field's Name.</summary>
        internal string RawValue(string field)
        {
            return (string)values.Element(list.Fields[field].Name);
        }
    }

    public class SPUser
    {
        public string Name { get; internal set; }
    }

    /// <summary>A field; Type in the site file names its kind, Name the element that holds an item's value.</summary>
    public class SPField
    {
        internal static SPField Create(XElement field)
        {
            SPField f;
            switch ((string)field.Attribute("Type"))
            {
                case "User": f = new SPFieldUser(); break;
                case "URL": f = new SPFieldUrl(); break;
                case "Calculated": f = new SPFieldCalculated(); break;
                case "Currency": f = new SPFieldCurrency(); break;
                case "DateTime": f = new SPFieldDateTime { DateOnly = (string)field.Attribute("Format") == "DateOnly" }; break;
                case "Lookup": f = new SPFieldLookup(); break;
                case "Boolean": f = new SPFieldBoolean(); break;
                case "Note": f = new SPFieldMultiLineText { RichText = (bool?)field.Attribute("RichText") == true }; break;
                default: f = new SPField(); break;
            }
            f.Title = (string)field.Attribute("Title");
            f.Name = (string)field.Attribute("Name") ?? f.Title;
            return f;
        }

        public string Title { get; private set; }

        internal string Name { get; private set; }

        /// <summary>The value of the field's own type for the text that stores it.</summary>
        public virtual object GetFieldValue(string value)
        {
            return value;
        }

        public virtual string GetFieldValueAsText(object value)
        {
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        public string GetFieldValueAsHtml(object value)
        {
            return SPHttpUtility.HtmlEncode(GetFieldValueAsText(value));
        }

        /// <summary>The text after "ID;#" or "type;#" in a stored lookup, person or calculated value.</summary>
        internal static string AfterPrefix(string value)
        {
            int i = value.IndexOf(";#", StringComparison.Ordinal);
            return i < 0 ? value : value.Substring(i + 2);
        }
    }

    /// <summary>Stored as "ID;#Value".</summary>
    public class SPFieldLookup : SPField
    {
        public override string GetFieldValueAsText(object value)
        {
            return value == null ? "" : AfterPrefix(value.ToString());
        }
    }

    /// <summary>Stored as "ID;#Name".</summary>
    public class SPFieldUser : SPFieldLookup
    {
        public override object GetFieldValue(string value)
        {
            return value == null ? null : new SPFieldUserValue(value);
        }
    }

    public class SPFieldUserValue
    {
        private readonly string value;

        public SPFieldUserValue(string value)
        {
            this.value = value;
            User = new SPUser { Name = SPField.AfterPrefix(value) };
        }

        public SPUser User { get; private set; }

        public override string ToString()
        {
            return value;
        }
    }

    /// <summary>Stored as "URL, Description".</summary>
    public class SPFieldUrl : SPField
    {
        public override object GetFieldValue(string value)
        {
            return value == null ? null : new SPFieldUrlValue(value);
        }
    }

    public class SPFieldUrlValue
    {
        private readonly string value;

        public SPFieldUrlValue(string value)
        {
            this.value = value;
            int i = value.IndexOf(", ", StringComparison.Ordinal);
            Url = i < 0 ? value : value.Substring(0, i);
        }

        public string Url { get; private set; }

        public override string ToString()
        {
            return value;
        }
    }

    /// <summary>Stored as "type;#Value", the result of its formula.</summary>
    public class SPFieldCalculated : SPField
    {
        public string GetFieldValueForEdit(string value)
        {
            return value == null ? "" : AfterPrefix(value);
        }
    }

    public class SPFieldCurrency : SPField
    {
        public override object GetFieldValue(string value)
        {
            return value == null ? (object)null : double.Parse(value, CultureInfo.InvariantCulture);
        }

        public override string GetFieldValueAsText(object value)
        {
            // Uses the current culture's currency. SharePoint formats by the currency locale set
            // on the field.
            return value == null ? "" : ((double)value).ToString("C", CultureInfo.CurrentCulture);
        }
    }

    public class SPFieldDateTime : SPField
    {
        internal bool DateOnly { get; set; }

        public override object GetFieldValue(string value)
        {
            return value == null ? (object)null : DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        public override string GetFieldValueAsText(object value)
        {
            return value == null ? "" : ((DateTime)value).ToString(DateOnly ? "d" : "g", CultureInfo.CurrentCulture);
        }
    }

    /// <summary>Stored as "1" or "0" (or true and false).</summary>
    public class SPFieldBoolean : SPField
    {
        public override object GetFieldValue(string value)
        {
            return value == null ? (object)null : value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        public override string GetFieldValueAsText(object value)
        {
            return value == null ? "" : (bool)value ? "Yes" : "No";
        }
    }

    public class SPFieldMultiLineText : SPField
    {
        public bool RichText { get; internal set; }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        public static string HtmlEncode(string value)
        {
            return HttpUtility.HtmlEncode(value);
        }
    }
}
