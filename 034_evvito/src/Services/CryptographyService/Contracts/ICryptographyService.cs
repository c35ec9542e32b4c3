using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using evvito.Services.CryptographyService.Contracts;
using evvito.Services.CryptographyService;

namespace evvito.Services.CryptographyService.Contracts;

/// <summary>The public surface of <see cref="CryptographyService"/> that its callers use.</summary>
public interface ICryptographyService
{
    Stream Decrypt(Stream streamToDecrypt);
    Stream Encrypt(Stream streamToEncrypt);
}
