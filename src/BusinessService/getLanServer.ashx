<%@ WebHandler Language="C#" Class="BusinessService.getLanServer" %>
