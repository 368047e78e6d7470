<%@ WebHandler Language="C#" Class="InterfaceCustomizationEntry" %>
