<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.UploadFiles" %>
<!DOCTYPE html>
<html>
<head>
	<title>WebDedip - Upload Files</title>
</head>
<body>
	<form id="uploadFilesForm" runat="server" enctype="multipart/form-data">
		<div id="message" runat="server"></div>
		<table>
			<tr><td><input type="file" name="file0" /></td><td><asp:RadioButton id="radBtnS_0" runat="server" GroupName="fileType0" Text="Source" Checked="true" /> <asp:RadioButton id="radBtnE_0" runat="server" GroupName="fileType0" Text="Executable" /></td></tr>
			<tr><td><input type="file" name="file1" /></td><td><asp:RadioButton id="radBtnS_1" runat="server" GroupName="fileType1" Text="Source" Checked="true" /> <asp:RadioButton id="radBtnE_1" runat="server" GroupName="fileType1" Text="Executable" /></td></tr>
			<tr><td><input type="file" name="file2" /></td><td><asp:RadioButton id="radBtnS_2" runat="server" GroupName="fileType2" Text="Source" Checked="true" /> <asp:RadioButton id="radBtnE_2" runat="server" GroupName="fileType2" Text="Executable" /></td></tr>
			<tr><td><input type="file" name="file3" /></td><td><asp:RadioButton id="radBtnS_3" runat="server" GroupName="fileType3" Text="Source" Checked="true" /> <asp:RadioButton id="radBtnE_3" runat="server" GroupName="fileType3" Text="Executable" /></td></tr>
			<tr><td><input type="file" name="file4" /></td><td><asp:RadioButton id="radBtnS_4" runat="server" GroupName="fileType4" Text="Source" Checked="true" /> <asp:RadioButton id="radBtnE_4" runat="server" GroupName="fileType4" Text="Executable" /></td></tr>
		</table>
		<p>
			<asp:Button id="uploadBtn" runat="server" Text="Upload" OnClick="UploadBtnClicked" />
			<input type="button" value="Close" onclick="window.close();" />
		</p>
	</form>
</body>
</html>
