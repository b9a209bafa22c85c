// The client's tests share process-wide state (GlobalContext, ClientErrorHandler, SSLVerification's
// flag, the user's registry and certificate store), so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
