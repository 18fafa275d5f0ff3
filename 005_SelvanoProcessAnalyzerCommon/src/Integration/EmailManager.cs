/*
 * Sends notification emails over SMTP, either one per row of a queued data table or directly from
 * a dictionary of parameters. AddEmail puts a table, its event log and an email configuration on a
 * blocking queue. A single background thread drains that queue, builds a calculation context for
 * each row and calls SendEmail, which evaluates each configuration field as a template against
 * that row. Both paths build the message with CreateMailMessage and send it with SendMessage. The
 * queued path reads SMTP settings from the core settings, and the sandbox path reads them from its
 * parameters. Counters updated by AddEmail and the worker feed GetEmailStatistic, and Dispose
 * stops the queue from taking new work.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Mail;
using System.Text;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using Selvano.ProcessAnalyzer.Common.Core;
using ThreadStart = System.Threading.ThreadStart;
using BaseContext = Selvano.Utils.Calc.Context.BaseContext;

namespace Selvano.ProcessAnalyzer.Common.Integration;

public class EmailManager : IDisposable
{
    private readonly InMemoryCore _inMemoryCore;
    /// <summary>
    /// AddEmail adds each queued table's row count here. The worker thread is the only writer of
    /// the succeeded and failed counters.
    /// </summary>
    private long _emailsAddedToQueue;
    private long _emailsSendSucceeded;
    private long _emailsSendFailed;
    private readonly Thread _worker;

    /// <summary>
    /// Each item holds the table whose rows are mailed, the event log used to build the calculation
    /// context, and the configuration whose templates are evaluated for each row.
    /// </summary>
    private readonly BlockingCollection<Tuple<SimpleDataTable, EventLog, EmailConfiguration>> _emailCollection = new();

    public EmailManager(InMemoryCore inMemoryCore)
    {
        _inMemoryCore = inMemoryCore;

        // GetConsumingEnumerable blocks until an item arrives. It ends only after CompleteAdding
        // has been called and the queue is empty, so this loop runs until Dispose.
        _worker = new Thread(() =>
        {
            foreach (var item in _emailCollection.GetConsumingEnumerable())
            {
                var context = item.Item1;
                var eventLog = item.Item2;
                var notificationEmailConfigurations = item.Item3;
                var index = 0;
                try
                {
                    var parentEventLogContext = eventLog.CreateCalculationContext(typeof(EventLogCalculationContext), eventLog);
                    var dataTableContext = parentEventLogContext.CreateChildContextForPrimitiveObject(context);
                    var genericContext = BaseContext.CreateGenericContext();
                    // One row context is built from the first row's type and reused for every row
                    // by reassigning Root.
                    var genericRowContext = dataTableContext.CreateChildContext(genericContext.GetCalculationContextTypeForObject(context.Rows[0]), true);
                    foreach (var row in context.Rows)
                    {
                        // Incremented before sending, so the log shows the failing row's position
                        // counted from 1.
                        index++;
                        genericRowContext.Root = row;
                        SendEmail(genericRowContext, notificationEmailConfigurations);
                        _emailsSendSucceeded++;
                    }
                }
                catch (Exception e)
                {
                    // A failure stops the rest of that table and is counted once. Example: with 5
                    // rows where row 3 throws, succeeded grows by 2, failed grows by 1, and the
                    // log reads "3/5".
                    Log.WriteLogEntry($"Notification '{e.Message}' error in message {index}/{context.Rows.Count}. Notification configuration '{notificationEmailConfigurations}'.");
                    Log.WriteLogEntryForException(e, null, null, null, false);
                    _emailsSendFailed++;
                }
            }
        })
        { Name = "EmailManager" , IsBackground = true};
        // Because the thread is a background thread, a worker still blocked on the queue does not
        // keep the process alive.
        _worker.Start();
    }

    /// <summary>
    /// Calls Dispose(false), which leaves the queue open.
    /// </summary>
    ~EmailManager()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // CompleteAdding lets the worker finish the items already queued and then leave its loop.
        // After this, a call to AddEmail throws InvalidOperationException.
        if (disposing)
            global::Selvano.Utils.Functions.SafeActionWrapper(() => _emailCollection.CompleteAdding());
    }


    /// <summary>
    /// Builds the message and adds each address list that is not null. Only then does it read the
    /// SMTP settings, so a missing server is reported after the message has been built.
    /// </summary>
    private void SendMail(List<string>? toList, List<string>? ccList, List<string>? bccList, List<string>? replyToList, string from, string? sender,
        string? subject = null, string? subjectEncoding = null,
        string? emailBodyText = null, bool emailIsBodyHtml = false, string? bodyEncoding = null, string? priority = null,
        string? deliveryNotification = null)
    {
        var message = CreateMailMessage(from, sender, subject!, subjectEncoding, emailBodyText, emailIsBodyHtml, bodyEncoding, priority, deliveryNotification);
        toList?.Each(item => message.To.Add(item));
        ccList?.Each(item => message.CC.Add(item));
        bccList?.Each(item => message.Bcc.Add(item));
        replyToList?.Each(item => message.ReplyToList.Add(item));
        var smtpServer = GetSmtpServerConnection(out var smtpPort, out var smtpUserName, out var smtpPassword, out var smtpEnableSsl);
        SendMessage(message, smtpServer, smtpPort, smtpEnableSsl, smtpUserName, smtpPassword);
    }

    private string GetSmtpServerConnection(out int smtpPort, out string smtpUserName, out string smtpPassword,
        out bool smtpEnableSsl)
    {
        // Settings are read on every send, so a change to the core settings applies to the next
        // email.
        var coreSettings = _inMemoryCore.CoreSettings.Current;
        var smtpServer = coreSettings.SmtpServer!;
        if (string.IsNullOrEmpty(smtpServer))
            throw UnsupportedOperation.Make("Email sending failed. SMTP server is not configured. Please contact system administrator.",
                "Unsupported operation.");
        smtpPort = coreSettings.SmtpPort;
        // Missing credentials become empty strings. SendMessage then skips authentication because
        // the username is empty.
        smtpUserName = coreSettings.SmtpAuthenticationUsername ?? "";
        smtpPassword = coreSettings.SmtpAuthenticationPassword ?? "";
        smtpEnableSsl = coreSettings.SmtpEnableSSL;
        return smtpServer;
    }

    /// <summary>
    /// Null or empty optional strings fall back to defaults: Normal priority, no delivery
    /// notification, and UTF-8 for both body and subject. Enum.Parse is case-sensitive here, and it
    /// and Encoding.GetEncoding throw on an unknown name. MailAddress throws on a malformed From or
    /// Sender address.
    /// </summary>
    private static MailMessage CreateMailMessage(string from, string? sender, string subject, string? subjectEncoding, string? emailBodyText, bool emailIsBodyHtml,
        string? bodyEncoding, string? priority, string? deliveryNotification)
    {
        var message = new MailMessage
        {
            Subject = subject,
            From = new MailAddress(from),
            Body = emailBodyText,
            IsBodyHtml = emailIsBodyHtml,
            Sender = !string.IsNullOrEmpty(sender) ? new MailAddress(sender) : null,
            Priority = !string.IsNullOrEmpty(priority) ? (MailPriority)Enum.Parse(typeof(MailPriority), priority) : MailPriority.Normal,
            BodyEncoding = !string.IsNullOrEmpty(bodyEncoding) ? Encoding.GetEncoding(bodyEncoding) : Encoding.UTF8,
            SubjectEncoding = !string.IsNullOrEmpty(subjectEncoding) ? Encoding.GetEncoding(subjectEncoding) : Encoding.UTF8,
            DeliveryNotificationOptions = !string.IsNullOrEmpty(deliveryNotification)
                ? (DeliveryNotificationOptions)Enum.Parse(typeof(DeliveryNotificationOptions), deliveryNotification)
                : DeliveryNotificationOptions.None
        };
        return message;
    }

    private static void SendMessage(MailMessage message, string smtpServer, int smtpPort, bool smtpEnableSsl, string smtpUserName, string smtpPassword)
    {
        // Credentials are attached only when a username is set. Without one, the client sends
        // without authentication and ignores any password.
        var smtpClient = new SmtpClient(smtpServer, smtpPort) { EnableSsl = smtpEnableSsl };
        if (!string.IsNullOrEmpty(smtpUserName))
            smtpClient.Credentials = new NetworkCredential(smtpUserName, smtpPassword);
        smtpClient.Send(message);
    }

    /// <summary>
    /// Evaluates each configuration field against the given row context and then sends on the
    /// calling thread. Any failure is logged with the subject and recipients evaluated so far, then
    /// rethrown, so the worker counts it as a failure.
    /// </summary>
    public void SendEmail(BaseContext context, EmailConfiguration configuration)
    {
        string? subject = null;
        // The lists start empty so the failure log has something to print if evaluation throws
        // before they are assigned. A null To, Cc or Bcc in the configuration later replaces its
        // list with null, and RecipientsToString skips null lists.
        List<string>? toList = new List<string>();
        List<string>? ccList = new List<string>();
        List<string>? bccList = new List<string>();
        try
        {
            subject = EvaluateTemplateExpression(context, configuration.Subject);
            toList = configuration.To?.Select(item => EvaluateTemplateExpression(context, item)).ToList();
            ccList = configuration.Cc?.Select(item => EvaluateTemplateExpression(context, item)).ToList();
            bccList = configuration.Bcc?.Select(item => EvaluateTemplateExpression(context, item)).ToList();
            var replyToList = configuration.ReplyTo?.Select(item => EvaluateTemplateExpression(context, item)).ToList();
            var from = EvaluateTemplateExpression(context, configuration.From);
            // An empty From falls back to SmtpFromAddress. Sending stops only when both are empty.
            if (string.IsNullOrEmpty(from))
            {
                from = _inMemoryCore.CoreSettings.Current.SmtpFromAddress;
                if (string.IsNullOrEmpty(from))
                    throw UnsupportedOperation.Make("Email sending failed. Missing parameter 'From'", "Unsupported operation.");
            }
            var body = EvaluateTemplateExpression(context, configuration.Body);
            // IsBodyHtml is evaluated only when it is configured. Convert.ToBoolean accepts only
            // "True" or "False", ignoring case, and throws FormatException for any other result.
            var isBodyHtml = !string.IsNullOrEmpty(configuration.IsBodyHtml) && Convert.ToBoolean(EvaluateTemplateExpression(context, configuration.IsBodyHtml));
            var sender = EvaluateTemplateExpression(context, configuration.Sender);
            var priority = EvaluateTemplateExpression(context, configuration.Priority);
            var deliveryNotification = EvaluateTemplateExpression(context, configuration.DeliveryNotification);
            var bodyEncoding = EvaluateTemplateExpression(context, configuration.BodyEncoding);
            var subjectEncoding = EvaluateTemplateExpression(context, configuration.SubjectEncoding);

            SendMail(toList!, ccList!, bccList!, replyToList!, from, sender, subject, subjectEncoding, body, isBodyHtml,
                bodyEncoding, priority, deliveryNotification);
            Log.WriteLogEntry($"Email sent: title: '{subject}', recipients: [{RecipientsToString(toList!, ccList!, bccList!)}]", ErrorCode.Info);
        }
        catch (Exception e)
        {
            Log.WriteLogEntry($"Email sending failed: title: '{subject}', recipients: [{RecipientsToString(toList!, ccList!, bccList!)}], reason:'{e.Message}'");
            throw;
        }
    }

    /// <summary>
    /// Joins the To, Cc and Bcc addresses with semicolons for log text. Reply-To addresses are not
    /// included.
    /// </summary>
    private string RecipientsToString(List<string>? toList, List<string>? ccList, List<string>? bccList)
    {
        var recipients = new List<string>();
        toList?.Each(item => recipients.Add(item));
        ccList?.Each(item => recipients.Add(item));
        bccList?.Each(item => recipients.Add(item));
        return string.Join(";", recipients);
    }

    /// <summary>
    /// Escapes each backtick in the text as \` and wraps the result in backticks, so the whole
    /// value is evaluated as one backtick-quoted expression. Example: Hi `x` becomes `Hi \`x\``.
    /// Null stays null, so unset optional fields keep their defaults.
    /// </summary>
    private static string? EvaluateTemplateExpression(BaseContext context, string? exp)
    {
        if (exp == null)
            return null;
        return context.EvaluateExpression("`" + exp.Replace("`", @"\`") + "`").ToString();
    }

    /// <summary>
    /// Sends on the caller's thread, with SMTP settings taken from the parameters instead of the
    /// core settings and with optional attachments. A missing key falls back to the default given
    /// here: port 25, Normal priority, no delivery notification, false for the flags, and an empty
    /// string elsewhere.
    /// </summary>
    public static void SendEmailFromSandbox(IDictionary<string, string> parameters, List<Attachment>? attachments)
    {
        var emailFrom = global::Selvano.Utils.Functions.GetParameterValue(parameters, "EmailFrom", "", true);
        var emailTo = global::Selvano.Utils.Functions.GetParameterValue(parameters, "EmailTo", "", true);
        var emailSubject = global::Selvano.Utils.Functions.GetParameterValue(parameters, "EmailSubject", "", true);
        var emailCc = global::Selvano.Utils.Functions.GetParameterValue(parameters, "EmailCc", "", true);
        var emailBcc = global::Selvano.Utils.Functions.GetParameterValue(parameters, "EmailBcc", "", true);
        var emailBody = global::Selvano.Utils.Functions.GetParameterValue(parameters, "EmailBody", "", true);
        var emailIsBodyHtml = global::Selvano.Utils.Functions.StringToBool(global::Selvano.Utils.Functions.GetParameterValue(parameters, "EmailIsBodyHtml", false.ToString(), true));
        var emailSender = global::Selvano.Utils.Functions.GetParameterValue(parameters, "EmailSender", "", true);
        var emailReplyTo = global::Selvano.Utils.Functions.GetParameterValue(parameters, "EmailReplyTo", "", true);
        var emailPriority = global::Selvano.Utils.Functions.GetParameterValue(parameters, "EmailPriority", "Normal", true);
        var emailDeliveryNotificationOption = global::Selvano.Utils.Functions.GetParameterValue(parameters, "EmailDeliveryNotification", "None", true);
        var emailBodyEncoding = global::Selvano.Utils.Functions.GetParameterValue(parameters, "EmailBodyEncoding", "", true);
        var emailSubjectEncoding = global::Selvano.Utils.Functions.GetParameterValue(parameters, "EmailSubjectEncoding", "", true);

        var smtpServer = global::Selvano.Utils.Functions.GetParameterValue(parameters, "SmtpServer", "", true);
        var smtpPort = global::Selvano.Utils.Functions.GetParameterValue(parameters, "SmtpPort", 25.ToString(), true);
        var smtpUserName = global::Selvano.Utils.Functions.GetParameterValue(parameters, "SmtpAuthenticationUsername", "", true);
        var smtpPassword = global::Selvano.Utils.Functions.GetParameterValue(parameters, "SmtpAuthenticationPassword", "", true);
        var smtpEnableSsl = global::Selvano.Utils.Functions.StringToBool(global::Selvano.Utils.Functions.GetParameterValue(parameters, "SmtpEnableSSL", false.ToString(), true));

        var message = CreateMailMessage(emailFrom, emailSender, emailSubject, emailSubjectEncoding, emailBody, emailIsBodyHtml, emailBodyEncoding, emailPriority,
            emailDeliveryNotificationOption);
        // Address parameters are comma-separated lists, and each piece is added exactly as Split
        // returns it.
        if (!string.IsNullOrEmpty(emailTo))
            emailTo.Split(',').Each(item => message.To.Add(item));
        if (!string.IsNullOrEmpty(emailCc))
            emailCc.Split(',').Each(item => message.CC.Add(item));
        if (!string.IsNullOrEmpty(emailBcc))
            emailBcc.Split(',').Each(item => message.Bcc.Add(item));
        if (!string.IsNullOrEmpty(emailReplyTo))
            emailReplyTo.Split(',').Each(item => message.ReplyToList.Add(item));
        attachments?.Each(at => message.Attachments.Add(at));
        // int.Parse throws if SmtpPort is not a whole number, and this happens only after the
        // message has been built.
        SendMessage(message, smtpServer, int.Parse(smtpPort), smtpEnableSsl, smtpUserName, smtpPassword);
        Log.WriteLogEntry($"Email '{message.Subject}' sent successfully to '{message.To}'.", ErrorCode.Info);
    }

    /// <summary>
    /// Returns at once, and the worker mails the rows later. The queued counter grows by the
    /// table's row count, while the worker counts a failure once per table.
    /// </summary>
    public void AddEmail(SimpleDataTable context, EventLog eventLog, EmailConfiguration notificationEmailConfigurations)
    {
        _emailCollection.Add(new Tuple<SimpleDataTable, EventLog, EmailConfiguration>(context, eventLog, notificationEmailConfigurations));
        _emailsAddedToQueue += context.Rows.Count;
    }

    /// <summary>
    /// Returns a snapshot of the three counters. "Total notifications sent" is the number of rows
    /// queued by AddEmail, not the number of messages delivered.
    /// </summary>
    public Dictionary<string, object> GetEmailStatistic()
    {
        return new Dictionary<string, object>
        {
            ["Total notifications sent"] = _emailsAddedToQueue,
            ["Total successful notifications"] = _emailsSendSucceeded,
            ["Total failed notifications"] = _emailsSendFailed
        };
    }
}
