<%@ WebService Language="C#" Class="ProcessMap.Server.WebService.DataService, ProcessMap.Server" %>
