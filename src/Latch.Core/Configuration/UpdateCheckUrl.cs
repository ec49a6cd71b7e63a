namespace Latch.Core.Configuration;

/// <summary>
/// Where the notice-and-link update check reads the release manifest when config.json names no
/// other address.
/// </summary>
public static class UpdateCheckUrl
{
    /// <summary>The manifest this publisher hosts for its releases.</summary>
    public const string Default = "https://licence.product.example/v1/release/latest";
}
