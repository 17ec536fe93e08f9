<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.ClientApp" %>
<!DOCTYPE html>
<html>
<head><title>WebDedip</title></head>
<body>
	<form id="clientAppForm" runat="server">
		<p>Welcome, <%= Session[ "userName" ] %>. <asp:Button id="logoutBtn" runat="server" Text="Logout" OnClick="LogoutUser" /></p>
	</form>
</body>
</html>
