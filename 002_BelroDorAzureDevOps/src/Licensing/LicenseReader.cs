/*
 * Reads and validates license keys. A key decodes from Base64 to a length byte, a DSA signature of
 * that length, then a payload. ReadLicense decodes the payload into a LicenseInfo, derives its Id,
 * verifies the signature over payload plus licensee with the built-in public key, and rejects
 * revoked Ids. ReadLicenseFromFile takes support code, key and licensee from a file's first three
 * lines and hands them to ReadLicense. Key problems surface as InvalidLicenseException and
 * file-reading problems as BelroDorException.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BelroDor.AzureDevOps.Licensing
{
    public static class LicenseReader
    {
        /// <summary>
        /// Public key only, so it can verify signatures but not create them.
        /// </summary>
        private const string LicensePublicKey2016 = "<DSAKeyValue><P>vfdQPwSuFiVRiHmMJ4TdALUc5BFfYvltiapjG/whFRjhBJasZbX9hSbUAwLb4X9gZ7A1UG0mbNV8DgSlZ/L5tw==</P><Q>j2fgOIMX7eaXTHaq54IToa2I4m8=</Q><G>kyPHyeekYWfc+hg9NGswoTo80yzBXccc3+qfBvm4MfZkaiNoUD/sBi8YJ+x1zdIG+bM98duw3wB2RSCiJabCLQ==</G><Y>be0PoHAe4Fktc0pascxbjNSH/n5wuLO88fhCMmPC7h2vA2/fmuaWO+Rjtu5CEr/WQB1iIvUO0H5oEWYu8k53VQ==</Y><Seed>kACFhm6AHDnMbunYNa8TSH4ktsc=</Seed><PgenCounter>CQ==</PgenCounter></DSAKeyValue>";

        /// <summary>
        /// Base for decoding expiration days, and the expiration used when none is encoded.
        /// </summary>
        private static readonly DateTime MagicDate = new DateTime(2015, 8, 7);

        /// <summary>
        /// Ids are matched by substring search, so further Ids can be appended to this string with
        /// any separator.
        /// </summary>
        private const string RevokedLicenseIds = "d5dfccb1-bb4a-7108-0573-d5f8fe057b8a";

        private static DSACryptoServiceProvider ReadCryptoProvider()
        {
            var provider = new DSACryptoServiceProvider();
            provider.FromXmlString(LicensePublicKey2016);
            return provider;
        }

        /// <summary>
        /// Each call builds a fresh provider from the XML key.
        /// </summary>
        private static DSACryptoServiceProvider GetCryptoProvider()
        {
            return ReadCryptoProvider();
        }

        /// <summary>
        /// Payload byte 1 packs the type in the low nibble and the product in the high nibble, e.g.
        /// 0x23 gives product 2 and type 3.
        /// </summary>
        private static LicenseType GetLicenseType(byte[] data)
        {
            if (data.Length < 5)
                throw new InvalidLicenseException("Data length is invalid");
            return (LicenseType)(data[1] & 0xF);
        }

        private static LicenseProduct GetLicenseProduct(byte[] data)
        {
            if (data.Length < 5)
                throw new InvalidLicenseException("Data length is invalid");
            return (LicenseProduct)(data[1] >> 4);
        }

        /// <summary>
        /// Each accessor needs at least 5 bytes: version, product/type, two date bytes and the
        /// scope length byte.
        /// </summary>
        private static byte GetLicenseVersion(byte[] data)
        {
            if (data.Length < 5)
                throw new InvalidLicenseException("Data length is invalid");
            return data[0];
        }

        /// <summary>
        /// Returns false on a signature mismatch rather than throwing, while malformed Base64
        /// throws FormatException. Because the licensee is appended to the signed data, a key
        /// verifies only with the name it was issued for.
        /// </summary>
        public static bool ValidateLicense(string licenseKey, string issuedTo)
        {
            var key = Convert.FromBase64String(licenseKey);
            var payloadLength = key[0];
            // The payload starts after the length byte and the signature bytes.
            var data = key.Skip(1 + payloadLength).ToArray();
            var keyProvider = GetCryptoProvider();
            var signature = key.Skip(1).Take(payloadLength).ToArray();
            var signedData = data.Concat(Encoding.UTF8.GetBytes(issuedTo)).ToArray();
            return keyProvider.VerifyData(signedData, signature);
        }


        /// <summary>
        /// Stored complemented: 0 means no date, otherwise the result is MagicDate plus 65536 minus
        /// days. For example, 0xFFFF gives one day after MagicDate and 0xFFFE gives two.
        /// </summary>
        private static DateTime? DeserializeDate(ushort days)
        {
            if (days == 0)
                return null;
            return MagicDate.AddDays(0xFFFF - days + 1);
        }



        /// <summary>
        /// Byte 0 is the version (only 1 is accepted), byte 1 holds product and type, bytes 2-3 are
        /// a 16-bit date read with BitConverter, and byte 4 starts the length-prefixed scope.
        /// Unknown or undefined product and type values are rejected before the object is built.
        /// </summary>
        public static LicenseInfo Deserialize(byte[] data)
        {
            if (data.Length < 5)
                throw new InvalidLicenseException("Data length is invalid");
            if (GetLicenseVersion(data) != 1)
                throw new InvalidLicenseException("License version not supported");
            var licenseProduct = GetLicenseProduct(data);
            if (!Enum.IsDefined(typeof(LicenseProduct), licenseProduct) || (licenseProduct == LicenseProduct.Unknown))
                throw new InvalidLicenseException("Invalid license product.");
            var licenseType = GetLicenseType(data);
            if (!Enum.IsDefined(typeof(LicenseType), licenseType) || (licenseType == LicenseType.Unknown))
                throw new InvalidLicenseException("Invalid license type.");

            try
            {
                // A zero date falls back to MagicDate. SupportCode is left unset, so it is null on
                // return.
                var license = new LicenseInfo()
                {
                    LicenseVersion = data[0],
                    LicenseProduct = licenseProduct,
                    LicenseType = licenseType,
                    ExpirationDate = DeserializeDate(BitConverter.ToUInt16(data, 2)) ?? MagicDate,
                    Scope = DeserializeString(data, 4),
                };
                return license;
            }
            catch (Exception ex)
            {
                // A scope length that runs past the data ends up here, wrapped.
                throw new InvalidLicenseException("Invalid data format", ex);
            }
        }

        /// <summary>
        /// A zero length yields null, not an empty string.
        /// </summary>
        private static string DeserializeString(byte[] data, int startIndex)
        {
            var namelength = data[startIndex];
            if (namelength == 0)
                return null;
            return Encoding.ASCII.GetString(data, startIndex + 1, namelength);
        }

        public static LicenseInfo ReadLicense(string licenseKey, string issuedTo, string supportCode = null, string sourceFilePath = null)
        {
            if (licenseKey == null)
                throw new ArgumentNullException("licenseKey");
            if (issuedTo == null)
                throw new ArgumentNullException("issuedTo");

            // The trimmed values are the ones hashed into the Id and checked against the
            // signature.
            licenseKey = licenseKey.Trim();
            issuedTo = issuedTo.Trim();

            var data1 = Convert.FromBase64String(licenseKey);
            // Skips the length byte and the signature, leaving the payload.
            var data2 = data1.Skip(1 + data1[0]).ToArray();
            var license = Deserialize(data2);

            // Right after Deserialize, SupportCode is null, so a supplied code is next checked in
            // CalculateId, which requires exactly five characters.
            if (supportCode != null)
            {
                if ((license.SupportCode != null) && (license.SupportCode != supportCode))
                    throw new InvalidLicenseException("Invalid support code.");
            }
            license.RegisterOwner(issuedTo);
            // Must follow RegisterOwner, because CalculateId throws while the licensee is null.
            license.CalculateId(licenseKey, supportCode);
            if (!ValidateLicense(licenseKey, issuedTo))
                throw new InvalidLicenseException("The license key is not correct.");

            // The Id checked here already has any support code embedded.
            if (IsLicenseRevoked(license.Id))
                throw new InvalidLicenseException("The license has been revoked.");

            license.SourceFilePath = sourceFilePath;
            return license;
        }

        /// <summary>
        /// Compares the lowercase hyphenated Guid form.
        /// </summary>
        private static bool IsLicenseRevoked(Guid licenseId)
        {
            return RevokedLicenseIds.Contains(licenseId.ToString("D"));
        }

        public static LicenseInfo ReadLicenseFromFile(string filePath, bool throwIfMissing = true)
        {
            // With throwIfMissing false, a missing file returns null; otherwise the read below
            // fails and is wrapped.
            if (!throwIfMissing && !System.IO.File.Exists(filePath))
                return null;

            string licenseKey, issuedTo, supportCode;
            try
            {
                var licenseFileLines = System.IO.File.ReadAllLines(filePath);
                if (licenseFileLines.Length < 3)
                    throw new InvalidLicenseException("Invalid license file format!");
                // A first line shorter than five characters throws here and is wrapped like any
                // other read error, as is the format error above.
                supportCode = licenseFileLines[0].Substring(0, 5).ToUpperInvariant();
                licenseKey = licenseFileLines[1];
                issuedTo = licenseFileLines[2];
            }
            catch (Exception ex)
            {
                throw new Utils.BelroDorException($"Unable to read license from file '{filePath}'.", ex);
            }

            // Called outside the try, so key validation errors propagate unwrapped as
            // InvalidLicenseException.
            return ReadLicense(licenseKey, issuedTo, supportCode, filePath);
        }
    }
}
