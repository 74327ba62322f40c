global using Xunit;
global using E_KYC.API.Tests.Support;
