using Microsoft.EntityFrameworkCore;
using Obrabex.Mobile.Mail.Storage.models;

namespace Obrabex.Mobile.Mail.Storage
{
    /// <summary>
    /// The folder tree of one mailbox in a SQLite database; a sub folder points at its parent through the column DBOFolderId.
    /// </summary>
    internal class FolderContext : DbContext
    {
        private readonly string _path;

        public FolderContext(string path)
        {
            _path = path;
        }

        public DbSet<DBOFolder> Folders { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
            => optionsBuilder.UseSqlite($"Data Source={_path}");

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<DBOFolder>().HasMany(f => f.SubFolders).WithOne().HasForeignKey("DBOFolderId").OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<QueryResult>().HasNoKey().ToView(null);
        }
    }
}
