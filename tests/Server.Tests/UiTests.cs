/*
 * Tests the UI pipeline. UseUi should authenticate a routed request only when its named type is a
 * UiRequest that needs access, and otherwise pass the request on unauthenticated. NDJSON streaming
 * and the JSON output formatter are checked against the UI JSON options.
 */
using System.Text;
using System.Text.Json;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Testing;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Server.Tests;

/// <summary>
/// A UiRequest with no argument needs access, AnonymousPingRequest does not, and Item has no
/// attribute.
/// </summary>
[UiRequest] public record PingRequest;
[UiRequest(UiRequestAccess.Anonymous)] public record AnonymousPingRequest;
public record Item(string Name, int[] Values);

public class UiTests(WebApplicationFactory<Program> factory) : ServerTest(factory)
{
    [Theory]
    [InlineData("UiRequests", nameof(PingRequest), AdminPassword, true)]
    [InlineData("UiRequests", nameof(PingRequest), "wrong", false)]
    [InlineData("UiRequests", nameof(AnonymousPingRequest), AdminPassword, false)]
    [InlineData("UiRequests", nameof(Item), AdminPassword, false)]
    [InlineData("Home", nameof(PingRequest), AdminPassword, false)]
    public async Task Use_ui_authenticates_a_routed_request_whose_ui_request_type_requires_access_and_passes_every_request_on(
        string controller, string requestName, string password, bool authenticated)
    {
        // RequestTypeCache is built over this test assembly, so the middleware can find the
        // records above by their names.
        await using var scope = Scope.BeginLifetimeScope(b => b.RegisterInstance(new RequestTypeCache(typeof(UiTests).Assembly)));
        var services = new AutofacServiceProvider(scope);
        var context = new DefaultHttpContext { RequestServices = services };
        context.Request.RouteValues = new() { ["controller"] = controller, ["action"] = "Post", ["requestName"] = requestName };
        context.Request.Headers.Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{AdminName}:{password}"));
        bool? reached = null;
        var app = new ApplicationBuilder(services);
        // The last handler records the user's authentication state. Every row expects a bool,
        // never null, so each request must reach it, including the one with the wrong password.
        app.UseUi().Run(c => Task.FromResult(reached = c.User.Identity!.IsAuthenticated));

        await app.Build()(context);

        Assert.Equal(authenticated, reached);
    }

    [Fact]
    public async Task Each_item_is_written_as_one_unindented_json_document_and_a_newline()
    {
        var stream = new MemoryStream();

        await Items().WriteToNdJsonStreamAsync(stream);

        // Property names come out in camelCase, an empty array stays [], and each document ends
        // with \n.
        Assert.Equal("{\"name\":\"a\",\"values\":[1,2]}\n{\"name\":\"b\",\"values\":[]}\n", Encoding.UTF8.GetString(stream.ToArray()));

        static async IAsyncEnumerable<Item> Items()
        {
            yield return new("a", [1, 2]);
            // Task.Yield makes the second item arrive asynchronously.
            await Task.Yield();
            yield return new("b", []);
        }
    }

    [Fact]
    public async Task The_default_formatter_writes_with_the_ui_json_options()
    {
        var item = new Item("a", [1]);
        var body = new MemoryStream();
        var context = new DefaultHttpContext { Response = { Body = body } };

        await UiRequestJsonOutputFormatter.Default.WriteResponseBodyAsync(
            new OutputFormatterWriteContext(context, (s, e) => new StreamWriter(s, e), typeof(Item), item), Encoding.UTF8);

        // The expected text is the item serialized with UiRequestJsonOptions.Default.
        Assert.Equal(JsonSerializer.Serialize(item, UiRequestJsonOptions.Default), Encoding.UTF8.GetString(body.ToArray()));
    }
}
