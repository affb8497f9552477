<%@ WebService Class="SharePointHost.Imaging" %>
