/*
 * Builds notification email bodies and sends them through either the SendGrid API or an SMTP
 * server, with every setting read from configuration in the constructor. A caller gets an
 * EMailBody holding a plain-text and an HTML version from one of the body builders, then passes it
 * to the public SendEMail, which picks the transport. An API key takes precedence over an SMTP
 * host, and with neither configured nothing is sent and false comes back. The SendGrid path sends
 * both versions and can derive HTML from plain text through ToHtml, while the SMTP path sends only
 * one of them. The body builders depend on the host application URL for their links.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace TorteVan.Worksheets.WebApi.Services
{
    public class EMailService
    {
        /// <summary>
        /// Null when the port setting is missing or is not an integer; the SmtpClient then keeps
        /// its own default port.
        /// </summary>
        private readonly int? _smtpPort;
        /// <summary>
        /// The constructor overwrites these empty-string initializers, and the configuration
        /// indexer returns null for a missing key, so these fields can end up null. The transport
        /// checks use IsNullOrWhiteSpace so that both empty and null values count as not
        /// configured.
        /// </summary>
        private readonly string _apiKey = "";
        private readonly string _supportEMail = "";
        private readonly string _supportName = "";
        private readonly string _hostAppUrl = "";

        private readonly string _smtpHost = "";
        /// <summary>
        /// Starts as true, and the constructor also keeps true when the setting is missing or
        /// cannot be parsed.
        /// </summary>
        private readonly bool _smtpEnableSsl = true;
        private readonly string _smtpNetworkCredentialUser = "";
        private readonly string _smtpNetworkCredentialPassword = "";


        public EMailService(IConfiguration configuration)
        {
            _apiKey = configuration["EMail:ApiKey"];
            _supportEMail = configuration["EMail:SupprtEmail"];
            _supportName = configuration["EMail:SupprtName"];
            // HostAppUrl must be configured, because Trim is called on the value directly and a
            // missing key yields null. Trimming '/' from both ends stops the links built as host +
            // "/..." from getting a doubled slash: "app/" becomes "app", and the reset link
            // becomes "app/account/reset-password/...".
            _hostAppUrl = configuration["HostAppUrl"].Trim('/');

            _smtpHost = configuration["EMail:spmtClient:host"];
            // A value such as "1234" parses to 1234, while an empty, missing or non-numeric value
            // leaves the port null.
            _smtpPort = int.TryParse(configuration["EMail:spmtClient:port"], out var port) ? port : (int?)null;
            // bool.TryParse accepts "true" or "false" in any letter case. Anything else, including
            // a missing key, falls back to SSL enabled, so "no" still means SSL is on.
            _smtpEnableSsl = bool.TryParse(configuration["EMail:spmtClient:enableSsl"], out bool enableSsl) ? enableSsl : true;
            _smtpNetworkCredentialUser = configuration["EMail:spmtClient:networkCredentialName"];
            _smtpNetworkCredentialPassword = configuration["EMail:spmtClient:networkCredentialPassword"];
        }

        /// <summary>
        /// Turns plain text into a simple HTML fragment for the SendGrid path when no HTML version
        /// is given. Each line is trimmed on the right and HTML-encoded. Lines longer than 80
        /// characters after encoding become their own paragraph, shorter non-empty lines are
        /// followed by a line-break tag, and blank lines are dropped.
        /// </summary>
        private string ToHtml(string text)
        {
            StringBuilder sb = new StringBuilder();

            using StringReader reader = new StringReader(text);
            string line = reader.ReadLine();
            while (line != null)
            {
                // Encoding must come before the space replacement below; encoding afterwards would
                // turn the inserted &nbsp; into &amp;nbsp;, which would then show as literal text.
                line = WebUtility.HtmlEncode(line.TrimEnd());
                // HTML collapses runs of spaces, so every pair of spaces becomes a space plus
                // &nbsp;. For example, "a  b" becomes "a &nbsp;b", and three spaces become "
                // &nbsp; ".
                line = line.Replace("  ", " &nbsp;");
                // The 80-character test counts the encoded text, so entities make a line longer
                // than it looks. Each double space grows by 5 characters, so a 78-character line
                // with two double spaces becomes 88 characters and turns into a paragraph.
                if (line.Length > 80)
                {
                    sb.AppendLine($"<p>{line}</p>");
                }
                else if (line.Length > 0)
                {
                       sb.AppendLine($"{line}</br>");
                }
                line = reader.ReadLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Picks the transport from configuration alone. A non-blank API key sends through SendGrid
        /// and returns whether the service accepted the request. Otherwise a non-blank SMTP host
        /// sends over SMTP and returns true once the send completes. With neither set, it returns
        /// false without sending. Exceptions from either transport are not caught here and reach
        /// the caller.
        /// </summary>
        public async Task<bool> SendEMail(string to, string subject, EMailBody emailBody)
        {
            if (!string.IsNullOrWhiteSpace(_apiKey))
            {
                return await SendEMail(to, subject, emailBody.PlainText, emailBody.Html);
            }
            if (!string.IsNullOrWhiteSpace(_smtpHost))
            {
                return await SendEMailViaSmtp(to, subject, emailBody.PlainText, emailBody.Html);
            }
            return false;
        }

        #region smtp

        /// <summary>
        /// Creates a new SmtpClient for each message, configured from the constructor's settings
        /// and disposed when the method ends. The sender is the support address with an empty
        /// display name. The recipient must be a valid address, or the MailAddress constructor
        /// throws FormatException. The message carries one body: non-blank HTML is sent as HTML,
        /// otherwise the plain text is sent, never both as alternatives.
        /// </summary>
        private async Task<bool> SendEMailViaSmtp(string to, string subject, string plainText, string html)
        {
            using var smtp = new SmtpClient();
            smtp.Host = _smtpHost;
            if (_smtpPort.HasValue)
                smtp.Port = _smtpPort.Value;
            smtp.EnableSsl = _smtpEnableSsl;
            smtp.Credentials = new NetworkCredential(_smtpNetworkCredentialUser, _smtpNetworkCredentialPassword);
            var from = new MailAddress(_supportEMail, string.Empty, Encoding.UTF8);
            var toMailAddress = new MailAddress(to);
            using var mailMessage = new MailMessage(from, toMailAddress);
            mailMessage.Subject = subject;
            if(!string.IsNullOrWhiteSpace(html))
            {
                mailMessage.Body = html;
                mailMessage.IsBodyHtml = true;
            }
            else
            {
                mailMessage.Body = plainText;
                mailMessage.IsBodyHtml = false;
            }
            // SendMailAsync throws when sending fails, so reaching the return means the send
            // completed.
            await smtp.SendMailAsync(mailMessage);
            return true;
        }

        #endregion smtp

        #region sendgrid
        /// <summary>
        /// Sends one message with a plain-text part and an HTML part through the SendGrid client,
        /// using the support address and name as the sender. When htmlBody is null, the HTML is
        /// generated from the plain text by ToHtml.
        /// </summary>
        private async Task<bool> SendEMail(string to, string subject, string plainBody, string htmlBody = null)
        {
            if (string.IsNullOrWhiteSpace(_apiKey))
            {
                return true;
            }

            var from = new EmailAddress(_supportEMail, _supportName);
            var client = new SendGridClient(_apiKey);

            var response = await client.SendEmailAsync(
                    MailHelper.CreateSingleEmail(from, new EmailAddress(to), subject, plainBody, htmlBody ?? ToHtml(plainBody)));

            // Success means an HTTP 202 Accepted or 200 OK response. Any other status, or a null
            // response, gives false.
            return response?.StatusCode == HttpStatusCode.Accepted ||
                response?.StatusCode == HttpStatusCode.OK;
        }

        #endregion  sendgrid

        #region message bodies
        /// <summary>
        /// Builds the message for a contact-form submission. The HTML version encodes each
        /// submitted value, so markup typed by the sender appears as text. The plain-text version
        /// inserts the values unchanged.
        /// </summary>
        internal EMailBody GetContactUsEmailBody(string fullName, string email, string phone, string message)
        {
            return new EMailBody()
            {
                PlainText = //plain text version for plain text email
                $@"
https://tabula.example online contact
from: {fullName} {email} {phone}
message:
{message}

Tabula Works Support
",

                Html = // html version for html email
                $@"
<html><body>
<p><a href='https://tabula.example'>https://tabula.example</a> online contact</p>
<p>
from: {WebUtility.HtmlEncode(fullName)} {WebUtility.HtmlEncode(email)} {WebUtility.HtmlEncode(phone)}<BR/>
message:<BR/>
{WebUtility.HtmlEncode(message)}
</p>


<p>Tabula Works Support</p>
</body></html>
"
            };
        }

        /// <summary>
        /// Builds the password-reset message. The link is the host URL followed by the user name
        /// and the reset code, so user "ann" with code "X1" gives
        /// {host}/account/reset-password/ann/X1. The same link serves as both the anchor target and
        /// its visible text.
        /// </summary>
        public EMailBody GetResetEMailBody(string firstName, string userName, string resetCode)
        {
            return new EMailBody()
            {
                PlainText = //plain text version for plain text email
                $@"
Hello {firstName},

Your Verification Code is {resetCode}

Reset Password link {_hostAppUrl}/account/reset-password/{userName}/{resetCode}

Should you have any questions, suggestions or just say hello - feel free to contact us

Regards,
Tabula Works Support
https://tabula.example
email: support@tabula.example
phone: +440000000000
",

                Html = // html version for html email
                $@"
<html>
<body>
<p>Hello <strong>{WebUtility.HtmlEncode(firstName)}</strong>,</p>

<p>Your Verification Code is {resetCode}</p>

<p>Reset Password link <a href='{_hostAppUrl}/account/reset-password/{userName}/{resetCode}'>{_hostAppUrl}/account/reset-password/{userName}/{resetCode}</a></p>

<p>Should you have any questions, suggestions or just say hello - feel free to contact us</p>

<p>Regards,<br/>
Tabula Works Support<br/>
<a href='https://www.tabula.example' >https://tabula.example</a><br/>
email: support@tabula.example<br/>
phone: +440000000000<br/>
</p>

</body>
</html>
"
            };
        }

        /// <summary>
        /// Builds the account-activation message. The activation code appears on its own and inside
        /// the link {host}/activation/{userName}/{activationCode}, for example
        /// .../activation/ann/X1.
        /// </summary>
        public EMailBody GetActivationEmailBody(string firstName, string userName, string activationCode)
        {
            return new EMailBody()
            {
                PlainText = //plain text version for plain text email
                $@"
Hello {firstName},

Thank you for registering at Tabula Works.

Your EMail Verification Code is {activationCode}

Just one more step to do. Click here to activate your account {_hostAppUrl}/activation/{userName}/{activationCode}

Should you have any questions, suggestions or just say hello - feel free to contact us.

Regards,
Tabula Works Support
https://tabula.example
email: support@tabula.example
phone: +440000000000
",

                Html = // html version for html email
                $@"
<html><body>

<p>Hello <strong>{WebUtility.HtmlEncode(firstName)}</strong>,</p>

<p>Thank you for registering at Tabula Works.</p>

<p>Your EMail Verification Code is <strong>{activationCode}</strong></p>

<p>Just one more step to do. Click here to activate your account <a href='{_hostAppUrl}/activation/{userName}/{activationCode}' >{_hostAppUrl}/activation/{userName}/{activationCode}</a></p>

<p>Should you have any questions, suggestions or just say hello - feel free to contact us</p>

<p>Regards,<br/>
Tabula Works Support<br/>
<a href='https://www.tabula.example' >https://tabula.example</a><br/>
email: support@tabula.example<br/>
phone: +440000000000<br/>
</p>
</body></html>
"
            };
        }
        #endregion message bodies

        #region scheduled tasks
        /// <summary>
        /// Builds the message sent when a scheduled task run ends. status is the text shown to the
        /// reader; ScheduledTasksService passes "Success" or "Fail". The link points at the run, so
        /// task 7 and run 42 give {host}/task-runs-list/7/run/42. The HTML version encodes
        /// firstName, status and result.
        /// </summary>
        public EMailBody EndTaskStatusEmailBody(string firstName, string result, string status, int taskId, int taskRunId)
        {
            return new EMailBody()
            {
                PlainText = //plain text version for plain text email
                $@"
Hello {firstName},

Scheduled task is {status}

Result {result}

More details here {_hostAppUrl}/task-runs-list/{taskId}/run/{taskRunId}

Regards,
Tabula Works Support
https://tabula.example
email: support@tabula.example
phone: +440000000000
",

                Html = // html version for html email
                $@"
<html><body>

<p>Hello <strong>{WebUtility.HtmlEncode(firstName)}</strong>,</p>

<p>Scheduled task is {WebUtility.HtmlEncode(status)}.</p>

<p>Result {WebUtility.HtmlEncode(result)}</p>

<p>
More details here <a href='{_hostAppUrl}/task-runs-list/{taskId}/run/{taskRunId}'>{_hostAppUrl}/task-runs-list/{taskId}/run/{taskRunId}</a>
</p>

<p>Regards,<br/>
Tabula Works Support<br/>
<a href='https://www.tabula.example' >https://tabula.example</a><br/>
email: support@tabula.example<br/>
phone: +440000000000<br/>
</p>
</body></html>
"
            };
        }

        #endregion scheduled tasks
    }

    /// <summary>
    /// Holds the two versions of one message. The SMTP path uses Html when it is not blank. The
    /// SendGrid path sends both versions and derives Html from PlainText when Html is null.
    /// </summary>
    public class EMailBody
    {
        public string Html { get; set; }
        public string PlainText { get; set; }
    }
}
