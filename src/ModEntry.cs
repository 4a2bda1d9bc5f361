/*
 * Holds one mod's identifying paths, names and enabled flag, and pairs a workshop dependency with
 * a local mod entry that may be null.
 */
using System.IO;

namespace SamModOrganizer
{
    public class ModEntry
    {
        public string? FolderPath { get; set; }
        public string? TxtFileName { get; set; }
        public string? BaseName { get; set; }
        public string? WorkshopId { get; set; }
        public string? ModName { get; set; }
        public string? DisabledKey { get; set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// Null unless both the folder and the file name are non-empty; otherwise the two are
        /// joined with Path.Combine.
        /// </summary>
        public string? TxtFullPath => string.IsNullOrEmpty(FolderPath) || string.IsNullOrEmpty(TxtFileName) ? null : Path.Combine(FolderPath, TxtFileName);
    }

    public class ResolvedDependency
    {
        public WorkshopDependency Dependency { get; set; } = null!;
        public ModEntry? TargetMod { get; set; } = null!;
    }
}
