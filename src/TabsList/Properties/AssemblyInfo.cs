using System.Web.UI;

[assembly: WebResource("TabsList.TabsList.css", "text/css")]
[assembly: WebResource("TabsList.jquery.min.js", "text/javascript")]
[assembly: WebResource("TabsList.jquery-ui.min.js", "text/javascript")]
