<%@ WebHandler Language="C#" Class="BusinessService.getBusinessScreensCount" %>
