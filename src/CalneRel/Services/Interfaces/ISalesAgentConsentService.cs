using CalneRel.Core.Ipc;

namespace CalneRel.Services.Interfaces
{
    /// <summary>
    /// Read/enable/disable the consent signal that grants the local Sales
    /// Agent control of bound companies.
    /// </summary>
    public interface ISalesAgentConsentService
    {
        /// <summary>True when the consent signal is supported on this platform.</summary>
        bool IsSupported { get; }

        /// <summary>The Sales Agent package identity this install should be using.</summary>
        string? ApprovedPackage { get; }

        /// <summary>Read the current consent envelope.</summary>
        SalesAgentConsent Read();

        /// <summary>True when a consent record exists but its package does not match the running ApprovedPackage.</summary>
        bool RequiresReauthorization { get; }

        /// <summary>Enable consent for the running ApprovedPackage.</summary>
        SalesAgentConsent Enable(string operatorId, string operatorName);

        /// <summary>Disable consent.</summary>
        SalesAgentConsent Disable();
    }
}
