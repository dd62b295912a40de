/*
 * Holds the decoded fields of a license and derives its identity. RegisterOwner sets the licensee
 * once, and CalculateId, which throws if no licensee is set, hashes key plus licensee into a Guid.
 * When a support code is given or already set, it is written into the Id's leading bytes, so the
 * Id's hex form starts with that code. Otherwise the code is taken from the hash.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BelroDor.AzureDevOps.Licensing
{
    public class LicenseInfo
    {
        public Guid Id { get; private set; }

        public byte LicenseVersion { get; internal set; }

        public LicenseProduct LicenseProduct { get; set; }

        public LicenseType LicenseType { get; set; }

        public string IssuedTo { get; private set; }

        public string Scope { get; set; }

        public string SupportCode { get; internal set; }

        public string CompatibilitySupportCode { get; private set; }


        public DateTime ExpirationDate { get; set; }

        public int RemainingDays
        {
            get
            {
                // Rounded day difference from today's local date, negative once expired. An
                // expiration two days ago gives -2, and any time-of-day part shifts the rounding.
                return (int)Math.Round((this.ExpirationDate - DateTime.Today).TotalDays);
            }
        }


        public string SourceFilePath { get; set; }


        public LicenseInfo()
        {
            LicenseVersion = 1;
        }

        public void RegisterOwner(string issuedTo)
        {
            // Uses IsNullOrEmpty, so an empty licensee can be overwritten but a non-empty one
            // cannot.
            if (!string.IsNullOrEmpty(IssuedTo))
                throw new InvalidOperationException("The licensee has already been set.");
            IssuedTo = issuedTo;
        }

        public void CalculateId(string key, string supportCode = null)
        {
            if (IssuedTo == null)
                throw new InvalidOperationException("The licensee has not been set.");

            // MD5 here only turns key and licensee, concatenated, into the 16 bytes a Guid needs.
            Id = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(key + IssuedTo)));
            // Taken from the unmodified hash Id, before any support code is embedded.
            CompatibilitySupportCode = Id.ToString("N").Substring(0, 5).ToUpperInvariant();

            // An already-set SupportCode takes precedence over the argument.
            supportCode = SupportCode ?? supportCode;
            if (supportCode != null)
            {
                if (supportCode.Length != 5)
                    throw new InvalidOperationException("Invalid support code.");

                // The code must be five hex digits, or Guid.Parse throws FormatException. In Guid
                // byte order, characters 1-2 land in byte 3, characters 3-4 in byte 2, and
                // character 5 in the high nibble of byte 1.
                var hiddenInId = Guid.Parse(supportCode + new string('0', 32 - supportCode.Length)).ToByteArray();
                var actualId = Id.ToByteArray();

                actualId[3] = hiddenInId[3];
                actualId[2] = hiddenInId[2];
                // Keeps the hash's low nibble. Adding is enough because the padded code leaves
                // that nibble zero.
                actualId[1] = (byte)(hiddenInId[1] + (actualId[1] & 0x0F));
                Id = new Guid(actualId);
                SupportCode = supportCode.ToUpperInvariant();
            }
            else
            {
                // Without a code, SupportCode equals CompatibilitySupportCode and Id stays the
                // pure hash.
                SupportCode = Id.ToString("N").Substring(0, 5).ToUpperInvariant();
            }
        }
    }
}
