<%@ Page Inherits="SharePointHost.ListForm" %>
