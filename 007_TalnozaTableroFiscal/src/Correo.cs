/*
 * Sends files as attachments of a plain-text email over SMTP using MailKit, and can test a server
 * by connecting and authenticating without sending anything. Both methods map the configured
 * security word through Seguridad, connect, authenticate only when a user name is set, and then
 * disconnect.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Talnoza.TableroFiscal;

/// <summary>
/// El correo para mandar los XML por SMTP.
/// </summary>
public static class Correo
{
    /// <summary>El total de los XML que lleva un correo.</summary>
    public const long MaxAdjuntos = 20L << 20;

    /// <summary>
    /// Matching ignores case. "ssl", "ssl/tls" and "tls" mean TLS from the first byte, and
    /// "ninguna" or "none" means plain text. Anything else, including null or empty, means
    /// STARTTLS.
    /// </summary>
    private static SecureSocketOptions Seguridad(string s) => (s ?? "").ToLowerInvariant() switch
    {
        "ssl" or "ssl/tls" or "tls" => SecureSocketOptions.SslOnConnect,
        "ninguna" or "none" => SecureSocketOptions.None,
        _ => SecureSocketOptions.StartTls
    };

    /// <summary>Manda los archivos por correo, hasta 20 MB.</summary>
    public static async Task EnviarAsync(ConfigSmtp smtp, string contrasena, string para,
        string asunto, string cuerpo, IEnumerable<string> adjuntos, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(smtp.Servidor))
            throw new InvalidOperationException("Configura primero el servidor de correo (SMTP).");

        var destinos = para.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (destinos.Length == 0)
            throw new InvalidOperationException("Escribe el correo del destinatario.");
        if (destinos.Length > 3)
            throw new InvalidOperationException("Hasta 3 destinatarios por envío.");

        var msg = new MimeMessage();
        // The sender falls back to the login user when no separate sender address is configured.
        var yo = string.IsNullOrWhiteSpace(smtp.Remitente) ? smtp.Usuario : smtp.Remitente;
        msg.From.Add(new MailboxAddress(smtp.NombreRemitente ?? "", yo));
        foreach (var d in destinos) msg.To.Add(MailboxAddress.Parse(d));
        msg.Subject = asunto;

        var body = new BodyBuilder { TextBody = cuerpo };
        long bytes = 0;
        foreach (var ruta in adjuntos)
        {
            var fi = new FileInfo(ruta);
            if (!fi.Exists) throw new FileNotFoundException("No se encontró el archivo " + fi.Name);
            // The limit applies to the running sum of 20 × 2^20 = 20,971,520 bytes. Because every
            // check happens before connecting, a missing file or an oversized total stops the send
            // with nothing transmitted.
            bytes += fi.Length;
            if (bytes > MaxAdjuntos)
                throw new InvalidOperationException("Los adjuntos pasan de 20 MB; manda menos archivos.");
            body.Attachments.Add(ruta);
        }
        msg.Body = body.ToMessageBody();

        using var cli = new SmtpClient();
        // Timeouts are in milliseconds, so sending allows 60 seconds per operation against 30 for
        // the test.
        cli.Timeout = 60_000;
        await cli.ConnectAsync(smtp.Servidor, smtp.Puerto, Seguridad(smtp.Seguridad), ct);
        if (!string.IsNullOrEmpty(smtp.Usuario))
            await cli.AuthenticateAsync(smtp.Usuario, contrasena, ct);
        await cli.SendAsync(msg, ct);
        // Passing true sends QUIT so the server closes the session cleanly.
        await cli.DisconnectAsync(true, ct);
    }

    /// <summary>Conecta y autentica sin mandar nada.</summary>
    public static async Task ProbarAsync(ConfigSmtp smtp, string contrasena, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(smtp.Servidor)) throw new InvalidOperationException("Falta el servidor.");
        using var cli = new SmtpClient();
        cli.Timeout = 30_000;
        await cli.ConnectAsync(smtp.Servidor, smtp.Puerto, Seguridad(smtp.Seguridad), ct);
        if (!string.IsNullOrEmpty(smtp.Usuario))
            await cli.AuthenticateAsync(smtp.Usuario, contrasena, ct);
        await cli.DisconnectAsync(true, ct);
    }
}
