<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.ClientApp" %>
<!DOCTYPE html>
<html>
<head>
	<title>WebDedip</title>
	<script type="text/javascript" src="dedip.js"></script>
</head>
<body>
	<form id="clientAppForm" runat="server">
		<p>Welcome, <%= Session[ "userName" ] %>. <asp:Button id="logoutBtn" runat="server" Text="Logout" OnClick="LogoutUser" /></p>
		<p><input id="createAppBtn" type="button" value="Create App" onclick="dedipAppPopUp( 'create', '<%= Session[ "userId" ] %>', '', '', 'False', '0' );" /></p>
		<p><input id="oprConsoleBtn" type="button" value="Operator Console" onclick="window.open( 'OprConsole.aspx', 'oprConsole', 'width=960,height=600,resizable=yes,scrollbars=yes' );" /></p>
		<iframe id="usersFrame" src="DedipTreeView.aspx?ownerId=" width="240" height="420"></iframe>
		<iframe id="appsFrame" src="DedipTreeView.aspx?ownerId=<%= Session[ "userId" ] %>" width="320" height="420"></iframe>
	</form>
</body>
</html>
