<%@ Application Codebehind="Global.asax.cs" Inherits="JALNERO.mSDKApi.WebApiApplication" Language="C#" %>
