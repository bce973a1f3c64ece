namespace LanriNia.Services.SQLServices
{
    /// <summary>
    /// Holds the Datahub connection string.
    /// </summary>
    public sealed class DatahubConnectionOptions
    {
        /// <summary>
        /// Empty by default; the registered options validation rejects it until a configure step
        /// sets it.
        /// </summary>
        public string ConnectionString { get; set; } = string.Empty;
    }
}
