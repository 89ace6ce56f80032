/*
 * Event data carrying an upload's progress as a percentage.
 */
using System;

namespace Common.Client.Models
{
    public class FileUploadProgressEventArgs : EventArgs
    {
        public double Percentage { get; set; }
    }
}
