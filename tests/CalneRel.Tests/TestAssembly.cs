// The data, audit and UI tests share process-wide state (the profile folder override, the host's main
// thread and Essentials), so the collections run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalneRel.Tests
{
    internal static class TestProcessSetup
    {
        /// <summary>
        /// The TLS stand-ins' certificates are trusted before any test builds a certificate chain:
        /// .NET reads the trust store once per process.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void TrustStandIns() => Ops.StandInServer.TrustStandIns();
    }
}
