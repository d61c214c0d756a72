<%@ WebService Language="C#" Class="OnTimeRemoteServer.OnTimeRemote" %>
