/*
 * SOLNOTECSmtp against a real SMTP server (the SmtpServer package) run in-process on a free loopback
 * port. SOLNOTECSmtp accepts a server certificate only when it validates with no policy error, so
 * the fixture makes one self-signed certificate trusted for this test process (SSL_CERT_FILE, read
 * by OpenSSL when .NET first loads the root store) and keeps a second one untrusted.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests.Support;

/// <summary>
/// A class fixture created once before the SmtpTests run: the trusted certificate's PEM goes into a
/// temporary file that SSL_CERT_FILE points at, and the untrusted one is never written there. The
/// variable has to be set before .NET first loads the root store in this process, or it has no
/// effect.
/// </summary>
public sealed class SmtpCertificates : IDisposable
{
    public readonly X509Certificate2 Trusted = create();
    public readonly X509Certificate2 Untrusted = create();
    /// <summary>
    /// The process id keeps concurrent test processes from sharing one file.
    /// </summary>
    readonly string _file = Path.Combine(Path.GetTempPath(), $"smtp-tests-{Environment.ProcessId}.pem");

    public SmtpCertificates()
    {
        File.WriteAllText(_file, Trusted.ExportCertificatePem());
        // Set natively: Environment.SetEnvironmentVariable does not reach OpenSSL's getenv.
        setenv("SSL_CERT_FILE", _file, 1);
    }

    /// <summary>
    /// Only the file is removed; the environment variable stays set for the rest of the process.
    /// </summary>
    public void Dispose() => File.Delete(_file);

    static X509Certificate2 create()
    {
        // A fresh RSA key and self-signed certificate on every call, so Trusted and Untrusted
        // never share a key.
        var request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // Valid from a day back to a day ahead, so small clock differences cannot make it not yet
        // valid.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>
    /// Native setenv with overwrite set to 1 replaces any value already present.
    /// </summary>
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);
}

/// <summary>An in-process SMTP server; it refuses the recipient nobody@… and counts good logins.</summary>
sealed class MailServer : IDisposable
{
    public const string User = "relay", Password = "secret";
    /// <summary>
    /// Chosen once per server; the constructor waits below until something accepts connections on
    /// it.
    /// </summary>
    public readonly int Port = Ports.FreeTcp();
    public readonly ConcurrentQueue<(string From, string[] To, string Text)> Mail = new();
    /// <summary>
    /// Raised with Interlocked from inside the authenticator, which runs on the server's side
    /// rather than the test's.
    /// </summary>
    public int Logins;
    readonly CancellationTokenSource _stop = new();
    readonly Task _running;

    /// <summary>
    /// Without a certificate no TLS is offered; implicitTls starts TLS on connect; plainLogin lets
    /// AUTH run over an unencrypted connection; tls limits the protocols unless it is None.
    /// </summary>
    public MailServer(X509Certificate2 certificate = null, bool implicitTls = false, bool plainLogin = true, SslProtocols tls = SslProtocols.None)
    {
        var options = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(b =>
        {
            b.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).IsSecure(implicitTls).AllowUnsecureAuthentication(plainLogin);
            if (certificate != null) { b.Certificate(certificate); }
            if (tls != SslProtocols.None) { b.SupportedSslProtocols(tls); }
        }).Build();
        var services = new ServiceProvider();
        // The increment is evaluated only when user and password match, and it always returns more
        // than 0, so the result stays true; a wrong password leaves Logins unchanged.
        services.Add(new DelegatingUserAuthenticator((user, password) =>
            user == User && password == Password && Interlocked.Increment(ref Logins) > 0));
        services.Add(new Store(Mail));
        services.Add(new Filter());
        // The task is kept so Dispose can wait for the server to end.
        _running = new global::SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);

        // Probes every 20 ms until a connection succeeds; after 5 s the exception filter no longer
        // matches and the SocketException leaves the constructor.
        for (var until = DateTime.UtcNow.AddSeconds(5); ; Thread.Sleep(20))
        {
            try { using var probe = new TcpClient(); probe.Connect(IPAddress.Loopback, Port); return; }
            catch (SocketException) when (DateTime.UtcNow < until) { }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waits up to 2 s; the AggregateException from the cancelled task is expected and ignored.
        try { _running.Wait(2000); } catch (AggregateException) { }
    }

    sealed class Store(ConcurrentQueue<(string, string[], string)> mail) : MessageStore
    {
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // Keeps the envelope sender, every accepted recipient and the raw message text,
            // decoded as UTF-8.
            mail.Enqueue((address(transaction.From), transaction.To.Select(address).ToArray(), Encoding.UTF8.GetString(buffer.ToArray())));
            return Task.FromResult(SmtpResponse.Ok);
        }

        static string address(IMailbox box) => box.User + "@" + box.Host;
    }

    sealed class Filter : MailboxFilter
    {
        /// <summary>
        /// Refusing by local part lets tests cover partly and fully refused recipient lists.
        /// </summary>
        public override Task<bool> CanDeliverToAsync(ISessionContext context, IMailbox to, IMailbox from, CancellationToken token)
            => Task.FromResult(to.User != "nobody");
    }
}

/// <summary>
/// Shares the collection with the other socket tests and receives the certificate fixture, created
/// once for the class.
/// </summary>
[Collection(Ports.Name)]
public class SmtpTests(SmtpCertificates certificates) : IClassFixture<SmtpCertificates>
{
    [Theory]
    [InlineData(SOLNOTECSmtpSecurity.None, false, SslProtocols.None)]
    [InlineData(SOLNOTECSmtpSecurity.StartTls, false, SslProtocols.None)]
    [InlineData(SOLNOTECSmtpSecurity.Tls, true, SslProtocols.None)]
    [InlineData(SOLNOTECSmtpSecurity.Tls, true, SslProtocols.Tls13)]
    public void Send_LogsInAndDelivers(SOLNOTECSmtpSecurity security, bool implicitTls, SslProtocols serverTls)
    {
        using var server = new MailServer(certificates.Trusted, implicitTls, tls: serverTls);
        using var smtp = client(server, security, MailServer.Password);

        // lastError becomes the assertion message when sending fails.
        Assert.True(smtp.Send(message("Level report", "Shade 3 is at 40%.\nShade 4 is closed.", "ops@example.com")), smtp.lastError);

        // Every mode but None must have encrypted the connection.
        Assert.Equal(security != SOLNOTECSmtpSecurity.None, smtp.lastEncrypted);
        Assert.Equal(1, server.Logins);
        var mail = Assert.Single(server.Mail);
        Assert.Equal("driver@example.com", mail.From);
        Assert.Equal(new[] { "ops@example.com" }, mail.To);
        Assert.Equal("Level report", header(mail.Text, "Subject"));
        // The body arrives base64 encoded, and each of its '\n' line breaks comes back as '\r\n'.
        Assert.Equal("Shade 3 is at 40%.\r\nShade 4 is closed.", body(mail.Text));
    }

    [Fact]
    public void Send_EncodesHeadersAsWordsAndBodyAsBase64()
    {
        using var server = new MailServer();
        using var smtp = client(server, SOLNOTECSmtpSecurity.None);
        // Non-ASCII text, 40 repeated characters and a character outside the Basic Multilingual
        // Plane make the subject need several encoded words.
        var subject = "Störung " + new string('ü', 40) + " 😀";
        // The last line is a lone dot, which would end DATA if sent raw; it must still come back
        // unchanged.
        var sent = message(subject, ".a line that starts with a dot\r\n.", "a@example.com", "b@example.com");
        sent.FromName = "Büro";
        sent.ReplyTo = "desk@example.com";
        // Priority -1 is expected to appear as X-Priority 5.
        sent.Priority = -1;

        Assert.True(smtp.Send(sent), smtp.lastError);

        var text = Assert.Single(server.Mail).Text;
        Assert.Equal(subject, decodeWords(header(text, "Subject")));
        // Each encoded word stays within 75 characters, the RFC 2047 limit.
        Assert.All(Regex.Matches(header(text, "Subject"), @"\S+"), word => Assert.InRange(word.Length, 1, 75));
        // The display name is encoded; the address itself stays plain.
        Assert.Equal("Büro <driver@example.com>", decodeWords(header(text, "From")));
        Assert.Equal("a@example.com, b@example.com", header(text, "To"));
        Assert.Equal("desk@example.com", header(text, "Reply-To"));
        Assert.Equal("5", header(text, "X-Priority"));
        Assert.Equal(sent.Body, body(text));
    }

    [Fact]
    public void Send_RefusedLogin_ReportsRejectedCredentials()
    {
        using var server = new MailServer(certificates.Trusted);
        using var smtp = client(server, SOLNOTECSmtpSecurity.StartTls, "wrong");

        // The server offers STARTTLS here, so the wrong password is sent over the encrypted
        // connection and refused there.
        Assert.False(smtp.Send(message("s", "b", "ops@example.com")));

        Assert.True(smtp.loginRefused);
        // The error text carries the server's 535 reply.
        Assert.StartsWith("The credentials were rejected: 535", smtp.lastError);
        Assert.Empty(server.Mail);
    }

    [Theory]
    [InlineData("ops@example.com,nobody@example.com", null)]
    [InlineData("nobody@example.com", "The server refused every recipient: 5")]
    public void Send_SkipsRefusedRecipients(string to, string error)
    {
        using var server = new MailServer();
        using var smtp = client(server, SOLNOTECSmtpSecurity.None);

        // One refused recipient among others still lets the mail go to the rest; refusing all of
        // them fails with the server's 5xx reply.
        Assert.Equal(error == null, smtp.Send(message("s", "b", SOLNOTECSmtp.ParseAddresses(to).ToArray())));

        if (error == null) { Assert.Equal(new[] { "ops@example.com" }, Assert.Single(server.Mail).To); }
        else { Assert.StartsWith(error, smtp.lastError); Assert.Empty(server.Mail); }
    }

    [Theory]
    [InlineData("driver@example", "ops@example.com", "The From address is not valid: 'driver@example")]
    [InlineData("driver@example.com", "", "The To request parameter did not contain a recipient.")]
    [InlineData("driver@example.com", "ops@example.com; ops@bad..com", "A recipient address is not valid: 'ops@bad..com")]
    public void Send_InvalidAddress_FailsBeforeConnecting(string from, string to, string error)
    {
        // Nothing listens on the port, so a connection attempt would report a refused connection.
        using var smtp = new SOLNOTECSmtp { Host = "127.0.0.1", Port = Ports.FreeTcp(), Security = SOLNOTECSmtpSecurity.None };
        // The From address is checked before any connection, like the recipients and an empty To
        // list.
        var sent = message("s", "b", SOLNOTECSmtp.ParseAddresses(to).ToArray());
        sent.From = from;

        Assert.False(smtp.Send(sent));
        Assert.Equal(error, smtp.lastError);
    }

    [Fact]
    public void Check_LogsInWithoutSending()
    {
        using var server = new MailServer(certificates.Trusted);
        using var smtp = client(server, SOLNOTECSmtpSecurity.Auto, MailServer.Password);

        Assert.True(smtp.Check(), smtp.lastError);
        Assert.True(smtp.lastEncrypted);
        Assert.Equal(1, server.Logins);
        Assert.Empty(server.Mail);
    }

    [Theory]
    [InlineData("", "The Host is empty")]
    [InlineData("127.0.0.1", "The server refused the connection to '127.0.0.1' on port")]
    public void Check_Unreachable_ReportsWhy(string host, string error)
    {
        // An empty Host fails before connecting; a port nobody listens on gives a refused
        // connection.
        using var smtp = new SOLNOTECSmtp { Host = host, Port = Ports.FreeTcp(), connectTimeout = 5 };

        Assert.False(smtp.Check());
        Assert.StartsWith(error, smtp.lastError);
    }

    [Fact]
    public void Check_UntrustedCertificate_FailsTheHandshake()
    {
        // Implicit TLS with the untrusted certificate fails validation, so no login happens.
        using var server = new MailServer(certificates.Untrusted, implicitTls: true);
        using var smtp = client(server, SOLNOTECSmtpSecurity.Tls, MailServer.Password);

        Assert.False(smtp.Check());
        Assert.StartsWith($"The TLS handshake with '127.0.0.1' on port {server.Port} failed.", smtp.lastError);
        Assert.Equal(0, server.Logins);
    }

    /// <summary>Credentials never travel unencrypted unless None was chosen, and STARTTLS is used when offered.</summary>
    [Theory]
    [InlineData(SOLNOTECSmtpSecurity.Auto, false, false, true, null)]
    [InlineData(SOLNOTECSmtpSecurity.Auto, true, true, false, null)]
    [InlineData(SOLNOTECSmtpSecurity.Auto, true, false, true, "The server does not advertise STARTTLS, the credentials are not sent over an unencrypted connection.")]
    [InlineData(SOLNOTECSmtpSecurity.StartTls, false, false, true, "The server does not advertise STARTTLS, the security method STARTTLS was requested.")]
    [InlineData(SOLNOTECSmtpSecurity.None, true, true, false, "The server offers no authentication mechanism over this connection and will not accept a plain text login.")]
    public void Check_FollowsSecurityRules(SOLNOTECSmtpSecurity security, bool login, bool certificate, bool plainLogin, string error)
    {
        // No certificate means STARTTLS is not advertised; plainLogin decides whether AUTH is
        // offered before encryption.
        using var server = new MailServer(certificate ? certificates.Trusted : null, plainLogin: plainLogin);
        // A null password leaves Username empty, which the first and fourth cases use to connect
        // without a login.
        using var smtp = client(server, security, login ? MailServer.Password : null);

        Assert.Equal(error == null, smtp.Check());
        Assert.StartsWith(error ?? "", smtp.lastError);
        // Encryption follows only from a certificate being offered together with a mode other than
        // None.
        Assert.Equal(certificate && security != SOLNOTECSmtpSecurity.None, smtp.lastEncrypted);
        // A login is counted only in the passing case that sent credentials.
        Assert.Equal(error == null && login ? 1 : 0, server.Logins);
    }

    [Theory]
    [InlineData("TLS / SSL", SOLNOTECSmtpSecurity.Tls)]
    [InlineData(" ssl ", SOLNOTECSmtpSecurity.Tls)]
    [InlineData("tlsssl", SOLNOTECSmtpSecurity.Tls)]
    [InlineData("STARTTLS (port 587)", SOLNOTECSmtpSecurity.StartTls)]
    [InlineData("None", SOLNOTECSmtpSecurity.None)]
    [InlineData("off", SOLNOTECSmtpSecurity.None)]
    [InlineData("TLS 1.3", SOLNOTECSmtpSecurity.Auto)]
    [InlineData(null, SOLNOTECSmtpSecurity.Auto)]
    public void ParseSecurity(string text, SOLNOTECSmtpSecurity expected)
    {
        // Unrecognised text, including "TLS 1.3", and null fall back to Auto.
        Assert.Equal(expected, SOLNOTECSmtp.ParseSecurity(text));
    }

    [Theory]
    [InlineData("a@example.com, b@example.com", "a@example.com|b@example.com")]
    [InlineData("Desk <desk@example.com>;\r\nDESK@example.com\n'c@example.com'", "desk@example.com|c@example.com")]
    [InlineData("a@example.com b@example.com", "a@example.com|b@example.com")]
    [InlineData(" ", "")]
    public void ParseAddresses(string text, string expected)
    {
        // Splits on commas, semicolons, spaces and line breaks, takes the address inside angle
        // brackets, strips quotes, drops tokens without an address, and keeps only the first of
        // addresses that differ only in case.
        Assert.Equal(expected, string.Join("|", SOLNOTECSmtp.ParseAddresses(text)));
    }

    [Theory]
    [InlineData("a@example.com", true)]
    [InlineData("a.b@mail.example.com", true)]
    [InlineData("@example.com", false)]
    [InlineData("a@b@example.com", false)]
    [InlineData("a@example", false)]
    [InlineData("a@example.", false)]
    [InlineData("a@.com", false)]
    [InlineData("a@example..com", false)]
    [InlineData("a b@example.com", false)]
    [InlineData("a@example.com>\r\nRCPT TO:<x@example.com", false)]
    [InlineData(null, false)]
    public void IsValidAddress(string address, bool valid)
    {
        // An address needs exactly one '@', a non-empty local part and a dotted domain without
        // empty labels; spaces or line breaks, which could carry a second SMTP command, make it
        // invalid.
        Assert.Equal(valid, SOLNOTECSmtp.IsValidAddress(address));
    }

    /// <summary>
    /// Short timeouts keep the failing cases quick; without a password no username is set either.
    /// </summary>
    static SOLNOTECSmtp client(MailServer server, SOLNOTECSmtpSecurity security, string password = null) => new SOLNOTECSmtp
    {
        Host = "127.0.0.1", Port = server.Port, Security = security, connectTimeout = 5, timeout = 5,
        Username = password == null ? string.Empty : MailServer.User, Password = password ?? string.Empty,
    };

    static SOLNOTECSmtpMessage message(string subject, string body, params string[] to) => new SOLNOTECSmtpMessage
    {
        From = "driver@example.com", To = to.ToList(), Subject = subject, Body = body,
    };

    /// <summary>
    /// In multiline mode '$' matches before '\n', so the '\r' of each CRLF is matched explicitly
    /// and left out of the value.
    /// </summary>
    static string header(string text, string name) =>
        Regex.Match(text, "^" + name + ": (.*?)\r$", RegexOptions.Multiline).Groups[1].Value;

    /// <summary>
    /// Everything after the first blank line is the base64 body; Convert.FromBase64String skips the
    /// line breaks inside it.
    /// </summary>
    static string body(string text) =>
        Encoding.UTF8.GetString(Convert.FromBase64String(text.Substring(text.IndexOf("\r\n\r\n") + 4)));

    /// <summary>Decodes RFC 2047 B words; the space between two adjacent words is not text.</summary>
    static string decodeWords(string value) => Regex.Replace(value, @"=\?UTF-8\?B\?([^?]*)\?=( (?==\?))?",
        m => Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value)));
}
