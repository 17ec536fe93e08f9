<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.InputRequest" %>
<!DOCTYPE html>
<html>
<head><title>WebDedip - Input Request</title></head>
<body>
	<form id="inputRequestForm" runat="server" enctype="multipart/form-data">
		<table id="validIR_Table" runat="server">
			<tr><td align="center">The process asks for these values:</td></tr>
			<tr><td align="center"><table id="inputsTable" runat="server"></table></td></tr>
			<tr><td align="center"><asp:Button id="sendIRBtn" runat="server" Text="Send" OnClick="SendIR" /></td></tr>
		</table>
		<table id="invalidIR_Table" runat="server">
			<tr><td colspan="2">The process wrote an invalid input request.</td></tr>
			<tr><td><asp:Button id="downloadIRBtn" runat="server" Text="Download" OnClick="DownloadIR" /></td>
				<td><asp:Button id="downloadVEBtn" runat="server" Text="Download validation errors" OnClick="DownloadVEs" /></td></tr>
			<tr><td><input type="file" name="irFile" /></td>
				<td><asp:Button id="uploadIRBtn" runat="server" Text="Upload corrected request" OnClick="UploadIR" /></td></tr>
			<tr><td><asp:Button id="ignoreIRBtn" runat="server" Text="Ignore" OnClick="IgnoreIR" /></td>
				<td><asp:Button id="abortProcBtn" runat="server" Text="Abort" OnClick="AbortIR" /></td></tr>
		</table>
	</form>
</body>
</html>
