/*
 * An Entity Framework Core database context that takes all its settings from injected options,
 * plus a plain to-do item class.
 */
using Microsoft.EntityFrameworkCore;

namespace EvriTia.Web {
    public class HeaderContext : DbContext {
        public HeaderContext(DbContextOptions<HeaderContext> options)
            : base(options) {
        }
        /// <summary>
        /// The body adds no configuration, so EF Core's default conventions alone shape the model.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder) {

        }

    }
    public class TodoItem {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Priority { get; set; }
        public bool IsDone { get; set; }
    }
}
