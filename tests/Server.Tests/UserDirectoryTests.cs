/*
 * Tests the UserService methods that fill in Windows users from the directory and rename duplicate
 * usernames. Results are read back from the Users table as '|'-joined columns.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UserDirectoryTests(WebApplicationFactory<Program> factory) : ServerTest(factory)
{
    /// <summary>
    /// Alice's id is found by the directory, while carol's "S-1-5-21-0" below is not.
    /// </summary>
    private const string AliceSid = "S-1-5-21-1004336348-1177238915-682003330-1001", BobSid = "S-1-5-21-1004336348-1177238915-682003330-1002";

    /// <summary>
    /// Stores a "Windows" user whose key defaults to the username and whose source defaults to
    /// ActiveDirectory.
    /// </summary>
    private Task<ServerUser> Save(string username, string? key = null, UserSourceType source = UserSourceType.ActiveDirectory, bool isAdmin = false) =>
        Resolve<IUserDatabase>().SaveAsync(ServerUser.CreateNew("Windows", key ?? username, username, username, source: source) with { IsAdmin = isAdmin }, default);

    /// <summary>
    /// UserId 1 is skipped because it is the administrator each test starts with, since truncation
    /// restarts numbering. CONCAT_WS leaves out NULL columns, so a user without an e-mail shows
    /// three parts.
    /// </summary>
    private async Task<string> Names(string columns = "Username, FullUsername, DisplayName, Email") =>
        string.Join(", ", await Sql<string>($"SELECT CONCAT_WS('|', {columns}) FROM Users WHERE UserId > 1 ORDER BY UserId"));

    [Fact]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync_updates_the_directory_users_that_the_directory_finds()
    {
        ServerUser[] users = [await Save("alice"), await Save("bob", source: UserSourceType.MSSQL), await Save("carol")];

        await Users.UpdateUserDetailsFromActiveDirectoryAsync(users, default);

        // Only alice is updated. Bob has the MSSQL source and carol is not found, so both keep
        // their names.
        Assert.Equal(@"alice|CONTOSO\alice|Alice Archer|alice@contoso.test, bob|bob|bob, carol|carol|carol", await Names());
    }

    [Fact]
    public async Task UpdateNamesFromActiveDirectoryAsync_takes_name_and_email_of_the_security_id()
    {
        ServerUser[] users = [await Save("alice", AliceSid), await Save("carol", "S-1-5-21-0")];

        await Users.UpdateNamesFromActiveDirectoryAsync(users, default);

        // Looked up by security id, alice gets a display name and an e-mail, but her username and
        // FullUsername stay "alice".
        Assert.Equal("alice|alice|Alice Archer|alice@contoso.test, carol|carol|carol", await Names());
    }

    [Theory]
    [InlineData("Windows", @"CONTOSO\bob|bob|Bob Baker|bob@contoso.test")]
    [InlineData("ManicTime", "bob|bob|bob")]
    public async Task UpdateNameFromActiveDirectory_updates_only_under_Windows_authentication(string authentication, string expected)
    {
        await SetSetting("AuthenticationType", $"\"{authentication}\"");

        await Users.UpdateNameFromActiveDirectory(await Save("bob", BobSid), default);

        // Under Windows authentication the username gains the domain prefix and the other fields
        // are filled in. Under ManicTime nothing changes.
        Assert.Equal(expected, await Names());
    }

    [Fact]
    public async Task RenameDuplicateUsernamesAsync_appends_the_source_and_a_copy_number_but_spares_found_administrators_and_directory_users()
    {
        await Save("alice", "a1", UserSourceType.MSSQL, isAdmin: true);
        await Save("alice", "a2");
        await Save("dave", "d1", UserSourceType.MSSQL, isAdmin: true);
        await Save("dave", "d2", UserSourceType.MSSQL);
        await Save("dave_MSSQL", "d3", UserSourceType.MSSQL);
        await Save("Erin", "e1", UserSourceType.MSSQL);
        await Save("erin", "e2", UserSourceType.MSSQL);

        await Users.RenameDuplicateUsernamesAsync(default);

        // Both alice rows stay. Dave d1 becomes dave_AD, and d2 becomes dave_MSSQL_copy_0 because
        // d3 already holds dave_MSSQL. Erin and erin differ only in case and stay.
        Assert.Equal("alice, alice, dave_AD, dave_MSSQL_copy_0, dave_MSSQL, Erin, erin", await Names("Username"));
    }

    [Theory]
    [InlineData("ManicTime", "Alice, alice_old, ALICE_old1")]
    [InlineData("Windows", "Alice_old, alice, ALICE_old1")]
    public async Task RenameDuplicateUsernames_keeps_one_user_of_each_name_in_any_case_and_appends_old_to_the_others(string authentication, string expected)
    {
        await SetSetting("AuthenticationType", $"\"{authentication}\"");
        await Save("Alice", "a1");
        await Save("alice", AliceSid);
        await Save("ALICE", "a3");

        // The three names match without regard to case. Under ManicTime the first kept is Alice,
        // and under Windows it is the user keyed by the security id. The others get _old and then
        // _old1.
        await Users.RenameDuplicateUsernames(default);

        Assert.Equal(expected, await Names("Username"));
    }
}
