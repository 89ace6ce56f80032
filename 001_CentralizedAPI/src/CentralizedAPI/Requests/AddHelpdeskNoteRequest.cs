/*
 * Request body for adding a helpdesk note: text content plus attachments as string and byte-array
 * pairs.
 */
using System.Collections.Generic;

namespace CentralizedAPI.Requests
{
    public class AddHelpdeskNoteRequest
    {
        public string Content { get; set; }
        public List<KeyValuePair<string, byte[]>> Attachments { get; set; }
    }
}
