<%@ Application Inherits="PrizmAnnotServer.Global" %>
