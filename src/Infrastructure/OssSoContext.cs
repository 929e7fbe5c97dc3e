using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Domain.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Ixdalin.OSSSO.Infrastructure
{
    /// <summary>
    /// The database of all aggregates; saving through the unit of work publishes the saved
    /// entities' domain events afterwards.
    /// </summary>
    public class OssSoContext : DbContext, IUnitOfWork
    {
        /// <summary>
        /// Publishes the domain events that SaveEntitiesAsync collects.
        /// </summary>
        private readonly IMediator _mediator;

        public OssSoContext(DbContextOptions<OssSoContext> options, IMediator mediator) : base(options)
        {
            _mediator = mediator;
        }

        public DbSet<Site> Sites { get; set; }
        public DbSet<Door> Doors { get; set; }
        public DbSet<DoorGroup> DoorGroups { get; set; }
        public DbSet<Schedule> Schedules { get; set; }
        public DbSet<Authorization> Authorizations { get; set; }
        public DbSet<CredentialHolderAuthorization> CredentialHolderAuthorizations { get; set; }
        public DbSet<Updater> Updaters { get; set; }

        /// <summary>
        /// Events are published only after the save succeeds. If SaveChangesAsync throws, nothing
        /// is published and the events stay on their entities. The result is always true.
        /// </summary>
        public async Task<bool> SaveEntitiesAsync(CancellationToken cancellationToken = default)
        {
            // Collected before saving: a deleted entity is no longer tracked afterwards.
            var entities = ChangeTracker.Entries<Entity>().Select(e => e.Entity).Where(e => e.DomainEvents.Count > 0).ToList();

            await SaveChangesAsync(cancellationToken);

            // The events are copied before clearing, because clearing empties the collections
            // being read. Events that handlers raise on these entities while publishing stay on
            // them for the next save.
            var domainEvents = entities.SelectMany(e => e.DomainEvents).ToList();
            entities.ForEach(e => e.ClearDomainEvents());
            foreach (var domainEvent in domainEvents)
            {
                // Each event is published and awaited in order. A throwing handler stops the
                // remaining events, and the changes are already saved by then.
                await _mediator.Publish(domainEvent, cancellationToken);
            }

            return true;
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Site>(site =>
            {
                // Domain events are in-memory only and get no column.
                site.Ignore(s => s.DomainEvents);
                site.HasIndex(s => s.OssSoId).IsUnique();
                site.OwnsOne(s => s.CardTechnologyDetails);
                // The owned details are required, so every site row carries them.
                site.Navigation(s => s.CardTechnologyDetails).IsRequired();
            });

            modelBuilder.Entity<Door>(door =>
            {
                door.Ignore(d => d.DomainEvents);
                // SiteId is a shadow key. Deleting a site deletes its doors in the database.
                door.HasOne(d => d.Site).WithMany().HasForeignKey("SiteId").IsRequired().OnDelete(DeleteBehavior.Cascade);
                // A door's OssSoId is unique only within its site, so two sites may use the same
                // number.
                door.HasIndex("SiteId", nameof(Door.OssSoId)).IsUnique();
            });

            modelBuilder.Entity<DoorGroup>(doorGroup =>
            {
                doorGroup.HasOne(g => g.Site).WithMany().HasForeignKey("SiteId").IsRequired().OnDelete(DeleteBehavior.Cascade);
                doorGroup.HasIndex("SiteId", nameof(DoorGroup.OssSoId)).IsUnique();
            });

            modelBuilder.Entity<DoorGroupDoor>(member =>
            {
                // With this pair key, a door belongs to a group at most once.
                member.HasKey(m => new { m.DoorGroupId, m.DoorId });
                member.HasOne(m => m.DoorGroup).WithMany(g => g.DoorGroupDoors).HasForeignKey(m => m.DoorGroupId).OnDelete(DeleteBehavior.Cascade);
                // Client side only: SQL Server refuses a second cascade path from a site.
                member.HasOne(m => m.Door).WithMany(d => d.DoorGroupDoors).HasForeignKey(m => m.DoorId).OnDelete(DeleteBehavior.ClientCascade);
            });

            modelBuilder.Entity<Schedule>(schedule =>
            {
                schedule.OwnsMany(s => s.WeekModels, weekModel =>
                {
                    // The week models and their time periods are stored as JSON in the schedule's
                    // row, not in tables of their own.
                    weekModel.ToJson();
                    weekModel.OwnsMany(w => w.TimePeriods);
                });
            });

            modelBuilder.Entity<Authorization>(authorization =>
            {
                authorization.OwnsMany(a => a.Doors, door =>
                {
                    door.ToTable("AuthorizedDoors");
                    door.WithOwner().HasForeignKey("AuthorizationId");
                    // The key is a shadow int, so the table itself does not stop one door being
                    // listed twice.
                    door.Property<int>("Id");
                    door.HasKey("Id");
                    door.HasOne(d => d.Door).WithMany().HasForeignKey(d => d.DoorId).OnDelete(DeleteBehavior.Cascade);
                    // A schedule still used by an authorized door cannot be deleted. Deleting the
                    // door removes the entry.
                    door.HasOne(d => d.Schedule).WithMany().HasForeignKey(d => d.ScheduleId).OnDelete(DeleteBehavior.Restrict);
                });
                authorization.OwnsMany(a => a.DoorGroups, doorGroup =>
                {
                    doorGroup.ToTable("AuthorizedDoorGroups");
                    doorGroup.WithOwner().HasForeignKey("AuthorizationId");
                    doorGroup.Property<int>("Id");
                    doorGroup.HasKey("Id");
                    doorGroup.HasOne(d => d.DoorGroup).WithMany().HasForeignKey(d => d.DoorGroupId).OnDelete(DeleteBehavior.Cascade);
                    doorGroup.HasOne(d => d.Schedule).WithMany().HasForeignKey(d => d.ScheduleId).OnDelete(DeleteBehavior.Restrict);
                });
            });

            modelBuilder.Entity<CredentialHolderAuthorization>(holder =>
            {
                // Only the assignments are mapped. Authorizations are reached through them.
                holder.Ignore(c => c.Authorizations);
                holder.HasIndex(c => c.CredentialHolderId).IsUnique();
                holder.HasMany(c => c.AuthorizationAssignments).WithOne().HasForeignKey(a => a.CredentialHolderAuthorizationId).OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<AuthorizationAssignment>(assignment =>
            {
                // An authorization is assigned to a holder at most once.
                assignment.HasKey(a => new { a.CredentialHolderAuthorizationId, a.AuthorizationId });
                assignment.HasOne(a => a.Authorization).WithMany().HasForeignKey(a => a.AuthorizationId).OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<Updater>(updater =>
            {
                updater.Ignore(u => u.DomainEvents);
                // The address is stored as text. A stored value that does not parse as an address
                // throws FormatException when it is read.
                updater.Property(u => u.IPAddress).HasConversion(address => address.ToString(), value => System.Net.IPAddress.Parse(value));
            });
        }
    }
}
