<%@ WebService Language="C#" CodeBehind="ControllService1.asmx.cs" Class="agilent_test.Services.ControllService1" %>
