/*
 * Hosts the library controllers: an ODATA model of Authors and Books under the odata route,
 * LibraryContext on SQLite from the Library connection string, and the schema created before the
 * app serves requests.
 */
using LibraryService;
using Microsoft.AspNetCore.OData;
using Microsoft.EntityFrameworkCore;
using Microsoft.OData.ModelBuilder;

var builder = WebApplication.CreateBuilder(args);

var modelBuilder = new ODataConventionModelBuilder();
modelBuilder.EntitySet<Author>("Authors");
modelBuilder.EntitySet<Book>("Books");

builder.Services.AddDbContext<LibraryContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("Library")));
builder.Services.AddControllers().AddOData(options => options
    .Select().Filter().Expand().OrderBy().Count().SetMaxTop(100)
    .AddRouteComponents("odata", modelBuilder.GetEdmModel()));

var app = builder.Build();
// AddDbContext registers the context as scoped, so it is resolved inside a scope that disposes it
// afterwards.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<LibraryContext>().Database.EnsureCreated();
}
app.MapControllers();
app.Run();
