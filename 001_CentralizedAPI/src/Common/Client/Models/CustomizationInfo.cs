/*
 * Branding and session settings for a customized client: logo, name, subtitle, colour, purchase
 * link, password rules and switches for file transfer, clipboard sync and recording.
 */
using System.Collections.Generic;
using Common.Models;

namespace Common.Client.Models
{
    public class CustomizationInfo
    {
        /// <summary>
        /// These statics are writable. PasswordLength and IsPasswordPersistent copy them at
        /// construction, so a change affects only instances created afterwards.
        /// </summary>
        public static int DefaultPasswordLength = 4;
        public static bool DefaultIsPasswordPersistent = false;

        public string LogoUrl { get; set; }
        public string Name { get; set; }
        public string Subtitle { get; set; }
        public bool FullMode { get; set; }
        public string BuyNowLink { get; set; }
        public int ColorR { get; set; }
        public int ColorG { get; set; }
        public int ColorB { get; set; }
        public bool IsColorConfigured { get; set; }
        public int PasswordLength { get; set; } = DefaultPasswordLength;
        /// <summary>
        /// Both password rule maps stay null unless assigned, and each is keyed by PasswordElement.
        /// </summary>
        public Dictionary<PasswordElement, bool> PasswordCanContain { get; set; }
        public Dictionary<PasswordElement, bool> PasswordMustContainAtLeast { get; set; }
        public bool IsPasswordPersistent { get; set; } = DefaultIsPasswordPersistent;
        public bool DisableFileTransfer { get; set; }
        public bool DisableClipboardSync { get; set; }
        public bool DisableRecording { get; set; }
    }
}
