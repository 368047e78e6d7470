<%@ Page Language="C#" AutoEventWireup="true" Inherits="MaxMobileDownload_Download" %>
