/*
 * Five order-flow event codes, numbered consecutively from zero.
 */
namespace LanriNia.Logging.EventCategories;

public enum OrderFlowEventCategoryEnum
{
    OrderBrokerStarted = 0,
    OrderBrokerFailed = 1,
    OrderBrokerCompleted = 2,
    PackingDone = 3,
    ShoppingFeedOrderHandlerDone = 4
}
