/*
 * Checks which operations the server lets one user perform on another, asking the user service and
 * asserting the exact sets or single memberships. Each test builds its own accounts, licence and
 * settings through the shared test base before the call. Expected arrays are compared after
 * Order(), which sorts the enum operations by their underlying value, so the arrays must list them
 * in that order.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;
using static Oblatix.ManicTime.Shared.Users.ServerUserOperation;

namespace Server.Tests;

public class UserOperationsTests(WebApplicationFactory<Program> factory) : ServerTest(factory)
{
    [Fact]
    public async Task GetAllowedOperationsAsync_gives_what_the_current_user_may_do_with_each_user()
    {
        var admin = await Admin();
        var carol = await AddAccount("carol");

        var operations = await Users.GetAllowedOperationsAsync([admin, carol], admin.Id);

        // An administrator acting on their own account gets only Edit and ChangePassword, so
        // Delete, Deactivate and ApproveLeaveRequest never appear for oneself, while the same
        // administrator gets all five on another account.
        Assert.Equal([Edit, ChangePassword], operations[admin.Id].Order());
        Assert.Equal([Edit, Delete, Deactivate, ChangePassword, ApproveLeaveRequest], operations[carol.Id].Order());
    }

    /// <summary>
    /// The theory runs once with only the initial administrator and once after adding a second
    /// administrator. Delete and Deactivate on carol are expected exactly in the second case.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task The_last_administrator_may_be_neither_deleted_nor_deactivated(bool secondAdministrator)
    {
        var carol = await AddAccount("carol");
        if (secondAdministrator)
            await AddAccount("dave", isAdmin: true);

        var operations = await Resolve<IUserService>().GetAllowedOperationsAsync(await Admin(), carol.Id);

        Assert.Equal(secondAdministrator, operations.Contains(Delete));
        Assert.Equal(secondAdministrator, operations.Contains(Deactivate));
    }

    [Fact]
    public async Task CheckAllowedOperationsAsync_allows_activating_an_archived_user_only_below_the_licence_limit()
    {
        var carol = await Resolve<IUserDatabase>().SaveAsync((await AddAccount("carol")).Archive(), default);

        // Without a saved trial the archived user cannot be activated. After SaveTrial the same
        // check with the same arguments passes, so the result depends on the licence present at
        // the time of the call.
        Assert.False(await Users.CheckAllowedOperationsAsync(carol, 1, Activate));
        await SaveTrial();
        Assert.True(await Users.CheckAllowedOperationsAsync(carol, 1, Activate));
    }

    /// <summary>
    /// Only a ManicTime-type user under ManicTime authentication may have its password changed. A
    /// mismatch on either the authentication or the user type removes ChangePassword.
    /// </summary>
    [Theory]
    [InlineData("ManicTime", "ManicTime", true)]
    [InlineData("Windows", "ManicTime", false)]
    [InlineData("ManicTime", "Windows", false)]
    public async Task GetUsersOperationsAsync_allows_changing_passwords_of_built_in_accounts_under_built_in_authentication(
        string authentication, string userType, bool allowed)
    {
        await SetSetting("AuthenticationType", $"\"{authentication}\"");
        // The user is stored directly with the given type, so the service does not decide the type
        // itself.
        var erin = await Resolve<IUserDatabase>().SaveAsync(ServerUser.CreateNew(userType, "erin", "erin", "erin"), default);

        var operations = await Users.GetUsersOperationsAsync(1, [erin], default);

        Assert.Equal(allowed, operations[erin.UserId].Contains(ChangePassword));
    }

    [Fact]
    public async Task CanCurrentUserApproveLeaveRequestAsync_refuses_the_users_own_leave()
    {
        var carol = await AddAccount("carol");

        // User 1 may approve carol's leave, but the same check with carol's own id as the current
        // user is refused.
        Assert.True(await Users.CanCurrentUserApproveLeaveRequestAsync(1, carol, ApproveLeaveRequest, default));
        Assert.False(await Users.CanCurrentUserApproveLeaveRequestAsync(carol.Id, carol, ApproveLeaveRequest, default));
    }
}
