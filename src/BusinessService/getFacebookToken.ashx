<%@ WebHandler Language="C#" Class="BusinessService.getFacebookToken" %>
