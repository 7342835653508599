<%@ Page Language="C#" AutoEventWireup="true" Inherits="PrizmAnnotServer.WebForm1" %>
