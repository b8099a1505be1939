<%@ Page Inherits="Microsoft.SharePoint.Publishing.PublishingLayoutPage" %>
<html><body><WebPartPages:WebPartZone ID="Main" runat="server" /><WebPartPages:WebPartZone ID="Left" runat="server" /></body></html>
