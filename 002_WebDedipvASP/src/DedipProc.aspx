<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.DedipProc" %>
<!DOCTYPE html>
<html>
<head>
	<title>WebDedip - Process</title>
	<script type="text/javascript" src="dedip.js"></script>
</head>
<body>
	<form id="dedipProcForm" runat="server">
		<table>
			<tr><td>Process name</td><td><asp:TextBox id="procName" runat="server" MaxLength="13" /></td></tr>
			<tr><td>Node</td><td><asp:DropDownList id="nodesPDL" runat="server" /></td></tr>
			<tr><td>Exec time</td><td><asp:TextBox id="execTime" runat="server" MaxLength="8" /></td></tr>
			<tr><td>Process type</td><td><asp:DropDownList id="procTypesPDL" runat="server" /></td></tr>
			<tr><td>Terminal id</td><td><asp:TextBox id="terminalId" runat="server" MaxLength="10" /></td></tr>
			<tr><td></td><td><asp:CheckBox id="interactive" runat="server" Text="Interactive" /></td></tr>
			<tr><td></td><td><asp:CheckBox id="sourceBuild" runat="server" Text="Source build" /></td></tr>
			<tr><td></td><td><asp:CheckBox id="buildBatUploaded" runat="server" Text="build.bat uploaded" Enabled="false" /></td></tr>
			<tr><td></td><td><asp:CheckBox id="runBatUploaded" runat="server" Text="run.bat uploaded" Enabled="false" /></td></tr>
			<tr><td>Input files</td><td><asp:ListBox id="inputFilesLB" runat="server" SelectionMode="Multiple" Rows="4" /></td></tr>
			<tr><td>Depends on</td><td><asp:DropDownList id="dependsOnPDL" runat="server" /></td></tr>
			<tr><td>Dependent processes</td><td><asp:DropDownList id="depProcPDL" runat="server" /></td></tr>
			<tr><td>Intermediate files</td><td><asp:DropDownList id="ioDependPDL" runat="server" /></td></tr>
		</table>
		<asp:DropDownList id="DropDownList1" runat="server" Visible="false" />
		<p>
			<asp:Button id="createBtn" runat="server" Text="Create Proc" />
			<asp:Button id="procFiles" runat="server" Text="Process Files" />
			<asp:Button id="delBtn" runat="server" Text="Delete Proc" OnClick="DeleteProc" />
			<input type="button" id="close" runat="server" value="Cancel" onclick="window.close();" />
		</p>
		<div id="result" runat="server"></div>
	</form>
</body>
</html>
