<%@ Page Language="C#" AutoEventWireup="true" Inherits="Valraria.MobileSync.bb" %>
