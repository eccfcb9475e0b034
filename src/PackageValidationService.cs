using System;
using System.IO;
using System.Security.Cryptography;

namespace VallaVik
{
    internal sealed class PackageValidationService
    {
        /// <summary>
        /// Compares the SHA-256 of the package file with the expected hex value, ignoring case.
        /// A blank expected value is not checked, since newClientSha256 is optional in the config.
        /// </summary>
        public void ValidateSha256(string packagePath, string expectedSha256)
        {
            if (string.IsNullOrWhiteSpace(expectedSha256))
            {
                return;
            }

            string actualSha256;
            using (FileStream stream = File.OpenRead(packagePath))
            {
                actualSha256 = Convert.ToHexString(SHA256.HashData(stream));
            }

            if (!string.Equals(actualSha256, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("SHA-256 do pacote não confere. Esperado: " + expectedSha256.Trim() + ", obtido: " + actualSha256 + ".");
            }
        }
    }
}
