/*
 * Registers the data-access connection classes for dependency injection and also calls
 * AddDatahubConnectionOptions; each class is transient, so every resolution builds a new instance.
 * Returning the collection allows chained calls.
 */
using Microsoft.Extensions.DependencyInjection;
namespace LanriNia.Services.SQLServices;

public static class SQLServices
{
    public static IServiceCollection AddSQLServices(
        this IServiceCollection services)
    {
        services.AddDatahubConnectionOptions();

        services.AddTransient<DatahubConn>();
        services.AddTransient<C5Conn>();
        services.AddTransient<ApportConn>();
        services.AddTransient<ASEmanConn>();
        services.AddTransient<ASConn>();
        services.AddTransient<WebApiConn>();
        services.AddTransient<MySQLConn>();
        services.AddTransient<AGRSQLConn>();

        return services;
    }
}
