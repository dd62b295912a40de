/*
 * Licensing data with two derived values: an Id hashed from a key and the licensee, and a short
 * support code cut from that Id. RegisterOwner must run before CalculateId.
 */
using System;
using System.Security.Cryptography;
using System.Text;


namespace BelroDor.MTM.Licensing
{
    public class LicenseInfo
    {
        /// <summary>
        /// Scenarios (outline examples counted one by one) that one run may synchronize with an
        /// Enterprise or lower licence, and with a Standard or lower one, such as the free licence.
        /// </summary>
        public const int ENTERPRISE_SCENARIO_LIMIT = 300;
        public const int PROFESSIONAL_SCENARIO_LIMIT = 30;

        public Guid Id { get; private set; }
        public byte LicenseVersion { get; internal set; }
        public LicenseProduct LicenseProduct { get; set; }
        public LicenseType LicenseType { get; set; }
        public string IssuedTo { get; private set; }
        public string Scope { get; set; }
        public string SupportCode
        {
            // Takes the first five of the 32 hex digits of Id and upper-cases them.
            get { return Id.ToString("N").Substring(0, 5).ToUpperInvariant(); }
        }
        public DateTime ExpirationDate { get; set; }
        public int RemainingDays
        {
            // Days from today's date to ExpirationDate, negative once expired; Math.Round rounds
            // halves to even, so 1.5 days gives 2 and 2.5 also gives 2.
            get { return (int)Math.Round((ExpirationDate - DateTime.Today).TotalDays); }
        }

        public LicenseInfo()
        {
            LicenseVersion = 1;
        }

        public void RegisterOwner(string issuedTo)
        {
            // An empty licensee does not count as set, so it can still be replaced.
            if (!string.IsNullOrEmpty(IssuedTo))
            {
                throw new InvalidOperationException("The licensee has already been set.");
            }
            IssuedTo = issuedTo;
        }

        public void CalculateId(string key)
        {
            if (IssuedTo == null)
            {
                throw new InvalidOperationException("The licensee has not been set.");
            }
            var keyBytes = Encoding.UTF8.GetBytes(key + IssuedTo);

            // The 16-byte MD5 digest of the UTF-8 key plus licensee fills a Guid exactly, so the
            // same pair always yields the same Id.
            byte[] hash = new MD5CryptoServiceProvider().ComputeHash(keyBytes);

            this.Id = new Guid(hash);
        }
    }
}
