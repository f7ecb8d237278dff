<%@ WebService Language="C#" Class="Melnotro.DxpAppServer.Search.SoapService" %>
