namespace SOLNOTEC.Support
{
    /// <summary>
    /// How SOLNOTECSmtp secures its connection. Auto upgrades with STARTTLS when the server offers it,
    /// None stays plain, StartTls requires the upgrade and Tls opens the connection encrypted.
    /// </summary>
    public enum SOLNOTECSmtpSecurity
    {
        Auto,
        None,
        StartTls,
        Tls
    }
}
