/*
 * Serves SMTP on a loopback port chosen by the system. It greets, offers STARTTLS before TLS and
 * AUTH LOGIN after it, then continues the same conversation over TLS with a certificate built in
 * the constructor. It records the last login and the text of each mail. The constructor sets the
 * process-wide ServicePointManager validation callback to accept only this certificate, and
 * Dispose stops the listener and clears that callback. Connections are served one at a time on a
 * background task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Mono.Security.X509;

namespace TORTELIN.Tests
{
    // Loopback SMTP listener: STARTTLS with a certificate made now by Mono.Security (Mono lacks
    // CertificateRequest), which the validation callback alone accepts; AUTH LOGIN; mails kept.
    public sealed class SmtpSink : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly X509Certificate2 certificate;
        /// <summary>
        /// Holds one entry per DATA command, one line per received line; adds are made under its
        /// own lock.
        /// </summary>
        public readonly List<string> Mails = new List<string>();
        /// <summary>
        /// user:password from the last AUTH, both decoded from base64.
        /// </summary>
        public string Login = "";
        /// <summary>
        /// Reports the port the system assigned, since the listener binds to port 0; it is
        /// meaningful once Start has run.
        /// </summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public SmtpSink()
        {
            // The RSA key signs its own certificate, so issuer and subject are the same; the
            // certificate is valid from a day before now to a day after.
            var key = new RSACryptoServiceProvider(2048);
            var id = new Hashtable { { "1.2.840.113549.1.9.21", new ArrayList { new byte[] { 1 } } } };
            var pfx = new PKCS12 { Password = "sink" };
            pfx.AddCertificate(new Mono.Security.X509.X509Certificate(new X509CertificateBuilder(3) { SerialNumber = new byte[] { 1 }, IssuerName = "CN=sink", SubjectName = "CN=sink",
                NotBefore = DateTime.UtcNow.AddDays(-1), NotAfter = DateTime.UtcNow.AddDays(1), SubjectPublicKey = key, Hash = "SHA256" }.Sign(key)), id);
            // Certificate and key share the same attribute table inside the PKCS#12, and loading
            // it back with the password gives an X509Certificate2 that carries the private key
            // that AuthenticateAsServer needs.
            pfx.AddPkcs8ShroudedKeyBag(key, id);
            certificate = new X509Certificate2(pfx.GetBytes(), "sink");
            // Applies to every TLS connection in the process while the sink lives: a server
            // certificate is accepted only if its hash equals this certificate's.
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => cert?.GetCertHashString() == certificate.GetCertHashString();
            listener.Start();
            Task.Run(async () =>
            {
                // Stop makes AcceptTcpClientAsync throw, which ends this loop; an IOException ends
                // only the current conversation.
                while (true)
                    using (TcpClient tcp = await listener.AcceptTcpClientAsync())
                        try { Talk(tcp.GetStream()); } catch (IOException) { }
            });
        }

        public void Dispose() { listener.Stop(); ServicePointManager.ServerCertificateValidationCallback = null; }

        /// <summary>
        /// Runs again on the SslStream after STARTTLS and then returns, so the plain-text loop ends
        /// with the upgrade.
        /// </summary>
        void Talk(Stream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            // AUTH LOGIN answers are single base64 lines, decoded as UTF-8.
            string Read() => Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadLine()));
            // The greeting is sent only on the plain stream, since the conversation goes on
            // without a new greeting after TLS starts.
            if (!(stream is SslStream)) writer.WriteLine("220 sink");
            for (string line; (line = reader.ReadLine()) != null;)
            {
                string verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb == "EHLO") writer.WriteLine(stream is SslStream ? "250-sink\r\n250 AUTH LOGIN" : "250-sink\r\n250 STARTTLS");
                else if (verb == "STARTTLS")
                {
                    writer.WriteLine("220 ready");
                    var tls = new SslStream(stream);
                    // Accepts TLS 1.0 to 1.2, asks for no client certificate and checks no
                    // revocation.
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                    Talk(tls);
                    return;
                }
                else if (verb == "AUTH")
                {
                    // The two 334 prompts are fixed base64 lines; each answer is read with Read.
                    writer.WriteLine("334 VXNlcm5hbWU6");
                    string user = Read();
                    writer.WriteLine("334 UGFzc3dvcmQ6");
                    Login = user + ":" + Read();
                    writer.WriteLine("235 ok");
                }
                else if (verb == "DATA")
                {
                    writer.WriteLine("354 go");
                    var mail = new StringBuilder();
                    // Reads until a line holding a single dot and keeps lines as received, with no
                    // dot-unstuffing.
                    for (string data; (data = reader.ReadLine()) != ".";) mail.AppendLine(data);
                    lock (Mails) Mails.Add(mail.ToString());
                    writer.WriteLine("250 queued");
                }
                else writer.WriteLine(verb == "QUIT" ? "221 bye" : "250 ok");
            }
        }
    }
}
