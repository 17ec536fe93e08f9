<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.DedipFiles" %>
<!DOCTYPE html>
<html>
<head>
	<title>WebDedip - Files</title>
	<script type="text/javascript" src="dedip.js"></script>
</head>
<body>
	<form id="dedipFilesForm" runat="server">
		<iewc:TabStrip id="filesTabStrip" runat="server" TargetID="filesMultiPage">
			<iewc:Tab id="inputFilesTab" Text="Input Files" />
			<iewc:Tab id="sourceFilesTab" Text="Source Files" />
			<iewc:Tab id="compiledFilesTab" Text="Compiled Files" />
			<iewc:Tab id="execFilesTab" Text="Executable Files" />
			<iewc:Tab id="outputFilesTab" Text="Output Files" />
			<iewc:Tab id="errorFilesTab" Text="Error Files" />
		</iewc:TabStrip>
		<iewc:MultiPage id="filesMultiPage" runat="server">
			<iewc:PageView><div id="inputFiles" runat="server"></div></iewc:PageView>
			<iewc:PageView><div id="sourceFiles" runat="server"></div></iewc:PageView>
			<iewc:PageView><div id="compiledFiles" runat="server"></div></iewc:PageView>
			<iewc:PageView><div id="execFiles" runat="server"></div></iewc:PageView>
			<iewc:PageView><div id="outputFiles" runat="server"></div></iewc:PageView>
			<iewc:PageView><div id="errorFiles" runat="server"></div></iewc:PageView>
		</iewc:MultiPage>
		<p>
			<input id="uploadBtn" runat="server" type="button" value="Upload Files" />
			<input type="button" value="Close" onclick="window.close();" />
		</p>
		<p id="result" runat="server"></p>
	</form>
</body>
</html>
