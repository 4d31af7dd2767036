<%@ Application Codebehind="Global.asax.cs" Inherits="PnP.BLL.WebApiApplication" Language="C#" %>
