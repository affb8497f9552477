<%@ Application Inherits="SharePointHost.Global" %>
