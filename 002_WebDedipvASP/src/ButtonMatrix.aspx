<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.ButtonMatrix" %>
<!DOCTYPE html>
<html>
<head>
	<title>WebDedip - Button Matrix</title>
	<style>#btnMatrix input { display: block; margin: 0 auto; }</style>
	<script type="text/javascript" src="dedip.js"></script>
</head>
<body>
	<form id="btnMatrixForm" runat="server">
		<table id="btnMatrix" runat="server" border="0" cellspacing="0" cellpadding="10"></table>
	</form>
</body>
</html>
