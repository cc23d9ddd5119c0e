<%@ Application Codebehind="Global.asax.cs" Inherits="BusinessService.Global" Language="C#" %>
