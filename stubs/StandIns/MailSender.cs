// Stand-in for Persits.Email.MailSender (the Persits ASPEmail component), which no package registry serves.
// Only the members that clsMail sets and calls. AddAddress keeps the address as given; Send checks it and hands
// the message to System.Net.Mail:
// with Queue off to the SMTP server at Host:Port, with Queue on as a .eml file into QueueFolder.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;

namespace Persits.Email
{
    public class MailSender
    {
        public static string QueueFolder { get; set; } = Path.Combine(Path.GetTempPath(), "MailQueue");

        private readonly MailMessage message = new MailMessage();
        private readonly List<(string Address, string Name)> addresses = new List<(string Address, string Name)>();

        public string From { get; set; }
        public string FromName { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsHTML { get; set; }
        public bool Queue { get; set; }
        public bool TLS { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Port { get; set; } = 25;
        public string Host { get; set; }

        public void AddAddress(string address, string name)
        {
            addresses.Add((address, name));
        }

        public void Send()
        {
            message.From = new MailAddress(From, FromName);
            foreach (var (address, name) in addresses)
                message.To.Add(new MailAddress(address, name));
            message.Subject = Subject;
            message.Body = Body;
            message.IsBodyHtml = IsHTML;
            using (var client = new SmtpClient())
            {
                if (Queue)
                {
                    Directory.CreateDirectory(QueueFolder);
                    client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    client.PickupDirectoryLocation = QueueFolder;
                }
                else
                {
                    client.Host = Host;
                    client.Port = Port;
                    client.EnableSsl = TLS;
                    if (!string.IsNullOrEmpty(Username))
                        client.Credentials = new NetworkCredential(Username, Password);
                }
                client.Send(message);
            }
        }
    }
}
