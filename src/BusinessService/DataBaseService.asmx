<%@ WebService Language="C#" Class="BusinessService.DataBaseService" %>
