using Microsoft.AspNetCore.Mvc;
using Substantive.AspNetCore.OData;

namespace LibraryService;

/// <summary>
/// ODATA CRUD on the authors
/// </summary>
[Route("odata/Authors")]
public class AuthorsController : ODataCrudControllerBase<Author, LibraryContext>
{
    /// <summary>
    /// Construct the controller
    /// </summary>
    /// <param name="dbContext">The library's database</param>
    public AuthorsController(LibraryContext dbContext) : base(dbContext)
    {
    }
}

/// <summary>
/// ODATA CRUD on the books
/// </summary>
[Route("odata/Books")]
public class BooksController : ODataCrudControllerBase<Book, LibraryContext>
{
    /// <summary>
    /// Construct the controller
    /// </summary>
    /// <param name="dbContext">The library's database</param>
    public BooksController(LibraryContext dbContext) : base(dbContext)
    {
    }
}
