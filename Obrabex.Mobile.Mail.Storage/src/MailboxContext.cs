/*
 * An EF Core context bound to the SQLite file at the path given to the constructor; the connection
 * is set up in OnConfiguring rather than through injected options.
 */
using Microsoft.EntityFrameworkCore;
using Obrabex.Mobile.Mail.Storage.models;

namespace Obrabex.Mobile.Mail.Storage
{
    /// <summary>
    /// The messages of one mailbox folder (with their attachments and recipients) in a SQLite database.
    /// </summary>
    internal class MailboxContext : DbContext
    {
        private readonly string _path;

        public MailboxContext(string path)
        {
            _path = path;
        }

        public DbSet<DBOMailMessage> Messages { get; set; }

        public DbSet<DBOAttachment> Attachments { get; set; }

        public DbSet<DBOMailRecipient> Recipients { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
            => optionsBuilder.UseSqlite($"Data Source={_path}");

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Deleting a message also deletes its attachments and recipients through the cascade
            // on MessageId.
            modelBuilder.Entity<DBOMailMessage>().HasMany(m => m.Attachments).WithOne(a => a.Message).HasForeignKey(a => a.MessageId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<DBOMailMessage>().HasMany(m => m.Recipients).WithOne(r => r.Message).HasForeignKey(r => r.MessageId).OnDelete(DeleteBehavior.Cascade);
            // QueryResult has no key and is mapped to no table or view, so it only takes the
            // results of raw SQL queries.
            modelBuilder.Entity<QueryResult>().HasNoKey().ToView(null);
        }
    }
}
