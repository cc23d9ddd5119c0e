<%@ WebHandler Language="C#" Class="BusinessService.eventParam" %>
