<%@ Page Inherits="SharePointHost.ListEdit" %>
