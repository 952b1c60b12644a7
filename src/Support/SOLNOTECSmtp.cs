/*
 * Sends plain text mail over SMTP with a hand-written client. Send and Check take a shared lock
 * and copy the timeouts into the active fields. They then call connect, which opens TCP, wraps the
 * stream in TLS (at once or after STARTTLS), greets with EHLO and logs in. Every command is
 * written and then answered by the expect-code form of command, which reads a possibly multi-line
 * reply and puts failure text into lastError. socket and ioStream hold the one open connection;
 * connect drops any earlier one first, and quit and closeConnection always clear both.
 * buildMessage produces the headers and a base64 body, and toDataText dot-stuffs it before DATA.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Zero dependency SMTP client. Connects with SslStream depending on the selected security method,
    /// authenticates with AUTH LOGIN or AUTH PLAIN, and sends one message at a time.
    /// </summary>
    public class SOLNOTECSmtp : IDisposable
    {
        private string host = string.Empty;
        /// <summary>
        /// With Security set to Auto, connect chooses implicit TLS only when this is 465, so the
        /// default 587 starts in plain text and relies on STARTTLS.
        /// </summary>
        private int port = 587;
        private SOLNOTECSmtpSecurity security;
        private string username = string.Empty;
        private string password = string.Empty;
        private string heloName = string.Empty;
        /// <summary>
        /// Seconds. Send copies this into activeConnectTimeout on every call, while Check may
        /// replace it for a single call.
        /// </summary>
        private int connectTimeoutSeconds = 15;
        private int timeoutSeconds = 30;

        /// <summary>
        /// Set by authenticate only when the failed login ended with reply 534 or 535, and reset at
        /// the start of every connect.
        /// </summary>
        private bool lastLoginRefused;
        private string lastErrorText = string.Empty;
        /// <summary>
        /// True once upgradeToTls has finished the handshake. authenticate uses it to choose which
        /// error text to report.
        /// </summary>
        private bool encrypted;

        private TcpClient socket;
        private Stream ioStream;
        /// <summary>
        /// Code of the most recent reply parsed by readReply, or 0 when none could be parsed.
        /// authenticate reads it after a failed login.
        /// </summary>
        private int lastReply;
        /// <summary>
        /// Timeouts in seconds for the operation in progress. connectTcp and setReadTimeout read
        /// these, not the configured properties.
        /// </summary>
        private int activeConnectTimeout;
        private int activeTimeout;

        /// <summary>
        /// Serializes Send and Check, since both drive the single connection held in socket and
        /// ioStream.
        /// </summary>
        private readonly object semaphore = new object();
        /// <summary>
        /// Lines of the last EHLO reply after the greeting line. The list is empty after a HELO
        /// fallback, and authenticate and offersExtension read it.
        /// </summary>
        private List<string> extensions = new List<string>();

        public string Host { get => host; set => host = value; }
        public int Port { get => port; set => port = value; }
        public SOLNOTECSmtpSecurity Security { get => security; set => security = value; }
        public string Username { get => username; set => username = value; }
        public string Password { get => password; set => password = value; }
        public string HeloName { get => heloName; set => heloName = value; }
        public int connectTimeout { get => connectTimeoutSeconds; set => connectTimeoutSeconds = value; }
        public int timeout { get => timeoutSeconds; set => timeoutSeconds = value; }

        /// <summary>
        /// Readable reason for the last failure, emptied again when Send or Check succeeds.
        /// </summary>
        public string lastError { get => lastErrorText; private set => lastErrorText = value; }
        public bool loginRefused { get => lastLoginRefused; private set => lastLoginRefused = value; }
        public bool lastEncrypted { get => encrypted; private set => encrypted = value; }

        /// <summary>
        /// Optional callbacks. onConsole receives trace text for each step; onException receives
        /// only the exceptions caught by Send.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECSmtp Dispose");
            // Drops any open connection directly, without sending QUIT.
            closeConnection();
        }

        /// <summary>
        /// Sends a message. Recipients that are rejected are skipped. Returns true only if at
        /// least one recipient accepted the message and the server accepted the body.
        /// </summary>
        /// <param name="message">Message to send.</param>
        /// <returns>True if the message was accepted for delivery.</returns>
        public bool Send(SOLNOTECSmtpMessage message)
        {
            // The null-conditional is needed because message is checked only later, in
            // validateMessage.
            onConsole?.Invoke(string.Format("SOLNOTECSmtp Send Host:'{0}' Port:{1} Subject:'{2}'",
                Host, Port, message?.Subject));

            lock (semaphore)
            {
                try
                {
                    if (!validateMessage(message)) return false;

                    // Send always uses the configured timeouts, unlike Check, which may override
                    // them per call.
                    activeConnectTimeout = connectTimeout;
                    activeTimeout = timeout;

                    if (!connect()) return false;

                    if (!command("MAIL FROM:<" + sanitizeAddress(message.From) + ">", 250))
                    {
                        // quit sends QUIT, closes the connection and hands back the false passed
                        // in.
                        return quit(false);
                    }

                    int accepted = 0;
                    // Each recipient gets its own RCPT TO. A refusal is only logged, so one
                    // rejected address does not stop delivery to the others.
                    foreach (string address in message.To)
                    {
                        // 250 (accepted) and 251 (will forward) both count as accepted.
                        if (command("RCPT TO:<" + sanitizeAddress(address) + ">", 250, 251)) accepted++;
                        else onConsole?.Invoke("SOLNOTECSmtp Recipient refused: " + address + " (" + lastError + ")");
                    }
                    if (accepted == 0)
                    {
                        // When every recipient was refused, lastError still holds the text of the
                        // last refusal, which is prefixed here.
                        lastError = "The server refused every recipient: " + lastError;
                        return quit(false);
                    }

                    // 354 means the server is now waiting for the message text.
                    if (!command("DATA", 354))
                    {
                        return quit(false);
                    }

                    // buildMessage strips its own trailing line breaks, so CRLF.CRLF (the end of
                    // data marker) directly follows the last body line. Passing false still logs
                    // texts under 500 characters in full; longer ones log only their length.
                    write(toDataText(buildMessage(message)) + "\r\n.\r\n", false);

                    //
                    //  Some servers queue the message and only then answer the end of data marker. Give that answer
                    //  all the time the user asked for, never less than ten minutes.
                    //

                    setReadTimeout(Math.Max(activeTimeout, 600));
                    // This form only reads a reply; nothing is written, because the marker above
                    // was the command.
                    bool queued = command(250);
                    // Restores the normal wait for the QUIT reply that follows.
                    setReadTimeout(activeTimeout);
                    if (!queued)
                    {
                        return quit(false);
                    }

                    onConsole?.Invoke(string.Format("SOLNOTECSmtp Message accepted for {0} of {1} recipients",
                        accepted, message.To.Count));

                    lastError = string.Empty;
                    return quit(true);
                }
                catch (Exception e)
                {
                    // Any exception from the socket, the stream or the TLS handshake ends here.
                    // The connection is dropped without QUIT, and formatError turns the exception
                    // into readable text.
                    lastError = formatError(e);
                    closeConnection();
                    onException?.Invoke("SOLNOTECSmtp Send failed", e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Connects, optionally upgrades to TLS and authenticates without sending anything.
        /// </summary>
        /// <param name="connectSeconds">Seconds to wait for the connection, 0 keeps the configured timeout.</param>
        /// <param name="readSeconds">Seconds to wait for a server answer, 0 keeps the configured timeout.</param>
        /// <returns>True if the Host resolved, the server spoke SMTP and the credentials were accepted.</returns>
        public bool Check(int connectSeconds = 0, int readSeconds = 0)
        {
            onConsole?.Invoke(string.Format("SOLNOTECSmtp Check Host:'{0}' Port:{1} Security:{2} ConnectSeconds:{3} ReadSeconds:{4}",
                Host, Port, Security, connectSeconds, readSeconds));

            lock (semaphore)
            {
                try
                {
                    // Zero or negative arguments fall back to the configured values. For example,
                    // Check(5) waits 5 seconds to connect and the configured timeout for each
                    // reply.
                    activeConnectTimeout = connectSeconds > 0 ? connectSeconds : connectTimeout;
                    activeTimeout = readSeconds > 0 ? readSeconds : timeout;

                    // connect already performs TLS and the login, so a true result means the whole
                    // dialog up to authentication worked; nothing is sent after it except QUIT.
                    if (!connect()) return false;

                    lastError = string.Empty;
                    return quit(true);
                }
                catch (Exception e)
                {
                    // Unlike Send, Check reports the exception only through onConsole, not
                    // onException.
                    lastError = formatError(e);
                    onConsole?.Invoke("SOLNOTECSmtp Check failed, " + lastError);
                    closeConnection();
                    return false;
                }
            }
        }

        /// <summary>
        /// Splits a list of addresses.
        /// </summary>
        /// <param name="text">Addresses separated by commas, semicolons or new lines.</param>
        /// <returns>Unique trimmed addresses.</returns>
        public static List<string> ParseAddresses(string text)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return result;

            foreach (string part in text.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int open = part.IndexOf('<');
                // When there is no '<', open is -1, so the search for '>' starts at index 0 and
                // the bracket branch is not taken.
                int closed = part.IndexOf('>', open + 1);
                string[] words = (open >= 0 && closed > open)
                    ? new[] { part.Substring(open + 1, closed - open - 1) }
                    : part.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string word in words)
                {
                    string address = word.Trim().Trim('"', '\'');
                    // Duplicates are compared ignoring case, and the first spelling is kept.
                    // Entries are not checked with IsValidAddress here.
                    if (address.Length > 0 && !result.Contains(address, StringComparer.OrdinalIgnoreCase))
                    {
                        result.Add(address);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Validates an email address. Rejects anything with spaces or line breaks so a value typed into a string
        /// parameter cannot alter the SMTP dialog around it.
        /// </summary>
        /// <param name="address">Address to check.</param>
        /// <returns>True if the address is safe and has a dot in its domain.</returns>
        public static bool IsValidAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return false;

            int at = address.IndexOf('@');
            // Requires exactly one '@', and not as the first character.
            if (at < 1 || at != address.LastIndexOf('@')) return false;
            // Characters that would end the address inside RCPT TO or a header, or start a new
            // line of the dialog, are refused.
            if (address.IndexOfAny(new[] { ' ', '<', '>', '"', ',', ';', '\n', '\r' }) >= 0) return false;

            string domain = address.Substring(at + 1);
            return domain.Length > 2 && domain.IndexOf('.') > 0 && !domain.EndsWith(".") && !domain.Contains("..");
        }

        /// <summary>
        /// Converts the UI value entered for the Security request parameter into the enum.
        /// </summary>
        /// <param name="text">Value entered for the Security request parameter.</param>
        /// <returns>The matching security method, Auto when the text is not understood.</returns>
        public static SOLNOTECSmtpSecurity ParseSecurity(string text)
        {
            // Spaces are removed after lowercasing, so "TLS / SSL" becomes "tls/ssl" and "Start
            // TLS" becomes "starttls".
            string value = (text ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", string.Empty);

            // A prefix match, so any value beginning with "starttls" selects StartTls.
            if (value.StartsWith("starttls")) return SOLNOTECSmtpSecurity.StartTls;
            if (value == "tls" || value == "ssl" || value == "tlsssl" || value == "tls/ssl") return SOLNOTECSmtpSecurity.Tls;
            if (value == "none" || value == "plain" || value == "off") return SOLNOTECSmtpSecurity.None;
            // Anything else, including null or empty text, yields Auto.
            return SOLNOTECSmtpSecurity.Auto;
        }

        private bool connect()
        {
            onConsole?.Invoke(string.Format("SOLNOTECSmtp connect Host:'{0}' Port:{1} Security:{2}", host, port, security));

            // Per-attempt results are reset, so loginRefused and lastEncrypted describe only this
            // connection.
            lastLoginRefused = false;
            lastEncrypted = false;
            lastError = string.Empty;

            // Any connection left over from an earlier call is dropped before a new one is opened.
            closeConnection();

            if (string.IsNullOrWhiteSpace(host))
            {
                lastError = "The Host is empty, configure the connector in Zoom Admin with your mail server.";
                return false;
            }

            // With implicit TLS the handshake happens before any SMTP text. Tls always uses it,
            // and Auto uses it only on port 465.
            bool implicitTls = security == SOLNOTECSmtpSecurity.Tls ||
                               (security == SOLNOTECSmtpSecurity.Auto && port == 465);

            if (!connectTcp()) return false;

            // For implicit TLS the 220 greeting arrives encrypted, so the upgrade must come before
            // reading it.
            if (implicitTls) upgradeToTls();

            if (!command(220)) return quit(false);

            if (!hello()) return quit(false);

            // None skips encryption entirely. Auto and StartTls try STARTTLS whenever the EHLO
            // reply offers it.
            if (!implicitTls && security != SOLNOTECSmtpSecurity.None)
            {
                //
                //  When the server offers STARTTLS the dialog is restarted inside the encrypted channel, otherwise
                //  the credentials would travel unencrypted.
                //

                if (offersExtension("STARTTLS"))
                {
                    if (!command("STARTTLS", 220)) return quit(false);

                    upgradeToTls();

                    // EHLO is repeated because extensions learned before STARTTLS are discarded
                    // (RFC 3207). hello refills the extension list, for example with AUTH lines
                    // offered only over TLS.
                    if (!hello()) return quit(false);
                }
                else if (security == SOLNOTECSmtpSecurity.StartTls)
                {
                    lastError = "The server does not advertise STARTTLS, the security method STARTTLS was requested.";
                    return quit(false);
                }
                else if (!string.IsNullOrEmpty(username))
                {
                    lastError = "The server does not advertise STARTTLS, the credentials are not sent over an unencrypted connection. "
                              + "Set the Security request parameter to None to log in without encryption.";
                    return quit(false);
                }
            }

            // With no Username the connection counts as ready without AUTH.
            return (string.IsNullOrEmpty(username)) ? true : authenticate();
        }

        private bool connectTcp()
        {
            onConsole?.Invoke(string.Format("SOLNOTECSmtp connectTcp Host:'{0}' Port:{1}", host, port));

            // This local variable shadows the field and is stored there only after the connection
            // succeeded.
            TcpClient socket = new TcpClient();
            IAsyncResult pending = socket.BeginConnect(host.Trim(), port, null, null);

            //
            //  The asynchronous form is used so the Connect Timeout request parameter is honoured.
            //

            if (!pending.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(activeConnectTimeout)))
            {
                try { socket.Close(); } catch { }
                lastError = string.Format("Could not connect to '{0}' on port {1}, the connection timed out after {2} seconds.", host, port, activeConnectTimeout);
                return false;
            }

            try
            {
                // EndConnect raises the connection error, such as a refused or unreachable host,
                // which formatError then describes.
                socket.EndConnect(pending);
            }
            catch (Exception e)
            {
                try { socket.Close(); } catch { }
                lastError = formatError(e);
                return false;
            }

            // Turns off Nagle's algorithm, because each command is a short line that is flushed
            // and then awaits a reply.
            socket.NoDelay = true;

            NetworkStream stream = socket.GetStream();
            // Stream timeouts are in milliseconds; for example, 30 seconds becomes 30000.
            stream.ReadTimeout = activeTimeout * 1000;
            stream.WriteTimeout = activeTimeout * 1000;

            this.socket = socket;
            ioStream = stream;

            return true;
        }

        private void upgradeToTls()
        {
            onConsole?.Invoke("SOLNOTECSmtp upgradeToTls Host:'" + host);

            // Passing false for leaveInnerStreamOpen means disposing the SslStream also disposes
            // the NetworkStream under it. The callback accepts the server certificate only when
            // validation reported no policy errors.
            SslStream secure = new SslStream(ioStream, false,
                (sender, certificate, chain, errors) => errors == SslPolicyErrors.None);

            SslProtocols wanted = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
            // mscorlib is the core library name on .NET Framework. Any other runtime also allows
            // TLS 1.3.
            if (typeof(object).Assembly.GetName().Name != "mscorlib") wanted |= SslProtocols.Tls13;

            // The trimmed Host is the name checked against the certificate. No client certificates
            // are offered and revocation is not checked.
            secure.AuthenticateAsClient(host.Trim(), null, wanted, false);

            // All later reads and writes go through the encrypted stream.
            ioStream = secure;
            lastEncrypted = true;

            onConsole?.Invoke(string.Format("SOLNOTECSmtp Encrypted with {0} using {1}",
                secure.SslProtocol, secure.CipherAlgorithm));
        }

        private bool hello()
        {
            onConsole?.Invoke("SOLNOTECSmtp hello HeloName:'" + heloName);

            IPAddress address = (socket?.Client?.LocalEndPoint as IPEndPoint)?.Address;
            string name = !string.IsNullOrWhiteSpace(heloName)
                ? sanitizeAddress(heloName)
                : (address != null && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    ? string.Format("[{0}]", address)
                    : "localhost");

            write("EHLO " + name + "\r\n");

            // The first reply line is the greeting; the rest list one extension each.
            List<string> advertisements = readReply(out int code);
            if (code == 250)
            {
                // Skip(1) drops the greeting line, which readReply prefixed with the code.
                extensions = advertisements.Skip(1).Select(ad => ad.Trim()).ToList();
                return true;
            }

            extensions = new List<string>();
            // For any code other than 250 the older HELO is tried, and the extension list stays
            // empty.
            return command("HELO " + name, 250);
        }

        private bool authenticate()
        {
            onConsole?.Invoke("SOLNOTECSmtp authenticate Username:'" + username);

            // Collects the mechanism words of every AUTH line; for example, "AUTH LOGIN PLAIN"
            // gives LOGIN and PLAIN.
            List<string> methods = extensions
                .Where(ad => ad.ToUpperInvariant().StartsWith("AUTH"))
                .SelectMany(ad => ad.Substring(4).ToUpperInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .ToList();

            // After a HELO fallback there are no extensions, so the check is skipped and PLAIN is
            // tried. Only an EHLO that lists extensions but no AUTH line fails here.
            if (extensions.Count > 0 && methods.Count == 0)
            {
                lastError = lastEncrypted
                    ? "The server does not offer an authentication mechanism this client supports, it offers none."
                    : "The server offers no authentication mechanism over this connection and will not accept a plain text login. "
                      + "Set the Security request parameter to STARTTLS or TLS / SSL";
                return quit(false);
            }

            bool logged;
            // LOGIN is used only when it is offered without PLAIN. Otherwise PLAIN is sent,
            // including when nothing was advertised.
            if (methods.Contains("LOGIN") && !methods.Contains("PLAIN"))
            {
                // LOGIN answers two 334 prompts with the base64 user name and then the password.
                // Only the password goes through commandSecret, which keeps it out of the log.
                logged = command("AUTH LOGIN", 334)
                      && command(encodeBase64(username), 334)
                      && commandSecret(encodeBase64(password), 235);
            }
            else
            {
                // PLAIN sends base64 of NUL, user name, NUL, password in one line; for example,
                // user a with password b encodes "\0a\0b".
                logged = commandSecret("AUTH PLAIN " + encodeBase64("\0" + username + "\0" + password), 235);
            }

            if (logged) return true;

            // Only replies 534 and 535 mark the login as refused; a dropped connection or another
            // code leaves loginRefused false.
            lastLoginRefused = lastReply == 535 || lastReply == 534;
            lastError = "The credentials were rejected: " + lastError;
            return quit(false);
        }

        /// <summary>
        /// Sends QUIT and reads one reply while ignoring any failure, then closes and returns
        /// result unchanged, so callers can write return quit(x).
        /// </summary>
        private bool quit(bool result)
        {
            onConsole?.Invoke("SOLNOTECSmtp fail result:" + result);
            //
            //  The client tells the server it is done before letting the connection go.
            //

            try
            {
                // ioStream is null when the connection was never opened or has already been
                // closed.
                if (ioStream != null)
                {
                    write("QUIT\r\n", true);
                    readReply(out _);
                }
            }
            catch { }

            closeConnection();
            return result;
        }

        private void closeConnection()
        {
            onConsole?.Invoke("SOLNOTECSmtp close connection");
            // Each step has its own try, so a failure while disposing the stream still lets the
            // socket close.
            try { ioStream?.Dispose(); } catch { }
            try { socket?.Close(); } catch { }
            ioStream = null;
            socket = null;
        }

        private bool command(string line, params int[] expected)
        {
            onConsole?.Invoke("SOLNOTECSmtp command:" + line);
            // log is false, yet write still prints lines under 500 characters, so ordinary
            // commands appear in the trace.
            write(line + "\r\n", false);

            return command(expected);
        }

        private bool commandSecret(string line, params int[] expected)
        {
            onConsole?.Invoke("SOLNOTECSmtp command:<credentials>");
            // Writes directly instead of through write, so the encoded credentials never reach
            // onConsole.
            byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
            ioStream.Write(data, 0, data.Length);
            ioStream.Flush();

            return command(expected);
        }

        private bool command(params int[] expected)
        {
            onConsole?.Invoke("SOLNOTECSmtp command expected:" + string.Join(",", expected));
            // Succeeds when the reply code is any of the expected codes. Otherwise lastError gets
            // the reply lines joined with spaces.
            List<string> lines = readReply(out int code);

            if (expected.Contains(code)) return true;

            // An empty list means the stream ended before any line arrived.
            lastError = lines.Count > 0
                ? string.Join(" ", lines)
                : "The server did not answer the SMTP dialog.";

            return false;
        }

        private List<string> readReply(out int replyCode)
        {
            onConsole?.Invoke("SOLNOTECSmtp readReply");
            List<string> lines = new List<string>();
            replyCode = 0;

            while (true)
            {
                string line = readLine();
                // null means the stream ended; the reply gathered so far is returned.
                if (line == null) break;

                onConsole?.Invoke("SOLNOTECSmtp readReply line:" + line);

                // A dash after the code ("250-SIZE") marks a continuation line; a space or the end
                // of the line marks the last line.
                bool more = line.Length > 3 && line[3] == '-';
                // replyCode ends as the code of the last line read. TryParse leaves it 0 when the
                // first three characters are not a number.
                int.TryParse(line.Length >= 3 ? line.Substring(0, 3) : line, out replyCode);
                // Only the text after the four-character prefix is kept; for example,
                // "250-STARTTLS" stores "STARTTLS".
                lines.Add(line.Length > 4 ? line.Substring(4) : string.Empty);

                if (!more) break;
            }

            lastReply = replyCode;
            // The first line regains its code, so lastError reads like "550 " followed by the
            // server text.
            if (lines.Count > 0) lines[0] = replyCode + " " + lines[0];
            return lines;
        }

        private string readLine()
        {
            onConsole?.Invoke("SOLNOTECSmtp readLine");
            List<byte> buffer = new List<byte>();

            while (true)
            {
                // Reads byte by byte so nothing past the line end is consumed. Bytes are gathered
                // before UTF-8 decoding so multi-byte characters stay whole.
                int value = ioStream.ReadByte();
                if (value < 0)
                {
                    // At end of stream, a partial last line is still returned; only an empty one
                    // becomes null.
                    return (buffer.Count > 0) ? Encoding.UTF8.GetString(buffer.ToArray()) : null;
                }
                if (value == '\n') break;
                // LF ends the line and CR is dropped wherever it appears.
                if (value != '\r') buffer.Add((byte)value);
            }

            return Encoding.UTF8.GetString(buffer.ToArray());
        }

        private void write(string text, bool log = true)
        {
            // Texts under 500 characters are logged in full even when log is false; longer ones
            // are logged in full only when log is true.
            if (log || text.Length < 500) onConsole?.Invoke("SOLNOTECSmtp write text:" + text.TrimEnd());
            else onConsole?.Invoke("SOLNOTECSmtp write text length:" + text.Length);

            byte[] data = Encoding.UTF8.GetBytes(text);
            ioStream.Write(data, 0, data.Length);
            ioStream.Flush();
        }

        private void setReadTimeout(int seconds)
        {
            onConsole?.Invoke("SOLNOTECSmtp setReadTimeout seconds:" + seconds);
            // Applies to the current stream, the SslStream when encrypted; for example, 600
            // seconds becomes 600000 milliseconds.
            ioStream.ReadTimeout = seconds * 1000;
        }

        private bool offersExtension(string extension)
        {
            onConsole?.Invoke("SOLNOTECSmtp offersExtension extension:" + extension);
            // Case-insensitive prefix match against each advertised line.
            return extensions.Any(ad => ad.StartsWith(extension, StringComparison.OrdinalIgnoreCase));
        }

        private bool validateMessage(SOLNOTECSmtpMessage message)
        {
            onConsole?.Invoke("SOLNOTECSmtp validateMessage");
            // Checks run in order, and only the first failure is written to lastError.
            if (message == null)
            {
                lastError = "No message was provided to Send.";
            }
            else if (!IsValidAddress(message.From))
            {
                lastError = "The From address is not valid: '" + message.From;
            }
            else if (message.To.Count == 0)
            {
                lastError = "The To request parameter did not contain a recipient.";
            }
            else if (message.To.Any(address => !IsValidAddress(address)))
            {
                lastError = "A recipient address is not valid: '" + message.To.First(address => !IsValidAddress(address));
            }
            else
            {
                return true;
            }
            return false;
        }

        private string buildMessage(SOLNOTECSmtpMessage message)
        {
            onConsole?.Invoke("SOLNOTECSmtp buildMessage Subject:'" + message.Subject);
            string from = sanitizeAddress(message.From);
            // From passed IsValidAddress, so it has an '@'. Its domain is reused for the
            // Message-ID.
            string domain = from.Substring(from.IndexOf('@') + 1);
            DateTimeOffset now = DateTimeOffset.Now;
            TimeSpan zone = now.Offset;
            // For negative offsets both Hours and Minutes are negative, hence Math.Abs; for
            // example, -5:30 gives "-0530" and +1:00 gives "+0100".
            string date = string.Format("{0}{1:D2}{2:D2}",
                (zone < TimeSpan.Zero) ? "-" : "+", Math.Abs(zone.Hours), Math.Abs(zone.Minutes));

            StringBuilder text = new StringBuilder();
            text.Append("Date: " + now.ToString("ddd, d MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " " + date + "\r\n");
            text.Append("From: " + formatMailbox(message.FromName, from) + "\r\n");
            text.Append("To: " + string.Join(", ", message.To.Select(sanitizeAddress)) + "\r\n");

            // An empty or invalid Reply-To is left out without an error.
            if (IsValidAddress(message.ReplyTo))
                text.Append("Reply-To: " + sanitizeAddress(message.ReplyTo) + "\r\n");

            text.Append("Subject: " + encodeHeader(message.Subject) + "\r\n");
            text.Append(string.Format("Message-ID: <{0}@{1}>\r\n", Guid.NewGuid(), domain));
            // Only the sign of Priority matters: any positive value marks high and any negative
            // value marks low.
            if (message.Priority > 0) text.Append("X-Priority: 1\r\nImportance: High\r\n");
            if (message.Priority < 0) text.Append("X-Priority: 5\r\nImportance: Low\r\n");
            text.Append("MIME-Version: 1.0\r\n");
            text.Append("Content-Type: text/plain; charset=UTF-8\r\n");
            text.Append("Content-Transfer-Encoding: base64\r\n");
            text.Append("Auto-Submitted: auto-generated\r\n");
            // The blank line separates the header from the body.
            text.Append("\r\n");

            //
            //  The body is sent base64 encoded so no line of it can ever be mistaken for the end of data marker or
            //  exceed the 1000 character limit RFC 5321 puts on a line.
            //

            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes((message.Body ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n")));
            // The base64 text is cut into lines of 76 characters, the MIME maximum.
            for (int offset = 0; offset < encoded.Length; offset += 76)
                text.Append(encoded.Substring(offset, Math.Min(76, encoded.Length - offset)) + "\r\n");

            // Trailing line breaks are removed because Send appends "\r\n.\r\n" itself.
            return text.ToString().TrimEnd('\r', '\n');
        }

        private static string formatMailbox(string displayName, string address)
        {
            string safeName = sanitizeAddress(displayName);
            if (safeName.Length == 0) return address;

            if (isAscii(safeName) && safeName.IndexOfAny(new[] { '"', '\\' }) < 0)
                return "\"" + safeName + "\" <" + address + ">";

            return encodeWords(safeName) + " <" + address + ">";
        }

        private static string encodeHeader(string value)
        {
            string safe = sanitizeAddress(value);
            // Non-ASCII values and values of 900 characters or more are encoded, and the encoded
            // words are joined on one line with spaces.
            if (!isAscii(safe) || safe.Length >= 900) return encodeWords(safe);
            return safe;
        }

        private static string encodeWords(string value)
        {
            List<string> chunks = new List<string>();
            StringBuilder chunk = new StringBuilder();
            int length = 0;

            for (int i = 0; i < value.Length; i++)
            {
                //  A word holds at most 75 characters, RFC 2047. Surrogate pairs stay together.
                string character = value.Substring(i, (char.IsHighSurrogate(value[i]) && i + 1 < value.Length) ? 2 : 1);
                int bytes = Encoding.UTF8.GetByteCount(character);

                // 45 bytes of UTF-8 become 60 base64 characters, which with the 12-character
                // "=?UTF-8?B?" and "?=" wrapper make 72, within the limit.
                if (length + bytes > 45)
                {
                    chunks.Add(chunk.ToString());
                    chunk.Clear();
                    length = 0;
                }
                chunk.Append(character);
                length += bytes;
                // Skips the low surrogate that was taken together with its high surrogate.
                i += character.Length - 1;
            }
            // An empty value yields no chunks, so the result is an empty string.
            if (chunk.Length > 0) chunks.Add(chunk.ToString());

            return string.Join(" ", chunks.Select(part => "=?UTF-8?B?" + encodeBase64(part) + "?="));
        }

        private static string toDataText(string text)
        {
            // Dot-stuffing: every line that starts with '.' gets a second dot, so "\r\n.x" becomes
            // "\r\n..x" and the receiver removes it again.
            string dot = text.Replace("\r\n.", "\r\n..");
            // The first line follows no CRLF, so a leading dot is doubled here.
            if (!dot.StartsWith(".")) return dot;
            return "." + dot;
        }

        private static string sanitizeAddress(string value)
        {
            // Applied to every header value as well as addresses. Null becomes empty, and CR or LF
            // become spaces, so a value cannot start a new header line or SMTP command.
            return (value ?? string.Empty).Replace("\r", " ").Replace('\n', ' ').Trim();
        }

        private static bool isAscii(string value)
        {
            // Only printable ASCII counts, so a tab or other control character also forces encoded
            // words.
            return value.All(c => c >= 32 && c < 127);
        }

        private static string encodeBase64(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private string formatError(Exception e)
        {
            onConsole?.Invoke("SOLNOTECSmtp formatError type:'" + e.GetType().Name + "' message:'" + e.Message);
            Exception root = e;
            while (root.InnerException != null && !(root is SocketException)) root = root.InnerException;

            if (root is SocketException socket)
            {
                switch (socket.SocketErrorCode)
                {
                    case SocketError.ConnectionRefused:
                        return string.Format("The server refused the connection to '{0}' on port {1}, check the host and port.", host, port);
                    case SocketError.TimedOut:
                        // Uses activeTimeout, the read timeout, since the connect timeout is
                        // reported separately by connectTcp.
                        return string.Format("Could not connect to '{0}' on port {1}, the connection timed out after {2} seconds.", host, port, activeTimeout);
                    case SocketError.HostNotFound:
                    case SocketError.NoData:
                        return host + " could not be found on the network, check the Network Settings page.";
                    case SocketError.NetworkUnreachable:
                    case SocketError.HostUnreachable:
                        return host + " could not be reached, check the NetLinx Network Settings page and the gateway address.";
                }
                return string.Format("The connection to '{0}' on port {1} was lost, {2}.", host, port, socket.SocketErrorCode);
            }

            if (e is IOException && e.InnerException is SocketException inner && inner.SocketErrorCode == SocketError.TimedOut)
            {
                return string.Format("Could not connect to '{0}' on port {1}, the connection timed out after {2} seconds.", host, port, activeTimeout);
            }

            // Raised by AuthenticateAsClient, including when the certificate callback rejects the
            // server certificate.
            if (e is AuthenticationException)
            {
                return string.Format("The TLS handshake with '{0}' on port {1} failed. Check the Security request parameter, port 465 needs TLS and port 587 needs STARTTLS. {2}", host, port, e.Message);
            }

            return e.Message;
        }
    }
}
