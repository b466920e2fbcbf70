/*
 * Opens a SQLite database named by a settable static connection string, so every context created
 * later uses whatever file was last set.
 */
using Microsoft.EntityFrameworkCore;

namespace DatabaseService
{
    public class EfDbContext : DbContext
    {
        public static string ConnectionString = "Data Source=TemperatureMonitor.db";

        public DbSet<Product> Products { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite(ConnectionString);
        }
    }
}
