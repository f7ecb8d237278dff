/*
 * Entity Framework context over a caller-supplied connection that exposes the logged search
 * requests.
 */
using System.Data.Entity;

namespace SearchEngine.Models { 
    public class Entities : DbContext
    {

        public Entities(System.Data.Common.DbConnection existingConnection, bool contextOwnsConnection)
        : base(existingConnection, contextOwnsConnection)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Maps SearchRequest to the table named Requests instead of the name EF's conventions
            // would choose.
            modelBuilder.Entity<SearchRequest>().ToTable("Requests");
        }

        public DbSet<SearchRequest> Requests { get; set; }
    }
}
