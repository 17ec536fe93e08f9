<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.LoginPage" %>
<!DOCTYPE html>
<html>
<head><title>WebDedip - Login</title></head>
<body>
	<form id="loginForm" runat="server" defaultbutton="loginBtn">
		<iewc:TabStrip id="loginTabStrip" runat="server" TargetID="multipage">
			<iewc:Tab Text="Login" />
		</iewc:TabStrip>
		<iewc:MultiPage id="multipage" runat="server">
			<iewc:PageView>
				<table>
					<tr><td>User name</td><td><asp:TextBox id="username" runat="server" MaxLength="8" /></td></tr>
					<tr><td>Password</td><td><asp:TextBox id="password" runat="server" TextMode="Password" MaxLength="10" /></td></tr>
					<tr><td></td><td><asp:CheckBox id="rememberUser" runat="server" Text="Remember me" /></td></tr>
					<tr><td></td><td><asp:Button id="loginBtn" runat="server" Text="Login" OnClick="OnLogin" /></td></tr>
				</table>
			</iewc:PageView>
		</iewc:MultiPage>
		<p><asp:Label id="output" runat="server" /></p>
	</form>
</body>
</html>
