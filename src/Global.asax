<%@ Application Codebehind="Global.asax.cs" Inherits="agilent_test.Global" Language="C#" %>
