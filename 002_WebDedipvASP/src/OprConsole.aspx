<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.OprConsole" %>
<!DOCTYPE html>
<html>
<head><title>WebDedip - Operator Console</title></head>
<body>
	<form id="oprConsoleForm" runat="server">
		<p>
			<asp:Button id="refreshBtn" runat="server" Text="Refresh" />
			every <asp:TextBox id="refreshTimeTxtBox" runat="server" Columns="3" Text="10" /> seconds
			<asp:Button id="alertsBtn" runat="server" Text="Alerts" OnClick="ShowAlerts" />
			<asp:Button id="Button1" runat="server" Text="Close" OnClientClick="window.close(); return false;" />
		</p>
		<iewc:TabStrip id="tabStrip" runat="server" TargetID="multipage">
			<iewc:Tab Text="Applications" />
			<iewc:Tab Text="Alerts" />
		</iewc:TabStrip>
		<iewc:MultiPage id="multipage" runat="server">
			<iewc:PageView>
				<asp:DataGrid id="appsDataGrid" runat="server" AutoGenerateColumns="false" DataKeyField="AppId" OnItemCommand="AppCommand" SelectedItemStyle-BackColor="#dde8ff">
					<Columns>
						<asp:TemplateColumn HeaderText="Application">
							<ItemTemplate><%# HttpUtility.HtmlEncode( (string) DataBinder.Eval( Container.DataItem, "AppName" ) ) %></ItemTemplate>
						</asp:TemplateColumn>
						<asp:BoundColumn DataField="AppStatus" HeaderText="Status" />
						<asp:BoundColumn DataField="NumBuildingProcs" HeaderText="Building" />
						<asp:BoundColumn DataField="NumReadyProcs" HeaderText="Ready" />
						<asp:BoundColumn DataField="NumPendingProcs" HeaderText="Pending" />
						<asp:BoundColumn DataField="NumRunningProcs" HeaderText="Running" />
						<asp:BoundColumn DataField="NumSuspendedProcs" HeaderText="Suspended" />
						<asp:BoundColumn DataField="NumProcsCompletedNormally" HeaderText="Completed Normally" />
						<asp:BoundColumn DataField="NumProcsCompletedAbnormally" HeaderText="Completed Abnormally" />
						<asp:BoundColumn DataField="Alerts" HeaderText="Alerts" />
						<asp:ButtonColumn CommandName="Select" Text="Processes" />
						<asp:ButtonColumn CommandName="Suspend" Text="Suspend" />
						<asp:ButtonColumn CommandName="Resume" Text="Resume" />
						<asp:ButtonColumn CommandName="Abort" Text="Abort" />
						<asp:ButtonColumn CommandName="Restart" Text="Restart" />
					</Columns>
				</asp:DataGrid>
				<p>Processes</p>
				<asp:DataGrid id="procsDataGrid" runat="server" AutoGenerateColumns="false">
					<Columns>
						<asp:TemplateColumn HeaderText="Process">
							<ItemTemplate><%# HttpUtility.HtmlEncode( (string) DataBinder.Eval( Container.DataItem, "ProcName" ) ) %></ItemTemplate>
						</asp:TemplateColumn>
						<asp:BoundColumn DataField="ProcStatus" HeaderText="Status" />
						<asp:TemplateColumn HeaderText="Agent">
							<ItemTemplate><%# AgentName( (WebDedip_vASP.Proc) Container.DataItem ) %></ItemTemplate>
						</asp:TemplateColumn>
						<asp:BoundColumn DataField="Alerts" HeaderText="Alerts" />
						<asp:TemplateColumn>
							<ItemTemplate><%# ProcLinks( (WebDedip_vASP.Proc) Container.DataItem ) %></ItemTemplate>
						</asp:TemplateColumn>
					</Columns>
				</asp:DataGrid>
			</iewc:PageView>
			<iewc:PageView>
				<asp:TextBox id="alertsTxtBox" runat="server" TextMode="MultiLine" ReadOnly="true" Rows="20" Columns="110" />
			</iewc:PageView>
		</iewc:MultiPage>
	</form>
</body>
</html>
