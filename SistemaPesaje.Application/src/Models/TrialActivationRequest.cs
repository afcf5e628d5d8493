/*
 * Contact data and two consent flags for a trial activation request; texts start empty and both
 * flags false.
 */
namespace SistemaPesaje.Application.Models
{
    public sealed class TrialActivationRequest
    {
        public string FullName { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string Email { get; set; } = "";
        public string Phone { get; set; } = "";
        public bool AcceptedPrivacy { get; set; }
        public bool AcceptedMarketing { get; set; }
    }

}
