/*
 * Turns two kinds of incoming mail into an EmailObject. The first is a multipart form post whose
 * mailData field holds JSON with sender, subject and body, sent alongside uploaded files. The
 * second is a parsed MimeMessage. Both paths gather files as tuples of name and byte array, split
 * them into attachments and inlines, and return null when given null input. The form path checks
 * an auth value and the required fields before it reads any file. The MIME path rewrites the body
 * text and replaces each cid: reference with the inline file's name.
 */
using Microsoft.AspNetCore.Http;
using MimeKit;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Oblatec.Core.Infrastructure.Emails
{
    public static class EmailCreator
    {
        public static EmailObject CreateFromMultipartForm(IFormCollection forms)
        {
            if (forms == null)
                return null;

            // A missing mailData field is reported as missing input; the checks after this assume
            // the field parses as a JSON object.
            if (!forms.ContainsKey("mailData"))
            {
                throw new UserMessageException(ErrorCode.INPUT_MISSING, "Missing mailData");
            }
            var mailObject = JObject.Parse((string)forms["mailData"]);
            // The auth value must match the fixed token exactly after ToString, and a missing key
            // gets the same not-authorized error as a wrong value.
            if (!mailObject.ContainsKey("auth") || mailObject.GetValue("auth").ToString() != "MAIL_AUTH_TOKEN")
            {
                throw new UserMessageException(ErrorCode.NOT_AUTHORIZED, "Mail did not contain proper authentication fields");
            }

            if (!mailObject.ContainsKey("from") || !mailObject.ContainsKey("subject") || !mailObject.ContainsKey("body"))
            {
                throw new UserMessageException(ErrorCode.INPUT_MISSING, "JSON object does not contain the proper fields");
            }

            List<Tuple<string, byte[]>> attachmentFiles = new List<Tuple<string, byte[]>>();
            List<Tuple<string, byte[]>> inlineFiles = new List<Tuple<string, byte[]>>();

            // Only form files named attachment or inline are kept; files under any other form name
            // are still read into memory but then dropped.
            foreach (var file in forms.Files)
            {
                MemoryStream ms = new MemoryStream();
                file.CopyTo(ms);
                var decoded = ms.ToArray();

                if (file.Name == "attachment")
                {
                    attachmentFiles.Add(new Tuple<string, byte[]>(file.FileName, decoded));
                }
                if (file.Name == "inline")
                {
                    inlineFiles.Add(new Tuple<string, byte[]>(file.FileName, decoded));
                }
            }

            return new EmailObject
            {
                Subject = mailObject.GetValue("subject").ToString(),
                From = mailObject.GetValue("from").ToString(),
                Body = mailObject.GetValue("body").ToString(),
                Attachments = attachmentFiles,
                Inlines = inlineFiles
            };
        }

        public static EmailObject CreateFromMimeMessage(MimeMessage message)
        {
            if (message == null)
                return null;

            // A message of attachments alone has neither body; its body is empty.
            var body = (message.HtmlBody == null ? message.TextBody : message.HtmlBody) ?? "";
            body = body.Replace($"\\", $"\\\\"); //C# adds a \ and the quote is translated, so we add 2.
            // Every double quote becomes a single quote, so the returned body contains no double
            // quotes.
            body = body.Replace('"', '\'');

            var inlineFiles = new List<Tuple<string, byte[]>>();

            // In a multipart message, every body part whose ContentId differs from the first
            // part's is treated as an inline file, and the first part is skipped.
            if (message.Body.ContentType.MediaType == "multipart")
            {
                var parts = message.BodyParts.ToList();

                foreach (MimeEntity part in parts)
                {
                    if (part.ContentId == parts[0].ContentId) continue;

                    using (var stream = new MemoryStream())
                    {
                        (part as MimePart).Content.DecodeTo(stream);
                        string fileName = (part as MimePart).FileName;
                        // An inline's name is its file name, a comma and its MIME type, so
                        // logo.png of type image/png is stored as "logo.png, image/png", while
                        // cid:<id> in the body becomes just logo.png.
                        inlineFiles.Add(new Tuple<string, byte[]>(string.Format("{0}, {1}", fileName, part.ContentType.MimeType), stream.ToArray()));
                        body = body.Replace(string.Format("cid:{0}", part.ContentId), fileName);
                    }
                }
            }

            // Only the first mailbox of From and of To is kept, and an empty list gives an empty
            // string.
            var from = message.From.Count > 0 ? message.From.Mailboxes.ToList()[0].Address : "";
            var to = message.To.Count > 0 ? message.To.Mailboxes.ToList()[0].Address : "";

            var attachmentFiles = new List<Tuple<string, byte[]>>();

            foreach(var attachment in message.Attachments.ToList())
            {
                using (var stream = new MemoryStream())
                {
                    string fileName;
                    // Attachments that are not a MimePart, such as attached messages, are skipped
                    // and produce no entry.
                    if (attachment is MimePart)
                    {
                        fileName = ((MimePart)attachment).FileName;
                        ((MimePart)attachment).Content.DecodeTo(stream);
                        attachmentFiles.Add(new Tuple<string, byte[]>(fileName, stream.ToArray()));
                    }
                }
            }

            return new EmailObject
            {
                From = from,
                To = to,
                Subject = message.Subject,
                Body = body,
                Attachments = attachmentFiles,
                Inlines = inlineFiles
            };
        }
    }

    /// <summary>
    /// Pairs a MimeMessage with a MailKit UniqueId, the identifier a message has within an IMAP
    /// folder.
    /// </summary>
    public class MimeMessageWithUniqueId
    {
        public MimeKit.MimeMessage MimeMessage { get; set; }
        public MailKit.UniqueId UniqueId { get; set; }
    }
}
