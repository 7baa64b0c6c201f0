/*
 * Exercises UserService: finding or creating users from directory and built-in sources under the
 * licence limit, concurrent creation, locking, password resets, e-mail changes, mail errors,
 * primary teams and deactivation. Most tests call the service, then read the row back with Stored
 * or Admin, so they check both the returned value and what reached the database. Account builds a
 * built-in ManicTimeUser with fixed token and cookie values. Source is a stub directory user whose
 * Meanwhile hook runs while the service waits for user details, which is how the concurrency test
 * makes two requests for one user overlap.
 */
using Autofac;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Auth;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UserServiceTests(WebApplicationFactory<Program> factory) : ServerTest(factory)
{
    /// <summary>
    /// Looks the name up through the resolved IWindowsUserFinder. The ! means every caller expects
    /// the name to be found.
    /// </summary>
    private IUserSource Directory(string name) => Resolve<IWindowsUserFinder>().Find(name)!;

    private Task<ServerUser?> Stored(int userId) => Resolve<IUserDatabase>().FindByUserIdAsync(userId);

    private ManicTimeUser Account(string name, string? password = null, string? lockSecret = null, string? resetSecret = null, DateTime? resetDate = null)
    {
        // Token and cookie are always 'tok en' and 'coo kie'. The unlock test expects exactly
        // these values, encrypted, on the stored user.
        var user = (ManicTimeUser)Users.CreateUserSource(name, name, password, "tok en", "coo kie", lockSecret, resetSecret);
        // The reset date is set after creation, since CreateUserSource is not given one.
        user.PasswordResetDate = resetDate;
        return user;
    }

    /// <summary>
    /// Checks the plain password against the stored hash with the server's own PasswordHasher.
    /// </summary>
    private bool HasPassword(ServerUser user, string password) => Resolve<PasswordHasher>().VerifyPassword(password, user.Password);

    /// <summary>
    /// Reads the server's global Com_update counter, which is the second column of the status row.
    /// Two equal readings mean no UPDATE statement ran in between.
    /// </summary>
    private async Task<string> UpdateStatements() => (await Sql<(string, string)>("SHOW GLOBAL STATUS LIKE 'Com_update'")).Single().Item2;

    /// <summary>
    /// A directory user; Meanwhile runs while the server asks for the user's details, as a second
    /// request for the same user would.
    /// </summary>
    private record Source(string Username, LeaveSettings? LeaveSettings = null, Func<Task>? Meanwhile = null) : IUserSource
    {
        /// <summary>
        /// Poses as a Windows directory user keyed by its user name.
        /// </summary>
        public string UserType => "Windows";
        public string UserKey => Username;

        public async Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Meanwhile finishes before any details are returned, so a nested request for the same
            // user can complete first. The stub then returns null details.
            await (Meanwhile?.Invoke() ?? Task.CompletedTask);
            return null;
        }
    }

    [Fact]
    public async Task GetOrCreateUserAsync_creates_a_user_once_then_returns_the_stored_one_with_its_new_name()
    {
        await SaveTrial();
        var created = await Users.GetOrCreateUserAsync(Directory("alice"), default);
        var again = await Users.GetOrCreateUserAsync(new WindowsUser(created.ServerUser!.UserKey, "CONTOSO\\alice2"), default);

        // The second lookup uses the stored key with a new user name. It creates no user and
        // updates the stored Username.
        Assert.Equal((true, "Alice Archer", false, created.ServerUser.UserId), (created.IsNew, created.ServerUser.DisplayName, again.IsNew, again.ServerUser!.UserId));
        Assert.Equal("CONTOSO\\alice2", (await Stored(created.ServerUser.UserId))!.Username);
    }

    [Fact]
    public async Task GetOrCreateUserAsync_never_creates_a_built_in_account()
    {
        // A built-in account source is never created on this path. The call throws, and the Users
        // table keeps only its initial row.
        await Assert.ThrowsAsync<UserNotFoundException>(() => Users.GetOrCreateUserAsync(Account("new@x.test"), default));
        Assert.Single(await Sql<int>("SELECT UserId FROM Users"));
    }

    [Fact]
    public async Task GetOrCreateUsersAsync_returns_the_user_of_each_source()
    {
        await SaveTrial();
        var users = await Users.GetOrCreateUsersAsync([Directory("alice"), Directory("bob")], default);

        Assert.Equal(new[] { "Alice Archer", "Bob Baker" }, await Sql<string>("SELECT DisplayName FROM Users WHERE UserId > 1"));
        // The new users get the ids that follow the initial administrator's, in source order.
        Assert.Equal(new[] { 2, 3 }, users.Select(user => user.UserId));
    }

    [Fact]
    public async Task A_trial_allows_five_active_users_and_archived_ones_are_not_counted()
    {
        await SaveTrial();
        foreach (var name in new[] { "u1", "u2", "u3", "u4" })
            await AddAccount(name);
        // Archiving one account leaves the administrator and three accounts active, four in all.
        // alice becomes the fifth active user, and bob, over the five-user trial limit, is stored
        // archived.
        await Execute("UPDATE Users SET Archived = TRUE WHERE UserId = 5");

        var fifth = await Users.GetOrCreateUserAsync(Directory("alice"), default);
        var sixth = await Users.GetOrCreateUserAsync(Directory("bob"), default);

        Assert.Equal((false, true), (fifth.ServerUser!.Archived, sixth.ServerUser!.Archived));
    }

    [Fact]
    public async Task GetOrCreateAsync_creates_below_the_limit_and_GetAsync_finds_the_user_by_type_and_key()
    {
        await SaveTrial();
        var created = await Users.GetOrCreateAsync(Directory("bob"), default);
        var again = await Users.GetOrCreateAsync(Directory("bob"), default);

        Assert.Equal((true, false, created.ServerUser!.UserId), (created.IsNew, again.IsNew, again.ServerUser!.UserId));
        // GetAsync finds the same user again by source type and key.
        Assert.Equal(created.ServerUser.UserId, (await Users.GetAsync(Directory("bob"), default))!.UserId);
    }

    [Fact]
    public async Task Two_requests_creating_the_same_user_at_once_leave_one_stored_user()
    {
        await SaveTrial();
        GetOrCreateUserResult? first = null;
        // Meanwhile runs a complete GetOrCreateAsync for dave before the outer call stores
        // anything. The inner call creates the user, so the outer call must find it and report
        // IsNew false.
        var late = await Users.GetOrCreateAsync(new Source("dave", Meanwhile: async () => first = await Users.GetOrCreateAsync(new Source("dave"), default)), default);

        Assert.Equal((true, false, first!.ServerUser!.UserId), (first.IsNew, late.IsNew, late.ServerUser!.UserId));
        Assert.Equal(first.ServerUser.UserId, (await Users.GetAsync(new Source("dave"), default))!.UserId);

        // A separate lifetime scope stands in for a second request with its own UserService.
        using var otherRequest = Factory.Services.GetRequiredService<ILifetimeScope>().BeginLifetimeScope();
        Task<GetOrCreateUserResult>? other = null;
        // The second request starts inside Meanwhile but is awaited for at most a second through
        // WhenAny, so both can still be in flight. Both must end with the same UserId.
        var erin = await Users.GetOrCreateUserAsync(new Source("erin", Meanwhile: () => Task.WhenAny(
            other = otherRequest.Resolve<UserService>().GetOrCreateUserAsync(new Source("erin"), default), Task.Delay(1000))), default);

        Assert.Equal(erin.ServerUser!.UserId, (await other!).ServerUser!.UserId);
    }

    [Fact]
    public async Task GetOrCreateAsync_without_a_licence_refuses_a_new_user_but_returns_a_stored_one()
    {
        var refused = await Users.GetOrCreateAsync(Directory("bob"), default);
        // The administrator already exists, so it is returned even without a licence.
        var admin = await Users.GetOrCreateAsync(Account(AdminName), default);

        // Without a licence a new user is refused with no ServerUser and this exact reason, and
        // nothing is stored.
        Assert.Equal((null, "User license limit reached."), (refused.ServerUser, refused.FailReason));
        Assert.Equal(new[] { admin.ServerUser!.UserId }, await Sql<int>("SELECT UserId FROM Users"));
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task CreateUserAsync_stores_a_built_in_account_archived_over_the_limit(bool trial, bool archived)
    {
        if (trial)
            await SaveTrial();

        // Without a trial the new account is over the limit, so it is stored archived rather than
        // refused. The mixed-case e-mail becomes the lower-cased key.
        var user = await Users.CreateUserAsync(Account("Dan@X.test", lockSecret: "lock"), default);

        var stored = (await Stored(user.UserId))!;
        Assert.Equal(("ManicTime", "dan@x.test", archived), (stored.UserType, stored.UserKey, stored.Archived));
    }

    [Fact]
    public async Task A_signed_up_account_is_unlocked_with_its_lock_secret()
    {
        await Users.CreateUserAsync(Account("dan@x.test", lockSecret: "lk-vera-3"), default);

        var wrong = await Users.UnlockUserAsync(Account("dan@x.test", "dan-password", "other"), default);
        var unlocked = await Users.UnlockUserAsync(Account("dan@x.test", "dan-password", "lk-vera-3"), default);

        // A lock secret that does not match gives null, and the right secret then sets the given
        // password.
        Assert.Null(wrong);
        Assert.True(HasPassword(unlocked!, "dan-password"));
    }

    [Theory]
    [InlineData("dan@x.test", null)]
    [InlineData("no e-mail", "lock")]
    public async Task CreateUserAsync_refuses_a_built_in_account_without_lock_secret_or_valid_email(string name, string? lockSecret) =>
        await Assert.ThrowsAsync<ArgumentException>(() => Users.CreateUserAsync(Account(name, lockSecret: lockSecret), default));

    [Fact]
    public async Task CreateUserAsync_for_a_source_makes_the_first_user_administrator_joins_auto_join_teams_and_stores_given_leave()
    {
        // Emptying Users makes the next created user the first. Teams 1 and 3 are inserted with
        // TRUE and team 2 with FALSE, and only 1 and 3 are expected as joined.
        await Execute("TRUNCATE TABLE Users; INSERT INTO Teams VALUES (1, TRUE), (2, FALSE), (3, TRUE)");
        var leave = new LeaveSettings(new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), 25);

        var user = await Users.CreateUserAsync(new Source("Carl", leave), default);
        var second = await Users.CreateUserAsync(new Source("dora"), default);

        // Only the first user created into an empty table becomes administrator.
        Assert.Equal((true, false), ((await Stored(user.UserId))!.IsAdmin, (await Stored(second.UserId))!.IsAdmin));
        Assert.Equal(new[] { 1, 3 }, await Sql<int>("SELECT TeamId FROM UserTeams WHERE UserId = @UserId ORDER BY TeamId", new { user.UserId }));
        // The given leave settings become one AnnualLeaves row for the first user only, because
        // the second source has none.
        Assert.Equal((user.UserId, leave.YearStart, leave.YearEnd, 25m),
            (await Sql<(int, DateTime, DateTime, decimal)>("SELECT UserId, YearStart, YearEnd, AnnualLeaveDays FROM AnnualLeaves")).Single());
    }

    [Fact]
    public async Task LockUserAsync_stores_the_secret_encrypted_and_UnlockUserAsync_needs_the_same_secret()
    {
        await Users.LockUserAsync(Account(AdminName, lockSecret: "lock"), default);
        var locked = await Admin();
        var wrong = await Users.UnlockUserAsync(Account(AdminName, "new-password", "other"), default);
        // After a wrong secret the right one still unlocks. It clears the lock secret and stores
        // the new password and the account's token and cookie, encrypted.
        await Users.UnlockUserAsync(Account(AdminName, "new-password", "lock"), default);

        var unlocked = await Admin();
        Assert.Equal("lock", locked.LockSecret!.Decrypt());
        Assert.Null(wrong);
        Assert.Null(unlocked.LockSecret);
        Assert.True(HasPassword(unlocked, "new-password"));
        Assert.Equal(("tok en", "coo kie"), (unlocked.Token!.Decrypt(), unlocked.CookieSecret!.Decrypt()));
    }

    [Fact]
    public async Task LockUserAsync_and_UnlockUserAsync_for_a_user_source_switch_Enabled()
    {
        var alice = Directory("alice");
        var id = (await Users.GetOrCreateUserAsync(alice, default)).ServerUser!.UserId;

        // For a directory user, locking and unlocking switch Enabled. Locking a user that was
        // never stored throws.
        await Users.LockUserAsync(alice, default);
        var locked = await Stored(id);
        await Users.UnlockUserAsync(alice, default);

        Assert.False(locked!.Enabled);
        Assert.True((await Stored(id))!.Enabled);
        await Assert.ThrowsAsync<UserNotFoundException>(() => Users.LockUserAsync(Directory("bob"), default));
    }

    [Fact]
    public async Task ForgetPasswordAsync_stores_the_secret_hash_and_ResetPasswordAsync_with_that_secret_sets_the_password()
    {
        var date = new DateTime(2026, 8, 1);

        await Users.ForgetPasswordAsync(Account(AdminName, resetSecret: "reset", resetDate: date), default);
        var pending = await Admin();
        var wrong = await Users.ResetPasswordAsync(Account(AdminName, "new-password", resetSecret: "other"), default);
        await Users.ResetPasswordAsync(Account(AdminName, "new-password", resetSecret: "reset"), default);

        var reset = await Admin();
        // Only the hash of the reset secret is stored, together with the given date.
        Assert.Equal((SecretHasher.Hash("reset"), date), (pending.PasswordResetSecret, pending.PasswordResetDate));
        Assert.Null(wrong);
        Assert.True(HasPassword(reset, "new-password"));
        // The stored token and cookie stay 'token' and 'cookie' rather than the account's spaced
        // values, and the reset secret is cleared.
        Assert.Equal(("token", "cookie", null), (reset.Token, reset.CookieSecret, reset.PasswordResetSecret));
    }

    [Fact]
    public async Task ForgetPasswordAsync_refuses_a_locked_account()
    {
        // Any non-null lock secret makes the account locked.
        await Execute("UPDATE Users SET LockSecret = 'lock'");

        // A locked account gets null and no reset secret is stored.
        Assert.Null(await Users.ForgetPasswordAsync(Account(AdminName, resetSecret: "reset", resetDate: DateTime.UtcNow), default));
        Assert.Null((await Admin()).PasswordResetSecret);
    }

    [Fact]
    public async Task ResetPasswordHardAsync_sets_the_password_without_a_secret()
    {
        await Users.ResetPasswordHardAsync(Account(AdminName, "new-password"), default);

        Assert.True(HasPassword(await Admin(), "new-password"));
    }

    [Fact]
    public async Task RemoveAllExpiredPasswordResetsAsync_clears_resets_older_than_a_day_and_keeps_newer_ones()
    {
        foreach (var name in new[] { "old", "new", "undated" })
            await AddAccount(name);
        // 'old' gets a date 30 hours back and 'new' 1 hour back. 'undated' matches no CASE branch,
        // so its interval and date are NULL. Only 'new', inside one day, keeps its secret, so an
        // undated reset is cleared as well.
        await Execute("UPDATE Users SET PasswordResetSecret = 'x', PasswordResetDate = UTC_TIMESTAMP() - INTERVAL CASE Username" +
            " WHEN 'old' THEN 30 WHEN 'new' THEN 1 END HOUR WHERE UserId > 1");

        await Users.RemoveAllExpiredPasswordResetsAsync(default);

        Assert.Equal(new[] { "new" }, await Sql<string>("SELECT Username FROM Users WHERE PasswordResetSecret IS NOT NULL"));
    }

    [Theory]
    [InlineData("ManicTime", "a@y.test", "admin")]
    [InlineData("Windows", "admin", "a@y.test")]
    public async Task ChangeUserEmailAsync_gives_a_built_in_account_the_email_as_user_name_and_key_and_others_as_email(string userType, string username, string email)
    {
        // Changes the administrator's type to the given one.
        await Execute("UPDATE Users SET UserType = @userType", new { userType });

        await Users.ChangeUserEmailAsync(1, "a@y.test", default);

        var stored = (await Stored(1))!;
        // For a ManicTime account the e-mail replaces Username and UserKey and Email stays
        // 'admin'. For a Windows account only Email changes.
        Assert.Equal((username, username, email), (stored.Username, stored.UserKey, stored.Email));
        // An unknown user id throws NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => Users.ChangeUserEmailAsync(99, "x@y.test", default));
    }

    [Theory]
    [InlineData("ManicTime", "lock", true)]
    [InlineData("ManicTime", null, false)]
    [InlineData("Windows", "lock", false)]
    public async Task SetMailErrorAsync_stores_the_error_only_for_a_built_in_account_holding_a_lock_secret(string userType, string? lockSecret, bool stored)
    {
        await Execute("UPDATE Users SET UserType = @userType, LockSecret = @lockSecret", new { userType, lockSecret });

        var error = await Record.ExceptionAsync(() => Users.SetMailErrorAsync(1, "bounced", default));

        // Success throws nothing. Any other combination throws InvalidOperationException and
        // leaves MailError empty.
        Assert.Equal(stored ? null : typeof(InvalidOperationException), error?.GetType());
        Assert.Equal(stored ? "bounced" : null, (await Stored(1))!.MailError);
    }

    [Fact]
    public async Task SetPrimaryTeamAsync_stores_a_new_team_writes_nothing_when_unchanged_and_throws_for_an_unknown_id()
    {
        var set = await Users.SetPrimaryTeamAsync(1, 3);
        // The counter is read after the first change and before the repeat, so only the repeat is
        // measured.
        var updates = await UpdateStatements();
        var same = await Users.SetPrimaryTeamAsync(1, 3);

        // The unchanged second call runs no UPDATE, so the counter is equal.
        Assert.Equal(updates, await UpdateStatements());
        Assert.Equal((3, 3, 3), (set.PrimaryTeamId, same.PrimaryTeamId, (await Admin()).PrimaryTeamId));
        // An unknown user id throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetPrimaryTeamAsync(99, 3));
    }

    [Fact]
    public async Task DeactivateUserAsync_archives_the_stored_user_and_returns_null_for_an_unknown_one()
    {
        var kim = await AddAccount("kim");

        await Users.DeactivateUserAsync(kim, default);

        Assert.True((await Stored(kim.UserId))!.Archived);
        // A copy with an unknown key matches no stored user and gives null.
        Assert.Null(await Users.DeactivateUserAsync(kim with { UserKey = "nobody" }, default));
    }

    [Theory]
    [InlineData(false, false, false)]
    [InlineData(true, false, true)]
    [InlineData(false, true, true)]
    public async Task DeactivateAsync_deactivates_an_administrator_unless_no_other_active_one_remains(bool archived, bool deleted, bool refused)
    {
        // lee is a second administrator. If lee is archived or deleted, the initial administrator
        // is the only active one and must stay active.
        await Resolve<IUserDatabase>().SaveAsync(await AddAccount("lee", isAdmin: true) with { Archived = archived, Deleted = deleted }, default);
        var admin = await Admin();

        var error = await Record.ExceptionAsync(() => Users.DeactivateAsync(admin, default));

        Assert.Equal(refused, error is InvalidOperationException);
        Assert.Equal(!refused, (await Admin()).Archived);
    }
}
