// Stand-in for Microsoft's sign-in service (login.microsoftonline.com), which no machine here reaches,
// so that the real MSAL package gets a client-credentials token on this machine.
// Start: dotnet run --project stubs/SignIn -- PORT CERTFILE [TOKENSECONDS]. It writes a self-signed certificate for the host
// as PEM to CERTFILE and listens on 127.0.0.1:PORT as an HTTP proxy that tunnels CONNECT to that host into
// itself. The service is started with HTTPS_PROXY=http://127.0.0.1:PORT and SSL_CERT_FILE=CERTFILE.
// Tokens are valid for TOKENSECONDS (3599 if not given); each one issued is written as a line to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SignIn {
  public class Program {
    private const string Host = "login.microsoftonline.com";
    private static X509Certificate2 certificate;
    private static int tokenSeconds = 3599;

    public static void Main(string[] args) {
      if (args.Length > 2) {
        tokenSeconds = int.Parse(args[2]);
      }
      using (RSA key = RSA.Create(2048)) {
        CertificateRequest request = new CertificateRequest("CN=" + Host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(Host);
        request.CertificateExtensions.Add(names.Build());
        X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        File.WriteAllText(args[1], created.ExportCertificatePem());
      }
      TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
      listener.Start();
      Console.WriteLine("Sign-in stand-in for " + Host + " listening on 127.0.0.1:" + args[0]);
      while (true) {
        TcpClient client = listener.AcceptTcpClient();
        new Thread(() => Serve(client)) { IsBackground = true }.Start();
      }
    }

    // One request a tunnel.
    private static void Serve(TcpClient client) {
      try {
        using (client) {
          NetworkStream network = client.GetStream();
          if (!ReadHead(network).StartsWith("CONNECT " + Host + ":443 ")) {
            Answer(network, 403, "{}");
            return;
          }
          byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
          network.Write(established, 0, established.Length);
          using (SslStream tls = new SslStream(network)) {
            tls.AuthenticateAsServer(certificate);
            string head = ReadHead(tls);
            string[] requestLine = head.Split(' ');
            int length = 0;
            foreach (string line in head.Split("\r\n")) {
              if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) {
                length = int.Parse(line.Substring(15).Trim());
              }
            }
            byte[] body = new byte[length];
            tls.ReadExactly(body, 0, length);
            Respond(tls, requestLine[0], requestLine[1], Encoding.UTF8.GetString(body));
          }
        }
      } catch (Exception e) {
        Console.WriteLine("Sign-in stand-in: " + e.Message);
      }
    }

    private static void Respond(Stream stream, string method, string path, string body) {
      if (method == "GET" && path.StartsWith("/common/discovery/instance")) {
        Answer(stream, 200, "{\"tenant_discovery_endpoint\":\"https://" + Host + "/common/v2.0/.well-known/openid-configuration\",\"api-version\":\"1.1\","
          + "\"metadata\":[{\"preferred_network\":\"" + Host + "\",\"preferred_cache\":\"" + Host + "\",\"aliases\":[\"" + Host + "\"]}]}");
      } else if (method == "POST" && path.EndsWith("/oauth2/v2.0/token")) {
        Dictionary<string, string> form = new Dictionary<string, string>();
        foreach (string pair in body.Split('&')) {
          string[] parts = pair.Split('=', 2);
          form[parts[0]] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
        }
        // Any non-empty client_id and client_secret pass here. The real service instead checks the
        // secret against the application's registration and answers invalid_client when it is
        // wrong.
        if (form.GetValueOrDefault("grant_type") == "client_credentials" && !String.IsNullOrEmpty(form.GetValueOrDefault("client_id")) && !String.IsNullOrEmpty(form.GetValueOrDefault("client_secret"))) {
          Console.WriteLine("Token issued for " + form["client_id"] + ", valid for " + tokenSeconds + " s");
          // The access token is 64 random hex characters, not the signed JWT the real service
          // issues.
          Answer(stream, 200, "{\"token_type\":\"Bearer\",\"expires_in\":" + tokenSeconds + ",\"access_token\":\"" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) + "\"}");
        } else {
          Answer(stream, 401, "{\"error\":\"invalid_client\",\"error_description\":\"The client id or secret is missing or wrong.\"}");
        }
      } else {
        Answer(stream, 404, "{\"error\":\"not_found\"}");
      }
    }

    private static string ReadHead(Stream stream) {
      StringBuilder head = new StringBuilder();
      while (!head.ToString().EndsWith("\r\n\r\n")) {
        int b = stream.ReadByte();
        if (b < 0) {
          throw new IOException("The connection ended inside a request head.");
        }
        head.Append((char)b);
      }
      return head.ToString();
    }

    private static void Answer(Stream stream, int status, string json) {
      byte[] content = Encoding.UTF8.GetBytes(json);
      byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "Error") + "\r\nContent-Type: application/json; charset=utf-8\r\n"
        + "Content-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
      stream.Write(head, 0, head.Length);
      stream.Write(content, 0, content.Length);
      stream.Flush();
    }
  }
}
