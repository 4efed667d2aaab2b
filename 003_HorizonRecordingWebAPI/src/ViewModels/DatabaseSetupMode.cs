namespace Horizon.Recording.WebAPI.ViewModels
{
    /// <summary>
    /// Indicates whether the user intends to create a fresh database or connect to an existing one.
    /// </summary>
    public enum DatabaseSetupMode
    {
        /// <summary>
        /// Members are compared by name, so reordering changes only their numeric values.
        /// </summary>
        NewDatabase,
        ExistingDatabase,
    }
}
