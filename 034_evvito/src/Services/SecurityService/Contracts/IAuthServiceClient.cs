using Microsoft.Extensions.Configuration;
using System;
using System.Net.Http;
using evvito.Services.SecurityService.Contracts;
using evvito.Services.SecurityService;

namespace evvito.Services.SecurityService.Contracts;

/// <summary>The public surface of <see cref="AuthServiceClient"/> that its callers use.</summary>
public interface IAuthServiceClient
{
    string VerifyKey(string apiKey);
}
