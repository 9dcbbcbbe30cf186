/*
 * Plain request and result shapes for onboarding a business, POS, branch and application; they
 * hold values only and perform no validation.
 */
namespace CalneRel.Services.Interfaces
{
    /// <summary>
    /// Business / POS / Branch / Application onboarding request.
    /// </summary>
    public class OnboardingRequest
    {
        /// <summary>
        /// Kept as a string so leading zeros survive: "0001" would become 1 in a numeric field.
        /// </summary>
        public string FiscalizationNo { get; set; } = string.Empty; // 0001
        public long BusinessId { get; set; }                        // NUI
        public long PosId { get; set; }
        public long BranchId { get; set; }
        public long ApplicationId { get; set; }
        public string Environment { get; set; } = "Test";           // Test or Prod
    }

    public class OnboardingResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? BusinessName { get; set; }
    }
}
