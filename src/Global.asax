<%@ Application Inherits="Captura.Api.WebApiApplication" Language="C#" %>
