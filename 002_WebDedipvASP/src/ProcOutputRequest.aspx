<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.ProcOutputRequest" %>
<!DOCTYPE html>
<html>
<head><title>WebDedip - Process <%= Convert.ToBoolean( Request[ "getErrors" ] ) ? "Errors" : "Output" %></title></head>
<body>
	<form id="procOutputRequestForm" runat="server">
		<asp:TextBox id="output" runat="server" TextMode="MultiLine" ReadOnly="true" Rows="25" Columns="100" />
		<p id="result" runat="server"></p>
		<p><input id="closeBtn" runat="server" type="button" value="Close" onclick="window.close();" /></p>
	</form>
</body>
</html>
