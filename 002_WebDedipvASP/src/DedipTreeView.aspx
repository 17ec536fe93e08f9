<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.DedipTreeView" %>
<!DOCTYPE html>
<html>
<head>
	<title>WebDedip - Tree</title>
	<script type="text/javascript" src="dedip.js"></script>
	<script type="text/javascript">
		// A user picked in the users tree: show that user's apps in the apps tree beside it
		function showUserApps( userId ) {
			if( userId != "-1" )
				parent.document.getElementById( "appsFrame" ).src = "DedipTreeView.aspx?ownerId=" + userId;
		}
	</script>
</head>
<body>
	<form id="treeViewForm" runat="server">
		<iewc:TreeView id="treeView" runat="server" ClientNodeClick="showUserApps" />
	</form>
</body>
</html>
