namespace CalneRel.Services.Interfaces
{
    /// <summary>
    /// Lets the auto-sync loop be woken immediately when a fiscal pairing is
    /// added or completed, instead of waiting for the next periodic poll.
    /// </summary>
    public interface IFiscalDrainSignal
    {
        /// <summary>Requests an immediate drain pass (best-effort, non-blocking).</summary>
        void RequestImmediateDrain();
    }
}
