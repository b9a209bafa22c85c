namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// Stored as a DWORD under HKCU\Software\AWCP\Client\AuthenticationType, so the order of the
    /// values must not change.
    /// </summary>
    public enum AuthenticationType
    {
        Unkown,
        Smartcard,
        SoftwareCertificate
    }
}
