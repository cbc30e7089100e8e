/*
 * An EF Core context for the SQLite file at the given path; PackageKeys is mapped by convention
 * because no model configuration is added here.
 */
using Microsoft.EntityFrameworkCore;
using Obrabex.Mobile.Mail.Storage.models;

namespace Obrabex.Mobile.Mail.Storage.keys
{
    /// <summary>
    /// The cached ESI package keys in a SQLite database.
    /// </summary>
    internal class KeyContext : DbContext
    {
        private readonly string _path;

        public KeyContext(string path)
        {
            _path = path;
        }

        public DbSet<PackageKey> PackageKeys { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
            => optionsBuilder.UseSqlite($"Data Source={_path}");
    }
}
