namespace MibeLix {
    /// <summary>
    /// One file operation of a job: its source and destination, and the conflict choice made for
    /// this file alone (null until one is made).
    /// </summary>
    public class TaskmasterTask {
        public string FullName { get; set; }
        public string FullNameFinal { get; set; }
        public ConflictResolutionsTask? ConflictResolution { get; set; }
    }

    public enum ConflictResolutionsTask {
        OverwriteOne,
        SkipOne,
        RenameOne
    }
}
