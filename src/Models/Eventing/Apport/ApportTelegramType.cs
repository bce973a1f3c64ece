/*
 * Telegram type codes with explicit, non-sequential values; declaration order differs from numeric
 * order, since ArrivalRegistration (51) comes before SalesOrderInformation (4).
 */
namespace LanriNia.Models.Eventing.Apport;

public enum ApportTelegramType
{
    Masterdata = 1,
    GoodsReception = 3,
    ArrivalRegistration = 51,
    SalesOrderInformation = 4,
    JobStarted = 41,
    BoxNumberCompleted = 43,
    PickJobCompleted = 44,
    RegistrationOfShipment = 45,
    BoxNumberShipped = 48,
    LossGainPostings = 5,
    ProductionOrderInformation = 7,
    ProductionOrderConsumption = 16,
    ProductionOrderCompletion = 17
}
