using Microsoft.EntityFrameworkCore;

namespace GalbeLor.Example;

/// <summary>
/// The service's EF Core context; AddTelvenorBase binds it to "MSSQLConnection".
/// </summary>
public class ExampleDbContext : DbContext
{
    public ExampleDbContext(DbContextOptions<ExampleDbContext> options) : base(options)
    {
    }
}
