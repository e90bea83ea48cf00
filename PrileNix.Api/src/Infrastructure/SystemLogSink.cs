using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Serilog.Context;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Serilog.Events;
using PrileNix.Contracts.Logs;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Logs;

namespace PrileNix.Api.Infrastructure;

/// <summary>
/// Серилог-событие -> буфер журнала системы в памяти. Защита от цикла — исключением
/// внутренних категорий журнала: их события в свой же буфер не пишутся.
/// </summary>
public sealed class SystemLogSink : ILogEventSink
{
    private readonly SystemLogStore _store;

    public SystemLogSink(SystemLogStore store) => _store = store;

    public void Emit(LogEvent logEvent)
    {
        // An event without SourceContext gets an empty category, which matches neither prefix and
        // is kept.
        var category = Text(logEvent, "SourceContext") ?? "";
        if (category.StartsWith("PrileNix.SystemLog", StringComparison.Ordinal)
            || category.StartsWith("PrileNix.Infrastructure.Logs", StringComparison.Ordinal))
            return;   // внутренние логи журнала — не в его же буфер: это и есть защита от цикла
        // Verbose folds into Debug; Fatal and any level above Error map to Critical.
        var level = logEvent.Level switch
        {
            LogEventLevel.Verbose or LogEventLevel.Debug => SystemLogLevel.Debug,
            LogEventLevel.Information => SystemLogLevel.Information,
            LogEventLevel.Warning => SystemLogLevel.Warning,
            LogEventLevel.Error => SystemLogLevel.Error,
            _ => SystemLogLevel.Critical,
        };
        // Раскладка по источнику — общей функцией хранилища.
        var (sourceKind, source) = _store.SourceOfCategory(category);
        // Прием записи проверяется до любой маскировки и раскладки свойств.
        if (!_store.Accepts(SystemLogKind.Application, source, level))
            return;
        // Record building and enqueueing share one catch, so a failure in masking, JSON or the
        // queue drops only this event.
        try
        {
            // Database falls back to DatabaseScope.Current at emit time when the event carries no
            // Database property.
            var r = new SystemLogRecord
            {
                At = logEvent.Timestamp,   // момент события, не очереди
                Level = level,
                Kind = SystemLogKind.Application,
                SourceKind = sourceKind,
                Source = source,
                Category = SystemLogStore.Cap(category, 300),
                // Секретные свойства, вошедшие в сообщение текстом, — маскируются.
                Message = SystemLogStore.Cap(SystemLogStore.MaskText(Render(logEvent)), 4000),
                Template = SystemLogStore.Cap(logEvent.MessageTemplate.Text, 1000),
                Exception = SystemLogStore.Cap(logEvent.Exception is null ? null
                    : SystemLogStore.MaskText(logEvent.Exception.ToString()), 16000),
                // Остальные свойства события — в JSON записи.
                Properties = SystemLogProperties.Json(logEvent.Properties
                    .Where(p => !Known.Contains(p.Key)).Select(p => new KeyValuePair<string, object>(p.Key, Plain(p.Value)))),
                // Поля, которых нет в событии, остаются пустыми.
                UserId = Guid.TryParse(Text(logEvent, "UserId"), out var uid) ? uid : null,
                UserName = SystemLogStore.Cap(Text(logEvent, "UserName"), 256),
                Database = SystemLogStore.Cap(Text(logEvent, "Database") ?? DatabaseScope.Current, 32),
                RequestId = SystemLogStore.Cap(Text(logEvent, "RequestId"), 100),
                Path = SystemLogStore.Cap(Text(logEvent, "RequestPath"), 500),
                JobRunId = Guid.TryParse(Text(logEvent, "JobRunId"), out var jobRunId) ? jobRunId : null,
                ClientAddress = SystemLogStore.Cap(Text(logEvent, "ClientAddress"), 64),
            };
            _store.Enqueue(r);
        }
        catch
        {
            // журнал недоступен, событие пропущено молча: ронять сбор из-за
            // собственного журнала нельзя
        }
    }

    private static string Render(LogEvent logEvent)
    {
        try
        {
            // Числа и даты — в InvariantCulture.
            var message = logEvent.RenderMessage(CultureInfo.InvariantCulture);
            // Свойства с секретным именем, вошедшие в сообщение текстом, маскируются
            // по их фактическому значению в самом событии.
            foreach (var (name, value) in logEvent.Properties)
            {
                // Masking goes by property name, and every occurrence of the value in the message
                // is replaced, not only the spot the property rendered into.
                if (!SystemLogStore.IsSecretName(name)) continue;
                var secret = Plain(value)?.ToString();
                // Empty values are skipped because string.Replace throws on an empty search
                // string.
                if (!string.IsNullOrEmpty(secret))
                    message = message.Replace(secret, "***", StringComparison.Ordinal);
            }
            return message;
        }
        catch (FormatException)
        {
            // шаблон не отрисовался — берем сам шаблон
            return logEvent.MessageTemplate.Text;
        }
    }

    /// <summary>
    /// Null when the property is absent or its scalar value is null.
    /// </summary>
    private static string? Text(LogEvent logEvent, string name)
        => logEvent.Properties.TryGetValue(name, out var v) ? Plain(v)?.ToString() : null;

    /// <summary>
    /// Scalars give their raw value, so a string comes back without the quotes Serilog's rendering
    /// adds. Structured values fall back to rendered text.
    /// </summary>
    private static object? Plain(LogEventPropertyValue value)
        => value is ScalarValue s ? s.Value : value.ToString();

    /// <summary>Свойства, вынесенные в отдельные поля записи: в общий набор попадать не должны.</summary>
    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        "SourceContext", "UserId", "UserName", "RequestId", "RequestPath", "JobRunId",
        "ClientAddress", "Database",
    };
}

/// <summary>
/// Обогащение LogContext пользователем, адресом клиента и базой для каждого запроса.
/// </summary>
public static class SystemLogEnrichment
{
    public static IApplicationBuilder UseSystemLogEnrichment(this IApplicationBuilder app)
        => app.Use(async (context, next) =>
        {
            // Anonymous requests leave id and name null. The properties are still pushed, with
            // null values.
            var id = context.User.FindFirst("sub")?.Value;
            var name = context.User.Identity?.Name ?? context.User.FindFirst("name")?.Value;
            var ip = context.Connection.RemoteIpAddress?.ToString();
            // Имя и адрес — также в диагностический контекст запроса Serilog.
            context.RequestServices.GetService<Serilog.IDiagnosticContext>()?.Set("UserName", name);
            context.RequestServices.GetService<Serilog.IDiagnosticContext>()?.Set("ClientAddress", ip);
            // The pushed properties cover every event logged during the rest of the pipeline. They
            // are removed in reverse order once it completes.
            using (LogContext.PushProperty("UserId", id))
            using (LogContext.PushProperty("UserName", name))
            using (LogContext.PushProperty("ClientAddress", ip))
            // База — из области текущего запроса.
            using (LogContext.PushProperty("Database", DatabaseScope.Current))
                await next();
        });
}
