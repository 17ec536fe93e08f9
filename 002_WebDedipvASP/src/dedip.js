// Dialogs of WebDedip's pages. Each ...PopUp opens its page in a new window, framed by
// DialogBoxFrame.aspx, and when that window closes acts on the returnValue the page left: called
// from a submit button, it posts this page back with that button (whose handler waits for the
// dialog); otherwise "true" reloads this page. A URL left in returnValue is shown next by
// DialogBoxFrame.aspx itself, in the same window (a browser blocks a window opened later).
function openDialog( page, args ) {
	var ev = window.event, btn = ( ev && ev.target && ev.target.type == "submit" ) ? ev.target : null;
	var url = page, win, timer;

	for( var name in args )
		url += "#" + name + "=" + encodeURIComponent( args[ name ] );
	if( btn )
		ev.preventDefault();

	win = window.open( "DialogBoxFrame.aspx?url=" + encodeURIComponent( url ), "_blank", "width=720,height=560,resizable=yes,scrollbars=yes" );
	timer = setInterval( function() {
		if( !win.closed )
			return;
		clearInterval( timer );
		if( btn )
			btn.form.requestSubmit( btn );
		else if( String( win.returnValue ) == "true" )
			window.location.replace( window.location.href );
	}, 250 );
}

function dedipAppPopUp( mode, ownerId, appId, appName, samd, counter ) {
	openDialog( "DedipApp.aspx", { mode: mode, ownerId: ownerId, appId: appId, appName: appName, samd: samd, counter: counter } );
}

function appDetailPopUp( mode, ownerId, appId, appName, counter, numRows ) {
	openDialog( "DedipAppDetail.aspx", { mode: mode, ownerId: ownerId, appId: appId, appName: appName, counter: counter, numRows: numRows } );
}

function inputFilesPopUp( mode, appName, ownerId, appId ) {
	openDialog( "DedipFiles.aspx", { typeFiles: "input", mode: mode, ownerId: ownerId, appId: appId, procId: "-1", appName: appName, procName: "" } );
}

function procFilesPopUp( mode, appName, procName, ownerId, appId, procId ) {
	openDialog( "DedipFiles.aspx", { typeFiles: "proc", mode: mode, ownerId: ownerId, appId: appId, procId: procId, appName: appName, procName: procName } );
}

function uploadFilesPopUp( typeFiles, ownerId, appId, procId, appName, procName ) {
	openDialog( "UploadFiles.aspx", { typeFiles: typeFiles, ownerId: ownerId, appId: appId, procId: procId, appName: appName, procName: procName } );
}

function dedipProcPopUp( mode, ownerId, appId, procId, procName, appName, procRow, procCol ) {
	openDialog( "DedipProc.aspx", { mode: mode, ownerId: ownerId, appId: appId, procId: procId, procName: procName, appName: appName, procRow: procRow, procCol: procCol } );
}

function depPopUp( depId, mode, appId, row, col ) {
	openDialog( "Dependency.aspx", { depId: depId, mode: mode, appId: appId, row: row, col: col } );
}

// Shows a file's content in a window; the owner, app and proc come from this page's (DedipFiles.aspx) query
function dedipFilePopUp( fileId, fileName, contentType, action, dsName ) {
	window.open( "DedipFileRequestHandler.ashx" + window.location.search + "&action=" + encodeURIComponent( action ) +
		"&file_Id=" + encodeURIComponent( fileId ) + "&dsName=" + encodeURIComponent( dsName ) +
		"&fileName=" + encodeURIComponent( fileName ) + "&contentType=" + encodeURIComponent( contentType ),
		"_blank", "width=720,height=560,resizable=yes,scrollbars=yes" );
}

function underlineTxt() {
	window.event.target.style.textDecoration = "underline";
	window.event.target.style.cursor = "pointer";
}

function noUnderlineTxt() {
	window.event.target.style.textDecoration = "none";
}
