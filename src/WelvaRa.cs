/*
 * Builds one plain-text email from positional command-line arguments and sends it over SMTP with
 * MailKit. The arguments are args[1] for the log folder, args[3] for recipients, args[4] for the
 * subject, args[5] for the body, args[6] for attachments, args[7] for the sender and login,
 * args[8] for the password, args[9] for the host and args[10] for the port. Main runs in a fixed
 * order: build the message, connect, authenticate, send, then disconnect. Each stage has its own
 * exit code, and most failures append a block through Log to SECUDOC.LOG in the args[1] folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace WelvaRa
{
    class BriteVexActualizarAddendas
    {
        
    }

    class BriteVexActualizarDLLs
    {
        
    }

    class BriteVexActualizarXSD
    {
        
    }

    class BriteVexEnviarCorreoSMTP
    {
        
    }

    class BriteVexLog
    {

    }

    class WelvaRa
    {
        /// <summary>
        /// Reads args by position, so any index beyond the supplied array throws
        /// IndexOutOfRangeException before any mail work starts.
        /// </summary>
        static int Main(string[] args)
        {
            var message = new MimeMessage();
            var builder = new BodyBuilder();

            // The sender address serves as both display name and address, and the same args[7] is
            // the SMTP login user at the Authenticate call.
            message.From.Add(new MailboxAddress(args[7], args[7]));

            String[] lParametroDestinarios = args[3].Split(',');

            foreach (string correoElectronico in lParametroDestinarios)
            {
                message.To.Add(new MailboxAddress(correoElectronico, correoElectronico));
            }            

            message.Subject = args[4];
            builder.TextBody = args[5];

            String[] lParametroAdjuntos = args[6].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // Names are split on ',' without trimming; empty names are skipped, so an empty args[6]
            // sends no attachment. Only a missing file or folder is mapped to exit code 180105, and
            // Exit stops the loop, so later attachments are never tried.
            foreach (String lAdjunto in lParametroAdjuntos)
            {
                try
                {
                    builder.Attachments.Add(lAdjunto);
                }
                catch (System.IO.FileNotFoundException)
                {                    
                    Environment.Exit(180105);
                }                    
                catch (System.IO.DirectoryNotFoundException)
                {
                    Environment.Exit(180105);
                }
            }

            // This must follow the attachment loop, because the body is built from whatever the
            // builder holds at this point: a text part alone, or a multipart with the files.
            message.Body = builder.ToMessageBody();            

            // The protocol transcript goes to SMTP.log, a relative path resolved against the
            // process working directory, not the args[1] log folder.
            using (var client = new SmtpClient(new ProtocolLogger("SMTP.log")))
            {                
                try
                {
                    // This callback is set before Connect so it also governs the TLS handshake. It
                    // accepts only certificates with no policy errors, so any chain or name
                    // mismatch surfaces as the SslHandshakeException caught below.
                    client.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                    // With no SecureSocketOptions given, MailKit picks TLS mode from the port and
                    // server offer. A non-numeric args[10] throws FormatException, which none of
                    // the handlers below catch.
                    client.Connect(args[9], Int32.Parse(args[10]));
                }
                catch (SmtpCommandException ex)
                {
                    Console.WriteLine("Error trying to connect: {0}", ex.Message);
                    Console.WriteLine("\tStatusCode: {0}", ex.StatusCode);
                    // The log path is args[1] plus a backslash and file name, so "C:\logs" becomes
                    // "C:\logs\SECUDOC.LOG". File.AppendText creates the file if absent, and the
                    // using block closes the writer before Environment.Exit ends the process.
                    using (StreamWriter lLogWritter = File.AppendText(args[1] +  @"\SECUDOC.LOG"))
                    {
                        Log(0, ex.Message, lLogWritter);
                    }
                    Environment.Exit(180101);                    
                } catch (SmtpProtocolException ex)
                {
                    Console.WriteLine("Protocol error while trying to connect: {0}", ex.Message);
                    using (StreamWriter lLogWritter = File.AppendText(args[1] + @"\SECUDOC.LOG"))
                    {
                        Log(0, ex.Message, lLogWritter);
                    }
                    Environment.Exit(180101);
                }
                catch (SocketException ex)
                {
                    using (StreamWriter lLogWritter = File.AppendText(args[1] + @"\SECUDOC.LOG"))
                    {
                        // Only this connect handler logs a real code, the socket error number. The
                        // other connect handlers log 0.
                        Log(ex.ErrorCode, ex.Message, lLogWritter);
                    }
                    Environment.Exit(180101);
                }
                catch (SslHandshakeException ex)
                {
                    using (StreamWriter lLogWritter = File.AppendText(args[1] + @"\SECUDOC.LOG"))
                    {
                        Log(0, ex.Message, lLogWritter);
                    }
                    Environment.Exit(180101);
                }
                catch (IOException ex)
                {
                    using (StreamWriter lLogWritter = File.AppendText(args[1] + @"\SECUDOC.LOG"))
                    {
                        Log(0, ex.Message, lLogWritter);
                    }
                    // IOException is the only connect failure mapped to 180102. Every connect
                    // handler above it exits with 180101.
                    Environment.Exit(180102);
                }                

                // Authenticate
                client.AuthenticationMechanisms.Remove("XOAUTH2");

                // Capabilities and mechanisms come from the server's greeting during Connect, so
                // this check is only meaningful after a successful connection.
                if (client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                {
                    var lAuthenticationMechanismsString = string.Join(", ", client.AuthenticationMechanisms);
                    Console.WriteLine("The SMTP server supports the following SASL mechanisms: {0}", lAuthenticationMechanismsString);
                }                
                try
                {
                    client.Authenticate(args[7], args[8]);
                }
                catch (AuthenticationException ex)
                {
                    using (StreamWriter lLogWritter = File.AppendText(args[1] + @"\SECUDOC.LOG"))
                    {
                        // Credential rejection is logged with the exception's HResult, while the
                        // SmtpCommandException handler below logs the SmtpErrorCode enum value
                        // cast to int.
                        Log(ex.HResult, ex.Message, lLogWritter );
                    }
                    Environment.Exit(180104);
                }
                catch (SmtpCommandException ex)
                {
                    Console.WriteLine("Error trying to authenticate: {0}", ex.Message);
                    Console.WriteLine("\tStatusCode: {0}", ex.StatusCode);
                    using (StreamWriter lLogWritter = File.AppendText(args[1] + @"\SECUDOC.LOG"))
                    {
                        Log((int)ex.ErrorCode, ex.Message, lLogWritter);
                    }                    
                    Environment.Exit(180104);
                }
                catch (SmtpProtocolException ex)
                {
                    Console.WriteLine("Protocol error while trying to authenticate: {0}", ex.Message);
                    using (StreamWriter lLogWritter = File.AppendText(args[1] + @"\SECUDOC.LOG"))
                    {
                        Log(0, ex.Message, lLogWritter);
                    }                    
                    Environment.Exit(180104);
                }                

                // Capability reports here are informational console output only; none of them
                // changes how the message is sent.
                if (client.Capabilities.HasFlag(SmtpCapabilities.Size))
                    Console.WriteLine("The SMTP server has a size restriction on messages: {0}.", client.MaxSize);

                if (client.Capabilities.HasFlag(SmtpCapabilities.Dsn))
                    Console.WriteLine("The SMTP server supports delivery-status notifications.");

                if (client.Capabilities.HasFlag(SmtpCapabilities.EightBitMime))
                    Console.WriteLine("The SMTP server supports Content-Transfer-Encoding: 8bit");

                if (client.Capabilities.HasFlag(SmtpCapabilities.BinaryMime))
                    Console.WriteLine("The SMTP server supports Content-Transfer-Encoding: binary");

                if (client.Capabilities.HasFlag(SmtpCapabilities.UTF8))
                    Console.WriteLine("The SMTP server supports UTF-8 in message headers.");

                try
                {
                    client.Send(message);
                }
                catch (SmtpCommandException ex)
                {
                    Console.WriteLine("Error sending message: {0}", ex.Message);
                    Console.WriteLine("\tStatusCode: {0}", ex.StatusCode);

                    // Cases not listed fall through with no extra console line, but the error is
                    // still logged and the process exits with 180103.
                    switch (ex.ErrorCode)
                    {
                        case SmtpErrorCode.RecipientNotAccepted:
                            Console.WriteLine("\tRecipient not accepted: {0}", ex.Mailbox);
                            break;
                        case SmtpErrorCode.SenderNotAccepted:
                            Console.WriteLine("\tSender not accepted: {0}", ex.Mailbox);
                            break;
                        case SmtpErrorCode.MessageNotAccepted:
                            Console.WriteLine("\tMessage not accepted.");
                            break;

                    }
                    using (StreamWriter lLogWritter = File.AppendText(args[1] + @"\SECUDOC.LOG"))
                    {
                        Log((int)ex.ErrorCode, ex.Message, lLogWritter);
                    }                    
                    Environment.Exit(180103);
                }
                catch (SmtpProtocolException ex)
                {
                    using (StreamWriter lLogWritter = File.AppendText(args[1] + @"\SECUDOC.LOG"))
                    {
                        Log(0, ex.Message, lLogWritter);
                    }                    
                    Environment.Exit(180103);
                }                

                // Passing true sends QUIT so the server closes the session cleanly before the
                // client is disposed.
                client.Disconnect(true);
            }

            // Send and login failures exit with 180103 and 180104 above, so the process returns 0
            // only when the message was sent.
            return 0;
        }       

        /// <summary>
        /// Writes one entry per call: a dashed line, a blank line, "ERROR SMTP:" followed on the
        /// same line by the local time and date in current-culture formats, the code and message,
        /// and a closing dashed line. The caller owns the writer and disposes it.
        /// </summary>
        public static void Log(int aCodigoError, string aMensaje, TextWriter aArchivo)
        {
            aArchivo.WriteLine("-------------------------------");
            aArchivo.Write("\r\nERROR SMTP:");
            aArchivo.WriteLine($"{DateTime.Now.ToLongTimeString()} {DateTime.Now.ToLongDateString()}");
            aArchivo.WriteLine(String.Format("Código de erorr {0}: {1}", aCodigoError, aMensaje));
            aArchivo.WriteLine("-------------------------------");
        }
    }
}
