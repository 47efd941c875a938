/*
 * EF Core context over the SQL database, with tables for cached IP locations and client users.
 */
using Microsoft.EntityFrameworkCore;
using Model.ClientUserSection;
using Model.TuningSection;

namespace Model;

public class SqlContext(DbContextOptions<SqlContext> options) : DbContext(options)
{
    public DbSet<IPInfo> IPInfos { get; set; }
    public DbSet<ClientUser> ClientUsers { get; set; }
}
