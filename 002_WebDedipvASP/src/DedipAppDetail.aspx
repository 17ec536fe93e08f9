<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.AppDetail" %>
<!DOCTYPE html>
<html>
<head><title>WebDedip - Processes of <%= HttpUtility.HtmlEncode( Request[ "appName" ] ) %></title></head>
<body>
	<form id="appDetailForm" runat="server">
		<p>Application <b><%= HttpUtility.HtmlEncode( Request[ "appName" ] ) %></b> &nbsp; Columns <asp:TextBox id="numCols" runat="server" Columns="3" ReadOnly="true" /></p>
		<iframe id="btnMatrixFrame" width="100%" height="600" frameborder="0" src="ButtonMatrix.aspx?mode=<%= HttpUtility.UrlEncode( Request[ "mode" ] ) %>&amp;ownerId=<%= HttpUtility.UrlEncode( Request[ "ownerId" ] ) %>&amp;appId=<%= HttpUtility.UrlEncode( Request[ "appId" ] ) %>&amp;appName=<%= HttpUtility.UrlEncode( Request[ "appName" ] ) %>&amp;numRows=<%= HttpUtility.UrlEncode( Request[ "numRows" ] ) %>"></iframe>
		<p><input type="button" value="Close" onclick="window.close();" /></p>
	</form>
</body>
</html>
