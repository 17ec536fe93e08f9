<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.DedipApp" %>
<!DOCTYPE html>
<html>
<head>
	<title>WebDedip - Application</title>
	<script type="text/javascript" src="dedip.js"></script>
</head>
<body>
	<form id="dedipAppForm" runat="server">
		<table>
			<tr><td>Application name</td><td><asp:TextBox id="appName" runat="server" MaxLength="15" /></td></tr>
			<tr><td>Description</td><td><asp:TextBox id="description" runat="server" TextMode="MultiLine" Rows="4" Columns="40" /></td></tr>
			<tr><td>Counter</td><td><asp:TextBox id="counter" runat="server" ReadOnly="true" /></td></tr>
			<tr><td></td><td><asp:CheckBox id="samd" runat="server" Text="SAMD (other users may view it)" /></td></tr>
		</table>
		<p>
			<asp:Button id="createEditBtn" runat="server" />
			<asp:Button id="deleteBtn" runat="server" Text="Delete App" OnClick="DeleteApp" />
			<input id="inputFilesBtn" runat="server" type="button" value="Input Files" />
			<asp:Button id="procsBtn" runat="server" Text="Processes" OnClick="CheckAppStatus" />
			<asp:Button id="buildRunBtn" runat="server" Text="Build App" />
			<input id="closeBtn" runat="server" type="button" value="Cancel" onclick="window.close();" />
		</p>
		<p id="result" runat="server"></p>
	</form>
</body>
</html>
