namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// Where an error shown on the VPN page comes from; ResetError clears one source only.
    /// </summary>
    public enum ClientErrorType
    {
        Vpn,
        Tap,
        Wwh
    }

    /// <summary>
    /// Ordered from least to most important; ClientErrorHandler compares them with &lt;=.
    /// </summary>
    public enum ClientErrorPriority
    {
        Low,
        Medium,
        High
    }
}
