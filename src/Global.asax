<%@ Application Inherits="PayrollServer.WebApiApplication" Language="C#" %>
