/*
 * Exercises the ODATA controller base over HTTP through the example's Authors and Books
 * controllers. LibraryServiceFactory points the service at a new SQLite file and deletes that file
 * when it is disposed. As a class fixture it is shared by every test here, so all of them write to
 * one database. Each test therefore creates its own rows and finds them by their new keys or a
 * fresh name. CreateAsync and GetJsonAsync send a request, assert the expected status and return
 * the parsed JSON body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// The example service on a temporary SQLite file of its own
/// </summary>
public sealed class LibraryServiceFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// A fresh Guid in the file name keeps each factory's database apart from any other run's.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetTempPath(), $"library-{Guid.NewGuid()}.db");

    /// <inheritdoc />
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Overrides the Library connection string the service reads at startup; with pooling off,
        // Microsoft.Data.Sqlite closes each connection on dispose, so no idle connection keeps the
        // file open for the delete below.
        builder.UseSetting("ConnectionStrings:Library", $"Data Source={this.path};Pooling=False");
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Runs after the host is disposed, so the service has stopped before its database file is
        // removed.
        File.Delete(this.path);
    }
}

/// <summary>
/// Each job of the ODATA controller base, called over HTTP through the example's controllers
/// </summary>
public class ControllerJobTests : IClassFixture<LibraryServiceFactory>
{
    /// <summary>
    /// Created defaults to the current time, so this fixed past date differs from any stored
    /// Created and shows whether a request changed it.
    /// </summary>
    private static readonly DateTimeOffset OtherDate = DateTimeOffset.UnixEpoch;
    private readonly HttpClient client;

    /// <summary>
    /// Construct the tests on the class's service
    /// </summary>
    public ControllerJobTests(LibraryServiceFactory factory)
    {
        this.client = factory.CreateClient();
    }

    [Fact]
    public async Task ListFiltersAndExpandsOneLevelOnly()
    {
        // A unique name lets the filter below match only this test's author, although other tests
        // share the database.
        var name = Guid.NewGuid().ToString();
        var author = await this.CreateAsync("Authors", new { Name = name });
        await this.CreateAsync("Books", new { Title = "First", AuthorId = Id(author) });
        await this.CreateAsync("Authors", new { Name = "Someone else" });

        var list = await this.GetJsonAsync($"odata/Authors?$filter=Name eq '{name}'&$expand=Books");
        var found = Assert.Single(list.GetProperty("value").EnumerateArray());
        Assert.Equal(Id(author), Id(found));
        Assert.Equal("First", Assert.Single(found.GetProperty("Books").EnumerateArray()).GetProperty("Title").GetString());

        // Expands Books and then each book's Author; the test expects the service to refuse this
        // second level with 400.
        var twoLevels = await this.client.GetAsync("odata/Authors?$expand=Books($expand=Author)");
        Assert.Equal(HttpStatusCode.BadRequest, twoLevels.StatusCode);
    }

    [Fact]
    public async Task GetByKeyFindsTheEntityOrAnswersNotFound()
    {
        var author = await this.CreateAsync("Authors", new { Name = "Ann" });

        var found = await this.GetJsonAsync($"odata/Authors/{Id(author)}");
        Assert.Equal("Ann", found.GetProperty("Name").GetString());

        // A new Guid names no stored author, so the lookup has to answer 404.
        var missing = await this.client.GetAsync($"odata/Authors/{Guid.NewGuid()}");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task CreateStoresTheEntity()
    {
        var author = await this.CreateAsync("Authors", new { Name = "Ann" });
        var book = await this.CreateAsync("Books", new { Title = "First", AuthorId = Id(author) });

        var found = await this.GetJsonAsync($"odata/Books/{Id(book)}");
        Assert.Equal("First", found.GetProperty("Title").GetString());
        Assert.Equal(Id(author), found.GetProperty("AuthorId").GetString());
    }

    [Fact]
    public async Task PutReplacesUnmarkedPropertiesAndKeepsMarkedOnes()
    {
        var author = await this.CreateAsync("Authors", new { Name = "Ann" });
        // Besides Name, the body tries to change Id and Created, both marked ODataNotUpdate.
        var request = new HttpRequestMessage(HttpMethod.Put, $"odata/Authors/{Id(author)}")
        {
            Content = Json(new { Id = Guid.NewGuid(), Name = "Bob", Created = OtherDate }),
        };
        // Asks for the updated entity in the response, which is why 200 rather than 204 is
        // expected.
        request.Headers.Add("Prefer", "return=representation");

        var response = await this.client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var stored = await this.GetJsonAsync($"odata/Authors/{Id(author)}");
        Assert.Equal("Bob", stored.GetProperty("Name").GetString());
        Assert.Equal(Created(author), Created(stored));

        // PUT on a missing key answers 404 instead of creating the entity.
        var missing = await this.client.PutAsync($"odata/Authors/{Guid.NewGuid()}", Json(new { Name = "Bob" }));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task PatchChangesOnlySentUnmarkedProperties()
    {
        var author = await this.CreateAsync("Authors", new { Name = "Ann" });
        var book = await this.CreateAsync("Books", new { Title = "First", AuthorId = Id(author) });

        // Without a Prefer header the PATCH answers 204; the sent Id is marked, so the book is
        // still found under its old key below.
        var response = await this.client.PatchAsync($"odata/Books/{Id(book)}", Json(new { Id = Guid.NewGuid(), Title = "Second" }));
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        var stored = await this.GetJsonAsync($"odata/Books/{Id(book)}");
        Assert.Equal("Second", stored.GetProperty("Title").GetString());
        // AuthorId was not sent, so it keeps its stored value.
        Assert.Equal(Id(author), stored.GetProperty("AuthorId").GetString());

        // Only the stored Created is checked here, not the response status.
        await this.client.PatchAsync($"odata/Authors/{Id(author)}", Json(new { Created = OtherDate }));
        Assert.Equal(Created(author), Created(await this.GetJsonAsync($"odata/Authors/{Id(author)}")));

        var missing = await this.client.PatchAsync($"odata/Books/{Guid.NewGuid()}", Json(new { Title = "Third" }));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task DeleteRemovesTheEntity()
    {
        var author = await this.CreateAsync("Authors", new { Name = "Ann" });

        var response = await this.client.DeleteAsync($"odata/Authors/{Id(author)}");
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await this.client.GetAsync($"odata/Authors/{Id(author)}")).StatusCode);
        // A second delete of the same key finds nothing and answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await this.client.DeleteAsync($"odata/Authors/{Id(author)}")).StatusCode);
    }

    // The service's model names properties as the CLR does, so bodies keep PascalCase names.
    private static JsonContent Json(object body) => JsonContent.Create(body, options: JsonSerializerOptions.Default);

    private static string Id(JsonElement entity) => entity.GetProperty("Id").GetString();

    private static DateTimeOffset Created(JsonElement entity) => entity.GetProperty("Created").GetDateTimeOffset();

    private async Task<JsonElement> CreateAsync(string entitySet, object body)
    {
        var response = await this.client.PostAsync($"odata/{entitySet}", Json(body));
        // POST answers 201 with the stored entity, whose Id the tests then use as its key.
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private async Task<JsonElement> GetJsonAsync(string uri)
    {
        var response = await this.client.GetAsync(uri);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
