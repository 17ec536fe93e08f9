<%@ WebHandler Language="C#" Class="WebDedip_vASP.DependencyImgHandler" %>
