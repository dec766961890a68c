using System.Text.Json;
using AlveNia.Domain.Common.ExtensionMethods;
using AlveNia.Domain.Entities;
using AlveNia.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace AlveNia.Infrastructure.Persistence;

/// <summary>
/// The engine's tables (each "rvn" + entity name), the activity view and the status captions.
/// </summary>
public class ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : DbContext(options)
{
    /// <summary>
    /// One row per activity of each definition's body. EF stores Guids as upper-case text, the
    /// body holds them lower-case, so the activity id is upper-cased to join with them.
    /// </summary>
    private const string CreateActivityViewSql = """
        CREATE VIEW IF NOT EXISTS rvnviwListAcitvityNames AS
        SELECT d.Id AS WorkflowDefinitionId,
               upper(json_extract(a.value, '$.Id')) AS ActivityId,
               json_extract(a.value, '$.Name') AS ActivityName,
               json_extract(a.value, '$.Code') AS ActivityCode,
               json_extract(a.value, '$.FormUrl') AS FormUrl,
               nullif(json_type(a.value, '$.IsNewPage'), 'null') AS IsNewPage,
               json_extract(a.value, '$.FormType') AS FormType
        FROM rvnWorkflowDefinition d, json_each(d.RawDefinitionJson, '$.Activities') a
        """;

    /// <summary>
    /// Creates the tables, the view and the seed rows on an empty database.
    /// </summary>
    public async Task CreateSchemaAsync()
    {
        await Database.EnsureCreatedAsync();
        await Database.ExecuteSqlRawAsync(CreateActivityViewSql);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<WorkflowDefinition>().ToTable("rvnWorkflowDefinition");
        modelBuilder.Entity<WorkflowInstance>().ToTable("rvnWorkflowInstance");
        modelBuilder.Entity<ActivityInstance>().ToTable("rvnActivityInstance")
            .Property(x => x.Properties)
            .HasConversion(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                v => JsonSerializer.Deserialize<Dictionary<string, object>>(v, (JsonSerializerOptions?)null));
        modelBuilder.Entity<ExecutionLog>().ToTable("rvnExecutionLog");
        modelBuilder.Entity<TimerTransitionInstance>().ToTable("rvnTimerTransitionInstance");
        modelBuilder.Entity<ActivityInstanceComment>().ToTable("rvnActivityInstanceComment");
        modelBuilder.Entity<AttachFile>().ToTable("rvnAttachFile");
        modelBuilder.Entity<RealTimeNotificationMessage>().ToTable("rvnRealTimeNotificationMessage");
        modelBuilder.Entity<VActivityDefinition>().HasNoKey().ToView("rvnviwListAcitvityNames");

        var statuses = Enum.GetValues<ActivityStatus>().Cast<Enum>().Concat(Enum.GetValues<WorkflowStatus>().Cast<Enum>())
            .DistinctBy(Convert.ToInt32)
            .Select(s => new EnumValue { Id = Convert.ToInt32(s), Name = s.GetPersianCaption() });
        modelBuilder.Entity<EnumValue>().ToTable("rvnEnumValue").HasData(statuses);
        modelBuilder.Entity<EnumValue>().Property(x => x.Id).ValueGeneratedNever();
    }
}
