/*
 * Base log event: a name plus a string-to-string data map, filled from either key/value tuples or
 * a dictionary.
 */
namespace LanriNia.Logging.Events
{
    public class LoggingEventBase
    {
        public string EventName { get; set; }
        /// <summary>
        /// Set before either constructor body runs, so constructors and subclasses can add to it at
        /// once.
        /// </summary>
        public Dictionary<string, string> EventData{ get; set; } = new Dictionary<string, string>()  ;

        /// <summary>
        /// Later duplicates overwrite earlier ones: ("a","1"), ("a","2") leaves EventData["a"] as
        /// "2". A null array is treated as empty.
        /// </summary>
        public LoggingEventBase(string eventName, params (string key, string val)[] args)
        {
            if (args == null) args = new (string key, string val)[0];
            this.EventName = eventName;
            foreach(var o in args)
            {
                if (!this.EventData.ContainsKey(o.key))
                {
                    this.EventData.Add(o.key, o.val);
                }
                else
                {
                    this.EventData[o.key] = o.val;
                }
            }
        }
        /// <summary>
        /// Entries are copied into this event's own dictionary, so the passed dictionary is not
        /// kept; null means no data.
        /// </summary>
        public LoggingEventBase(string eventName, Dictionary<string, string> args = null)
        {
            if (args == null) args = new Dictionary<string, string>();
            this.EventName = eventName;
            foreach( var o in args)
            {
                if(!this.EventData.ContainsKey(o.Key))
                {
                    this.EventData.Add(o.Key, o.Value);
                }
                else
                {
                    this.EventData[o.Key] = o.Value;
                }
            }
        }
    }
}
