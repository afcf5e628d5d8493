/*
 * Wraps an optional license with trial and expiry flags; capture needs a license that is not
 * marked expired, while consulting only needs a license to be present.
 */
using System;

namespace SistemaPesaje.Application.Models
{
    public sealed class LicenseStatus
    {
        public bool HasLicense => License != null;
        public LicenseInfo? License { get; set; }
        public bool IsTrial { get; set; }
        public bool IsExpired { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }
        public bool CanCapture => HasLicense && !IsExpired;
        public bool CanConsult => HasLicense;
        public string Message { get; set; } = "";
    }

}
