<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.IntermediateFiles" %>
<!DOCTYPE html>
<html>
<head><title>WebDedip - Intermediate Files</title></head>
<body>
	<form id="intermediateFilesForm" runat="server">
		<p>Files process <b><%= HttpUtility.HtmlEncode( Request[ "sourceProcName" ] ) %></b> passes to process <b><%= HttpUtility.HtmlEncode( Request[ "destProcName" ] ) %></b></p>
		<asp:DataGrid id="filesDataGrid" runat="server" AutoGenerateColumns="false" DataKeyField="Id"
			OnEditCommand="DoItemEdit" OnUpdateCommand="DoItemUpdate" OnCancelCommand="DoItemCancel"
			OnDeleteCommand="DoItemDelete" OnItemDataBound="AddDeleteConfirmation">
			<Columns>
				<asp:EditCommandColumn EditText="Edit" UpdateText="Update" CancelText="Cancel" />
				<asp:TemplateColumn HeaderText="Size (KB)">
					<ItemTemplate><%# DataBinder.Eval( Container.DataItem, "FileSize" ) %></ItemTemplate>
					<EditItemTemplate><asp:TextBox id="fileSize" runat="server" Columns="5" Text='<%# DataBinder.Eval( Container.DataItem, "FileSize" ) %>' /></EditItemTemplate>
				</asp:TemplateColumn>
				<asp:TemplateColumn HeaderText="File Name">
					<ItemTemplate><asp:LinkButton runat="server" CommandName="Delete" Text="Delete" /> <%# HttpUtility.HtmlEncode( (string) DataBinder.Eval( Container.DataItem, "File_Name" ) ) %></ItemTemplate>
					<EditItemTemplate><asp:TextBox id="fileName" runat="server" Text='<%# DataBinder.Eval( Container.DataItem, "File_Name" ) %>' /></EditItemTemplate>
				</asp:TemplateColumn>
			</Columns>
		</asp:DataGrid>
		<table>
			<tr><td>File name</td><td><asp:TextBox id="fileNameTxt" runat="server" MaxLength="50" /></td></tr>
			<tr><td>Size (KB)</td><td><asp:TextBox id="fileSizeTxt" runat="server" Columns="5" /></td></tr>
		</table>
		<p>
			<asp:Button id="addBtn" runat="server" Text="Add File" OnClick="AddFile" />
			<asp:Button id="delBtn" runat="server" Text="Delete Dependency" OnClick="DelDep" />
			<input type="button" id="closeBtn" runat="server" value="Close" onclick="window.close();" />
		</p>
		<div id="result" runat="server"></div>
	</form>
</body>
</html>
