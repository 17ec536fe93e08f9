<%@ Application Inherits="WebDedip_vASP.Global" %>
