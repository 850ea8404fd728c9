/*
 * Describes an update check outcome: availability flag, current and new versions, download file
 * name and release notes, with versions defaulting to 1.0.0 and strings to empty.
 */
using System;

namespace LORRIRIA.MukellefKontrol.Core.DTOs
{
    /// <summary>
    /// Update availability and metadata.
    /// </summary>
    public class UpdateInfo
    {
        public bool IsUpdateAvailable { get; set; }
        public Version CurrentVersion { get; set; } = new Version("1.0.0");
        public Version NewVersion { get; set; } = new Version("1.0.0");
        public string DownloadFileName { get; set; } = string.Empty;
        public string ReleaseNotes { get; set; } = string.Empty;
    }
}
