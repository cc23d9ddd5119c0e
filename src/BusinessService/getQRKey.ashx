<%@ WebHandler Language="C#" Class="BusinessService.getQRKey" %>
