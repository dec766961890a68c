/*
 * Registers the persistence layer on a SQLite file or connection.
 */
using AlveNia.Application.Common.Interfaces;
using AlveNia.Application.Interfaces;
using AlveNia.Infrastructure.Persistence;
using AlveNia.Stubs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AlveNia.Infrastructure;

public static class ConfigureServices
{
    /// <summary>
    /// The database on SQLite, with the SQL Server stand-in for the given T-SQL.
    /// </summary>
    public static IServiceCollection AddDallavanInfrastructureServices(this IServiceCollection services, string connectionString)
    {
        // AddDbContext makes the context scoped, so UnitOfWork and QueryRunnerService resolved in
        // one scope share one context. The interceptor is attached to the context's options.
        services.AddDbContext<ApplicationDbContext>(options =>
            options.UseSqlite(connectionString).AddInterceptors(new SqlServerDialectInterceptor()));
        services.AddScoped<IUnitOfWork, UnitOfWork>();
        // An open generic registration, so IQueryRunnerService of any T resolves without a
        // separate entry.
        services.AddScoped(typeof(IQueryRunnerService<>), typeof(QueryRunnerService<>));
        return services;
    }
}
