<%@ Application Language="C#" Inherits="OnTimeRemoteServer.Global" %>
