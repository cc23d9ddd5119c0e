<%@ WebService Language="C#" Class="BusinessService.StationService" %>
