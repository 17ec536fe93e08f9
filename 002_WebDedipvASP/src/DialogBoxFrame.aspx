<%@ Page Language="C#" AutoEventWireup="false" Inherits="WebDedip_vASP.DialogBoxFrame" %>
<!DOCTYPE html>
<html>
<head>
	<title>WebDedip</title>
	<style type="text/css">
		html, body { margin: 0; height: 100%; overflow: hidden; }
		iframe { border: 0; width: 100%; height: 100%; }
	</style>
	<script type="text/javascript">
		// The page in the frame ends the dialog with window.close(), which a frame ignores: close this
		// window instead, or, when the page left a URL in returnValue, show that page next.
		function closeDialog( frame ) {
			var next = String( window.returnValue );
			if( next.indexOf( ".aspx" ) > 0 ) {
				window.returnValue = "false";
				frame.src = next;
			}
			else
				window.close();
		}

		function frameLoaded( frame ) {
			var w = frame.contentWindow, scripts = w.document.scripts;
			document.title = w.document.title;
			w.close = function() { closeDialog( frame ); };
			for( var i = 0; i < scripts.length; i++ )
				if( /^\s*window\.close\(\);?\s*$/.test( scripts[ i ].text ) ) {
					closeDialog( frame );
					break;
				}
		}
	</script>
</head>
<body>
	<iframe id="dialogFrame" src="<%= HttpUtility.HtmlAttributeEncode( DecodeUrl( Request[ "url" ] ) ) %>" onload="frameLoaded( this );"></iframe>
</body>
</html>
