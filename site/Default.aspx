<%@ Page Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="TabsList" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="TabsList" %>
<%@ Register TagPrefix="TabsList" Namespace="TabsList.UI.WebControls.WebParts" Assembly="TabsList" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>Tabs List</title></head>
<body>
<form runat="server">
<SharePoint:SPWebPartManager ID="WebPartManager" runat="server" />
<p><a href="Default.aspx?ToolPaneView=2">Edit Web Part</a></p>
<h2><%= HttpUtility.HtmlEncode(Tabs.Title) %></h2>
<TabsList:TabsListWebPart ID="Tabs" runat="server" GroupField="Category" ContentField="Title" />
<SharePoint:ToolPane ID="ToolPane" WebPartID="Tabs" runat="server" />
</form>
</body>
</html>
