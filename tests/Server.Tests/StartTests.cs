/*
 * Checks sign-in with Basic authentication and the licence endpoint's permission handling,
 * starting from the administrator that ServerTest creates.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Server.Tests;

public class StartTests(WebApplicationFactory<Program> factory) : ServerTest(factory)
{
    [Fact]
    public async Task The_first_administrator_signs_in_and_reads_the_empty_licence()
    {
        var response = await Client().GetAsync("/ui-api/license");

        // With no licence stored, the answer is 204 with an empty body.
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal("", await response.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("wrong")]
    public async Task Without_the_right_password_the_request_is_refused(string? password)
    {
        // A null password sends no Authorization header at all, and "wrong" sends the
        // administrator's name with a bad password. Both give 401.
        var client = password is null ? Factory.CreateClient() : Client(password: password);

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/ui-api/license")).StatusCode);
    }

    [Fact]
    public async Task An_account_whose_email_changed_with_capitals_is_found_and_signs_in_lower_cased()
    {
        var lena = await AddAccount("lena");
        // After the change, both the lookup and the sign-in use the lower-cased e-mail, with the
        // password from AddAccount.
        await Users.ChangeUserEmailAsync(lena.Id, "Lena.Fischer@Harbor.example", default);

        Assert.Equal(lena.Id, (await Users.GetAsync(Users.CreateUserSource("lena.fischer@harbor.example"), default))?.Id);
        Assert.Equal(HttpStatusCode.NoContent, (await Client("lena.fischer@harbor.example", "secret").GetAsync("/ui-api/license")).StatusCode);
    }

    [Fact]
    public async Task A_user_who_is_not_an_administrator_may_not_post_a_licence()
    {
        await AddAccount("carol");

        var response = await Client("carol", "secret").PostAsync("/ui-api/license", JsonContent.Create(new { licenseType = "trial" }));

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        // The licence still reads empty, so the refused post stored nothing.
        Assert.Equal("", await Client().GetStringAsync("/ui-api/license"));
    }
}
