/*
 * Tests the licence, screenshot settings and client setup endpoints over HTTP, as the
 * administrator or as a plain account. Each test starts from the empty tables and single
 * administrator that ServerTest sets up. Some tests write AppSettings rows directly to create a
 * state before calling an endpoint.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class AdminSettingsTests(WebApplicationFactory<Program> factory) : ServerTest(factory)
{
    /// <summary>
    /// EnsureSuccessStatusCode throws on any non-success status, so every call through Json also
    /// asserts that the request succeeded.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task The_licence_is_empty_until_a_trial_is_posted_then_shows_only_its_type_and_quantity()
    {
        var client = Client();
        // With no licence stored, the endpoint answers with an empty body.
        Assert.Equal("", await client.GetStringAsync("/ui-api/license"));

        (await client.PostAsync("/ui-api/license", JsonContent.Create(new { licenseType = "trial" }))).EnsureSuccessStatusCode();

        var licence = await Json(await client.GetAsync("/ui-api/license"));
        Assert.Equal("trial", licence.GetProperty("licenseType").GetString());
        // A posted trial reads back with quantity 5, although the request sent only the type.
        Assert.Equal(5, licence.GetProperty("quantity").GetInt32());
        // GetProperty throws when a property is absent, so these fields must be present with a
        // JSON null value.
        Assert.All(new[] { "licenseName", "licenseKey", "freeUpgradeExpirationDate", "licenseKeyHash" },
            name => Assert.Equal(JsonValueKind.Null, licence.GetProperty(name).ValueKind));
    }

    [Theory]
    [InlineData("license", HttpStatusCode.BadRequest)]
    [InlineData("other", HttpStatusCode.OK)]
    public async Task Posting_a_licence_key_or_another_type_saves_nothing(string licenseType, HttpStatusCode status)
    {
        // A "license" type is refused with 400 and an unknown type is accepted with 200. In both
        // cases the name and key are not stored, because the licence still reads empty afterwards.
        var response = await Client().PostAsync("/ui-api/license",
            JsonContent.Create(new { licenseType, licenseName = "Company", licenseKey = "ABCD-EFGH" }));

        Assert.Equal(status, response.StatusCode);
        Assert.Equal("", await Client().GetStringAsync("/ui-api/license"));
    }

    [Fact]
    public async Task The_licence_key_check_refuses_a_key_as_invalid_with_no_date_or_quantity()
    {
        // %20 puts spaces around the name and the key. The check still reports "Invalid", with no
        // date and no quantity.
        var result = await Json(await Client().GetAsync("/ui-api/license/check?licenseName=%20Company%20&licenseKey=%20ABCD%20"));

        Assert.Equal("Invalid", result.GetProperty("errorMessage").GetString());
        Assert.Equal(JsonValueKind.Null, result.GetProperty("freeUpgradeExpirationDate").ValueKind);
        Assert.Equal(JsonValueKind.Null, result.GetProperty("quantity").ValueKind);
    }

    [Fact]
    public async Task A_user_without_EditSettings_reads_an_empty_licence_and_an_empty_check()
    {
        // A trial is saved first, so the empty answer comes from carol's missing permission and
        // not from a missing licence.
        await SaveTrial();
        await AddAccount("carol");
        var client = Client("carol", "secret");

        Assert.Equal("", await client.GetStringAsync("/ui-api/license"));
        var check = await Json(await client.GetAsync("/ui-api/license/check?licenseKey=ABCD"));
        // Every property of the check result is null, errorMessage included.
        Assert.All(check.EnumerateObject(), property => Assert.Equal(JsonValueKind.Null, property.Value.ValueKind));
    }

    [Theory]
    [InlineData(false, "/data/shots")]
    [InlineData(true, null)]
    public async Task Screenshots_settings_are_stored_and_switching_off_keeps_the_rest(bool isPathDefault, string? dir)
    {
        var client = Client();
        var defaults = await Json(await client.GetAsync("/ui-api/screenshotsSettings"));
        Assert.False(defaults.GetProperty("enabled").GetBoolean());

        (await client.PostAsync($"/ui-api/screenshotsSettings?screenshotsEnabled=true&path=/data/shots&isPathDefault={isPathDefault}&daysLimitValue=30", null))
            .EnsureSuccessStatusCode();
        (await client.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();

        // The second post sent only screenshotsEnabled=false, so the path and the 30 days must
        // have survived it.
        var stored = await Json(await client.GetAsync("/ui-api/screenshotsSettings"));
        Assert.False(stored.GetProperty("enabled").GetBoolean());
        Assert.Equal(dir, stored.GetProperty("dir").GetString());
        Assert.Equal(30, stored.GetProperty("keepDays").GetInt32());
    }

    [Fact]
    public async Task Under_OpenIdConnect_screenshots_settings_show_only_enabled_and_are_not_saved()
    {
        // Settings values are stored as JSON text, so a string needs its own quotes inside the C#
        // string.
        await SetSetting("AuthenticationType", "\"OpenIdConnect\"");
        await SetSetting("Screenshots", "{\"enabled\":true,\"dir\":\"/data\",\"keepDays\":7}");
        var client = Client();

        (await client.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();

        var shown = await Json(await client.GetAsync("/ui-api/screenshotsSettings"));
        Assert.True(shown.GetProperty("enabled").GetBoolean());
        Assert.Equal(JsonValueKind.Null, shown.GetProperty("dir").ValueKind);
        Assert.Equal(JsonValueKind.Null, shown.GetProperty("keepDays").ValueKind);
    }

    [Fact]
    public async Task The_setup_is_empty_until_stored_and_is_shown_without_the_client_password()
    {
        var client = Client();
        Assert.Equal("", await client.GetStringAsync("/ui-api/setup"));
        // The C# string D:\\\\mt becomes D:\\mt in JSON, which reads back as D:\mt.
        await SetSetting("DeploymentContent", "{\"server\":{\"url\":\"https://time.example\",\"password\":\"pw\"},\"dataFolder\":\"D:\\\\mt\"}");

        var setup = await Json(await client.GetAsync("/ui-api/setup"));

        Assert.Equal("https://time.example", setup.GetProperty("server").GetProperty("url").GetString());
        // Passes when the password is missing or null, and fails only when a non-null value is
        // sent.
        Assert.False(setup.GetProperty("server").TryGetProperty("password", out var password) && password.ValueKind != JsonValueKind.Null);
        Assert.Equal("D:\\mt", setup.GetProperty("dataFolder").GetString());
    }

    [Theory]
    [InlineData("Admin", ClientValidStatus.Valid)]
    [InlineData("locked", ClientValidStatus.Locked)]
    [InlineData("nobody", ClientValidStatus.Invalid)]
    [InlineData("", ClientValidStatus.Invalid)]
    public async Task Checking_a_built_in_account_tells_valid_locked_or_invalid(string clientUsername, ClientValidStatus status)
    {
        // The locked account is created, locked with "secret" and saved again. "Admin" being valid
        // shows that the name lookup ignores case, since the administrator is named admin. An
        // empty name counts as invalid.
        await Resolve<IUserDatabase>().SaveAsync((await AddAccount("locked")).Lock("secret"), default);

        var answer = await Client().GetStringAsync($"/ui-api/setup/checkUser?clientUsername={clientUsername}");

        // The body is the enum's numeric value written as text.
        Assert.Equal(((int)status).ToString(), answer);
    }

    [Fact]
    public async Task Checking_a_Windows_account_that_can_not_be_validated_here_is_invalid()
    {
        await SetSetting("AuthenticationType", "\"Windows\"");

        // %5C decodes to a backslash, so the name is domain\alice. Even with
        // updateClientPassword=true the answer is Invalid.
        var answer = await Client().GetStringAsync("/ui-api/setup/checkUser?clientUsername=CONTOSO%5Calice&clientPassword=pw&updateClientPassword=true");

        Assert.Equal(((int)ClientValidStatus.Invalid).ToString(), answer);
    }

    [Fact]
    public async Task A_user_without_CreateSetup_may_neither_download_the_setup_nor_check_an_account()
    {
        await AddAccount("carol");
        var client = Client("carol", "secret");

        // Downloading the setup and checking an account are both refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/ui-api/setup", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync($"/ui-api/setup/checkUser?clientUsername={AdminName}")).StatusCode);
    }

    [Fact]
    public async Task The_setup_download_is_a_camel_case_attachment_that_forbids_overrides_and_names_this_server()
    {
        var response = await Client().PostAsync("/ui-api/setup", null);

        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition!.ToString());
        var text = await response.Content.ReadAsStringAsync();
        // Serializing the parsed body again removes whitespace, so the comparison ignores
        // formatting but not property order. The url is the test client's base address.
        Assert.Equal("{\"server\":{\"url\":\"http://localhost\"},\"_override\":\"forbid\"}",
            JsonSerializer.Serialize(JsonDocument.Parse(text).RootElement));
    }
}
