/*
 * Order-flow log event that records the step name, order number, order id, error flag and message
 * as string entries.
 */
using LanriNia.Logging.EventCategories;

namespace LanriNia.Logging.Events
{
    public class LoggingEventOrderFlow : LoggingEventBase
    {
        public LoggingEventOrderFlow(string eventName, OrderFlowEventCategoryEnum currentOrderFlowStep, string ordernum, string orderid, bool error = false, string message ="") : base(eventName)
        {
            // Add throws on an existing key; these calls succeed because base(eventName) starts
            // with empty data. Error is stored as "True" or "False".
            this.EventData.Add("EventType", "OrderFlow");
            this.EventData.Add("CurrentOrderFlowStep", currentOrderFlowStep.ToString());
            this.EventData.Add("OrderNum", ordernum);
            this.EventData.Add("OrderId", orderid);
            this.EventData.Add("Error", error.ToString());
            this.EventData.Add("Message", message);
        }
    }
}
