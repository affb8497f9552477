<%@ WebService Class="SharePointHost.Lists" %>
