<%@ WebHandler Language="C#" Class="BusinessService.getFacebook" %>
