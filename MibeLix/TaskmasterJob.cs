namespace MibeLix {
    /// <summary>
    /// A job of file tasks, and the conflict choice made for all of them (null until one is made).
    /// </summary>
    public class TaskmasterJob {
        public ConflictResolutionsJob? ConflictResolution { get; set; }
    }

    public enum ConflictResolutionsJob {
        OverwriteAll,
        UpdateAll,
        SkipAll,
        RenameAll,
        CancelAll
    }
}
