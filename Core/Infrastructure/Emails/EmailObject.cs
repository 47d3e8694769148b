using System;
using System.Collections.Generic;

namespace Oblatec.Core.Infrastructure.Emails
{
    /// <summary>
    /// An e-mail message, from a multipart post or a MIME message, with its files as name and bytes.
    /// </summary>
    public class EmailObject
    {
        public string From { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<Tuple<string, byte[]>> Attachments { get; set; }
        public List<Tuple<string, byte[]>> Inlines { get; set; }
    }
}
