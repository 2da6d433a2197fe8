/*
 * Base for entities keyed by Id, whose type each entity picks.
 */
namespace SyrveSevenRooms.DAL.Entities
{
    public abstract class BaseEntity<TKey>
    {
        public abstract TKey Id { get; set; }
    }
}
