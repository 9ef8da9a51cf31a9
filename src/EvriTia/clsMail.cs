/*
 * Sends mail through the Persits MailSender, with the server, port, TLS and login settings kept in
 * static properties shared by the whole process. SendMail reports the outcome as a string instead
 * of throwing. SendErrorMail builds an error report from the exception and, when it can be read,
 * the current HTTP request, and then sends it through SendMail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvriTia.Web;
using Microsoft.AspNetCore.Http;

namespace EvriTia
{
    public class clsMail
    {
        public static string SMTP { get; set; } = "mail.example"; //Server usato da Persits per l'invio delle mail
        public static bool TlsEnabled { get; set; } = false;
        public static bool RequireAuthentication { get; set; } = false;
        public static string Username { get; set; } = "";
        public static string Password { get; set; } = "";
        public static int Port { get; set; } = 25;


        /// <summary>
        /// Returns "OK" on success or "KO: " plus the exception message on failure; send errors
        /// never reach the caller.
        /// </summary>
        public static string SendMail(string fromName, string fromMail, string toName, string toMail, string subject, string body, bool bodyHTML = false, bool Queue = true)
        {
            string sRet;
            Persits.Email.MailSender oSender = new Persits.Email.MailSender();
            oSender.From = fromMail;
            oSender.FromName = fromName;
            oSender.AddAddress(toMail, toName);
            oSender.Subject = subject;
            oSender.Body = body;
            oSender.IsHTML = bodyHTML;

            oSender.Queue = Queue;
            oSender.TLS = TlsEnabled;
            // Credentials are set only when authentication is required; otherwise the sender keeps
            // its own values.
            if (RequireAuthentication)
            {
                oSender.Username = Username;
                oSender.Password = Password;
            }
            oSender.Port = Port;
            // il server SMTP solo se non uso la coda
            if (!Queue)
                oSender.Host = SMTP;

            try
            {
                oSender.Send();
                sRet = "OK";
            }
            catch (Exception ex)
            {
                sRet = "KO: " + ex.Message;
            }

            return sRet;
        }

        public static void SendErrorMail(Exception ex, string fromEMail, string toEmail, bool Queue=true)
        {
            string strErrorMessage = "";
            string requestIp = "";
            string URL = "";
            HttpRequest Request = null;
            // Context data is gathered best-effort: any exception inside the try leaves the fields
            // gathered so far. If GetCurrentAbsoluteUrl throws, Request stays null and the mail
            // gets the application subject. If RemoteIpAddress is null, Request is already set and
            // the IP stays "".
            var HttpContext = HttpContextHelper.Current;


            try
            {
                if (HttpContext?.Request != null)
                {
                    URL = HttpContextHelper.GetCurrentAbsoluteUrl();
                    Request = HttpContext.Request;
                }
                if (HttpContext?.Connection != null)
                    requestIp = HttpContext.Connection.RemoteIpAddress.ToString();

            }
            catch { }

            string subject;
            if (Request != null) 
            {
                strErrorMessage = "IP Request: " + requestIp + "\r\n";
                strErrorMessage += "Errore all'indirizzo: " + URL + "\r\n\r\n";
                strErrorMessage += "Method: " + Request.Method + "\r\n";
                // Form fields are listed only for POST requests with form content. Any field whose
                // name contains "password", ignoring case, shows as "***", and several values for
                // one key are joined by commas through the StringValues conversion.
                if (Request.Method.ToLower() == "post" && Request.HasFormContentType)
                {
                    List<KeyValuePair<string, string>> formItems = new List<KeyValuePair<string, string>>();
                    foreach (var key in Request.Form)
                        formItems.Add(new KeyValuePair<string, string>(key.Key, key.Key.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 ? "***" : (string)key.Value));
                    strErrorMessage += String.Join("\r\n", formItems.Select(x => x.Key + "=" + x.Value).ToArray()) + "\r\n";
                }
                strErrorMessage += "\r\n";
                subject = HttpContextHelper.GetAbsoluteUrlFromRelative("~/") + " - ERRORE";
            }
            else
            {
                // Used when no request could be read, as in errors outside a web request.
                subject = "ERRORE APPLICAZIONE: " +  Utilities.EntryAssemblyName.Name;
            }
            strErrorMessage += "The error description is as follows : " + ex.ToString();
            // A blank recipient falls back to the fixed address; fromEMail is used as both sender
            // name and address.
            if (string.IsNullOrWhiteSpace(toEmail)) toEmail = "admin@errors.example";
            SendMail(fromEMail, fromEMail, toEmail, toEmail, subject, strErrorMessage, false, Queue);
        }
    }
}
