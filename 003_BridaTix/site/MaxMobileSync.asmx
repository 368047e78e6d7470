<%@ WebService Language="C#" Class="MaxMobileSync" %>
