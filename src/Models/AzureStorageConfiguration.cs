namespace CYVITIX.Services.Files.BlobStorage.Models;

/// <summary>
/// Settings of the "AzureStorageConfiguration" section.
/// </summary>
public class AzureStorageConfiguration
{
    /// <summary>
    /// The storage account's connection string.
    /// </summary>
    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// How many hours a signed link stays valid.
    /// </summary>
    public int SasTokenValidHours { get; set; }

    /// <summary>
    /// Gets the AccountKey part of the connection string, or an empty string when it has none.
    /// </summary>
    public string GetAccountKey()
    {
        return ConnectionString.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2))
            .Where(pair => pair.Length == 2 && pair[0].Trim().Equals("AccountKey", StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair[1].Trim())
            .FirstOrDefault() ?? string.Empty;
    }
}
