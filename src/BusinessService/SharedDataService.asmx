<%@ WebService Language="C#" Class="BusinessService.SharedDataService" %>
