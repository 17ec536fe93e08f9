<%@ WebService Language="C#" Class="WebDedip_vASP.DedipServerWebService" %>
