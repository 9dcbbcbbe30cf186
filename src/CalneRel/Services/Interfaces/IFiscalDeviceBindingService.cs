namespace CalneRel.Services.Interfaces
{
    /// <summary>
    /// Boundary for the fiscal device binding.
    /// </summary>
    public interface IFiscalDeviceBindingService
    {
        /// <summary>Hard gate evaluated once per issuance attempt.</summary>
        Task<DeviceBindingEvaluation> EvaluateForIssuanceAsync();

        /// <summary>
        /// Establish (or deliberately switch) the cashier's device binding to
        /// THIS machine.
        /// </summary>
        Task EstablishForCurrentDeviceAsync(int userId, string reason);

        /// <summary>
        /// Returns the current binding as a DeviceBindingStatus; issuance is gated by
        /// EvaluateForIssuanceAsync, not by this.
        /// </summary>
        Task<DeviceBindingStatus> GetStatusAsync();
    }
}
