using Microsoft.EntityFrameworkCore;
using Substantive.ComponentModel.Attributes;

namespace LibraryService;

/// <summary>
/// An author, with the books that name it
/// </summary>
public class Author
{
    /// <summary>
    /// The key, set when the author is created
    /// </summary>
    [ODataNotUpdate]
    public Guid Id { get; set; }

    /// <summary>
    /// The author's name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// When the author was created; PUT and PATCH keep the stored value
    /// </summary>
    [ODataNotUpdate]
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The author's books
    /// </summary>
    public ICollection<Book> Books { get; set; }
}

/// <summary>
/// A book by one author
/// </summary>
public class Book
{
    /// <summary>
    /// The key, set when the book is created
    /// </summary>
    [ODataNotUpdate]
    public Guid Id { get; set; }

    /// <summary>
    /// The book's title
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// The key of the book's author
    /// </summary>
    public Guid AuthorId { get; set; }

    /// <summary>
    /// The book's author
    /// </summary>
    public Author Author { get; set; }
}

/// <summary>
/// The library's database
/// </summary>
public class LibraryContext : DbContext
{
    /// <summary>
    /// Construct the context
    /// </summary>
    /// <param name="options">The options naming the database</param>
    public LibraryContext(DbContextOptions<LibraryContext> options) : base(options)
    {
    }

    /// <summary>
    /// The authors
    /// </summary>
    public DbSet<Author> Authors { get; set; }

    /// <summary>
    /// The books
    /// </summary>
    public DbSet<Book> Books { get; set; }
}
