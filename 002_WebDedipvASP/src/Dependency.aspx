<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.Dependency" %>
<!DOCTYPE html>
<html>
<head><title>WebDedip - Dependency</title></head>
<body>
	<form id="dependencyForm" runat="server">
		<table>
			<tr><td>Source process</td><td><asp:DropDownList id="sourcePDL" runat="server" AutoPostBack="true" /></td></tr>
			<tr><td>Destination process</td><td><asp:DropDownList id="destPDL" runat="server" /></td></tr>
		</table>
		<p>
			<asp:Button id="continueBtn" runat="server" Text="Continue" OnClick="ContinueBtn_Click" />
			<input type="button" value="Cancel" onclick="window.close();" />
		</p>
		<div id="result" runat="server"></div>
	</form>
</body>
</html>
