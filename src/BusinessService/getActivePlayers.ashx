<%@ WebHandler Language="C#" Class="BusinessService.getActivePlayers" %>
