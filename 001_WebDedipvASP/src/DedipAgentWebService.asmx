<%@ WebService Language="C#" Class="WebDedip_vASP.DedipAgentWebService" %>
