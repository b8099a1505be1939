<%@ Application Language="C#" Inherits="GUI.Web.Global" %>
