/*
 * Represents one stored setting as a string key and string value, with a numeric Id and
 * last-modified time.
 */
using System;

namespace LORRIRIA.MukellefKontrol.Core.Entities
{
    /// <summary>
    /// Key-value application settings.
    /// </summary>
    public class AppSetting
    {
        public int Id { get; set; }
        public string SettingKey { get; set; }
        public string SettingValue { get; set; }
        public DateTime ModifiedAt { get; set; }
    }
}
