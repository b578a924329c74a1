/*
 * Defines data for hidden mode: a record of one hidden file or folder with the time it was hidden,
 * and settings holding the enabled flag, a password hash and the hidden file ids.
 */
using System.Collections.Generic;

namespace Talrovik.Models
{
    public class HiddenItem
    {
        public string FileId { get; set; } = "";
        public string FileName { get; set; } = "";
        public bool IsDirectory { get; set; }
        public System.DateTime HiddenAt { get; set; }
    }
    
    public class HiddenModeSettings
    {
        public bool IsEnabled { get; set; }
        public string PasswordHash { get; set; } = "";
        public List<string> HiddenFileIds { get; set; } = new();
    }
}
