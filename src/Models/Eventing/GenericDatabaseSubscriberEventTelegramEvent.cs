/*
 * Holds one event record: an integer ID and system, entity key and entity type strings. The
 * constructor sets all four, and they stay settable afterwards.
 */
namespace LanriNia.Models.Eventing
{
    public class GenericDatabaseSubscriberEventTelegramEvent
    {
        public GenericDatabaseSubscriberEventTelegramEvent(int id, string system, string entityKey, string entityType)
        {
            ID = id;
            System = system;
            EntityKey = entityKey;
            EntityType = entityType;
        }

        public int ID { get; set; }
        public string System { get; set; }
        public string EntityKey { get; set; }
        public string EntityType { get; set; }
    }
}
