/*
 * Supplies EF Core design-time tooling with a context over a SQLite file in the temp directory,
 * built with the runtime options builder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace CalleLix.Infrastructure.Persistence;

public sealed class DesignTimeFactory : IDesignTimeDbContextFactory<PosDbContext>
{
    public PosDbContext CreateDbContext(string[] args) =>
        new(PosDbContextFactory.Options(Path.Combine(Path.GetTempPath(), "callelix-design.db")));
}
