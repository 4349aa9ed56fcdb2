/*
 * The EF Core context for the persistence model, built either from injected options or from a
 * connection string. OnConfiguring turns a non-blank connection string into a SQLite provider.
 * OnModelCreating fixes DateTime kinds first, then sets relationships and ownership.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace Obratia.Stanza.Persistence
{
    public class StanzaDbContext : DbContext
    {
        private readonly string? _connectionString;
        
        public DbSet<Project> Projects { get; set; }
        public DbSet<Program> Programs { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<UserRole> UserRoles { get; set; }
        public DbSet<ProjectStatus> ProjectStatuses { get; set; }
        public DbSet<UndoRedo> UndoRedo { get; set; }

        public StanzaDbContext(DbContextOptions<StanzaDbContext> options) : base(options)
        {
        }
        
        public StanzaDbContext(string connectionString)
        {
            _connectionString = connectionString;
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Every DateTime column reads back as UTC.
            modelBuilder.SetDefaultDateTimeKind(DateTimeKind.Utc);
            
            // A user must have a role, and deleting a role takes no action on its users.
            _ = modelBuilder.Entity<User>()
                .HasOne(u => u.UserRole)
                .WithMany()
                .IsRequired()
                .OnDelete(DeleteBehavior.NoAction);

            // Deleting the assignee or status sets the project's foreign key to null instead of
            // deleting the project.
            _ = modelBuilder.Entity<Project>()
                .HasOne(p => p.Assignee)
                .WithMany()
                .OnDelete(DeleteBehavior.SetNull);

            _ = modelBuilder.Entity<Project>()
                .HasOne(p => p.Status)
                .WithMany()
                .OnDelete(DeleteBehavior.SetNull);

            // Deleting a project deletes its events.
            _ = modelBuilder.Entity<ProjectEvent>()
                .HasOne(pe => pe.Project)
                .WithMany(p => p.Events)
                .IsRequired()
                .OnDelete(DeleteBehavior.Cascade);

            // The document and its paragraphs are owned, so they are saved and loaded with the
            // program.
            _ = modelBuilder.Entity<Program>()
                .OwnsOne(p => p.Document)
                .OwnsMany(d => d.Paragraphs);
                

            base.OnModelCreating(modelBuilder);
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (!string.IsNullOrWhiteSpace(_connectionString))
                optionsBuilder.UseSqlite(_connectionString);
        }
    }
}
