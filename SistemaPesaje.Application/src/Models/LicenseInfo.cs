/*
 * Plain state for one license: key, product, client and machine identity, a status text, plan type
 * and grace days, plus issue, expiry and validation timestamps. A new instance starts in Trial
 * mode with status NOT_ACTIVATED, every other text empty and both validation flags false.
 */
using System;

namespace SistemaPesaje.Application.Models
{
    public sealed class LicenseInfo
    {
        public string Mode { get; set; } = "Trial";
        public string LicenseKey { get; set; } = "";
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string MachineHash { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Status { get; set; } = "NOT_ACTIVATED";
        public string LicensePlanType { get; set; } = "";

        public int OfflineGraceDays { get; set; }

        public DateTime IssuedAtUtc { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }
        public DateTime? LastValidatedAtUtc { get; set; }
        public DateTime LastSuccessfulValidationUtc { get; set; }

        public bool IsOnlineValidated { get; set; }
        public bool IsWithinGracePeriod { get; set; }
    }

}
