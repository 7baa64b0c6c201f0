using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The trackers' settings file. Fields the server does not read are kept as they were stored.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }
    public string? _override { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken>? Settings { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }
    public string? Password { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken>? Settings { get; set; }
}

public enum ClientValidStatus
{
    Invalid,
    Locked,
    Valid
}

public static class DeploymentFileDtoHelper
{
    /// <summary>
    /// Readies stored content for use. For display, the client password is taken out, so it never
    /// reaches the browser.
    /// </summary>
    public static void Prepare(DeploymentFileDto? content, bool forDisplay)
    {
        if (forDisplay && content?.Server is { } server)
            server.Password = null;
    }

    /// <summary>
    /// A new copy of the stored content each call, or null while none is stored.
    /// </summary>
    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DeploymentFileDto>(SettingsKeys.DeploymentContent);
}
