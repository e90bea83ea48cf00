using Microsoft.Extensions.Configuration;
using PrileNix.Contracts.Updates;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// Принимает пакет обновления и передаёт заявки агенту обновления.
/// </summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>
    /// Ключ настройки с папкой обмена с агентом.
    /// </summary>
    public const string FolderSetting = "Agent:Folder";

    /// <summary>
    /// Наибольший размер пакета.
    /// </summary>
    private const long MaxSize = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Наибольший размер одной части.
    /// </summary>
    private const long Chunk = 4 * 1024 * 1024;

    /// <summary>
    /// Не даёт параллельно работать с файлом загрузки.
    /// </summary>
    private readonly SemaphoreSlim _upload = new(1, 1);

    /// <summary>
    /// Заявленный размер пакета.
    /// </summary>
    private long _size;

    /// <summary>
    /// Конфигурация веб-сервера.
    /// </summary>
    private readonly IConfiguration configuration;

    /// <summary>
    /// Источник текущего времени.
    /// </summary>
    private readonly TimeProvider clock;

    /// <summary>
    /// Обмен файлами с агентом.
    /// </summary>
    private readonly UpdateExchange _exchange;

    /// <summary>
    /// Инициализирует экземпляр службы.
    /// </summary>
    /// <param name="configuration">Конфигурация, из которой читается путь обмена с агентом.</param>
    /// <param name="clock">Источник текущего времени.</param>
    public UpdateService(IConfiguration configuration, TimeProvider clock)
    {
        this.configuration = configuration;
        this.clock = clock;
        string? folder = configuration[FolderSetting];
        // A missing or empty setting falls back to an "agent" folder one level above the
        // application directory.
        _exchange = new UpdateExchange(
            folder is { Length: > 0 } ? folder : Path.Combine(AppContext.BaseDirectory, "..", "agent"));
    }

    /// <summary>
    /// Пробный режим включён.
    /// </summary>
    private bool IsTrial => TrialMode.IsOn(configuration);

    /// <summary>
    /// Возвращает состояние обновления.
    /// </summary>
    /// <param name="version">Текущая версия.</param>
    /// <returns>Статус.</returns>
    public UpdateStatusDto Status(string version)
    {
        if (IsTrial)
        {
            // In trial mode the agent is never reported as working, so every command is refused.
            return new UpdateStatusDto(version, true, false, false, null);
        }

        UpdateAgentStateDto? state = _exchange.ReadState();
        DateTimeOffset now = clock.GetUtcNow();
        // A request counts as pending only while it is younger than RequestLifetime. An expired
        // request file does not make the agent busy.
        bool busy = _exchange.ReadRequest() is { } request && now - request.RequestedAt < UpdateExchange.RequestLifetime
            || state?.Job is { Status: UpdateJobStatus.Running };
        return new UpdateStatusDto(
            version,
            false,
            state is not null && now - state.At < UpdateExchange.StateLifetime,
            busy,
            state);
    }

    /// <summary>
    /// Начинает загрузку пакета.
    /// </summary>
    /// <param name="size">Размер.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Task.</returns>
    public async Task StartUploadAsync(long size, CancellationToken cancellationToken)
    {
        RequireFree();
        // Zero, negative and oversized sizes all give the same size error.
        if (size <= 0 || size > MaxSize)
        {
            throw TooLarge();
        }

        await _upload.WaitAsync(cancellationToken);
        try
        {
            _size = size;
            // FileMode.Create empties any earlier part file. The stream is closed at once, leaving
            // an empty file for the appends.
            await using FileStream target = new(_exchange.PartFile, FileMode.Create, FileAccess.Write, FileShare.None);
        }
        finally
        {
            _upload.Release();
        }
    }

    /// <summary>
    /// Дописывает часть пакета.
    /// </summary>
    /// <param name="offset">Смещение.</param>
    /// <param name="part">Часть.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Загрузки.</returns>
    /// <exception cref="DomainException">update_upload_order: загрузка ещё не начата — нет файла-части. update_package_size: часть выходит за заявленный размер пакета.</exception>
    public async Task<PackageUploadDto> AppendAsync(long offset, Stream part, CancellationToken cancellationToken)
    {
        RequireFree();
        await _upload.WaitAsync(cancellationToken);
        try
        {
            if (!File.Exists(_exchange.PartFile))
            {
                throw new DomainException("update_upload_order");
            }

            await using FileStream target = new(_exchange.PartFile, FileMode.Open, FileAccess.Write, FileShare.None);
            // An offset that does not match the current length writes nothing. The caller gets the
            // real length back and resumes from there, so a repeated part is ignored.
            if (target.Length != offset)
            {
                return new PackageUploadDto(target.Length);
            }

            target.Seek(0, SeekOrigin.End);
            byte[] buffer = new byte[80 * 1024];
            try
            {
                int read;
                while ((read = await part.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    // Each append may grow the file by at most one chunk from its offset and never
                    // past the declared size. With a 10 MiB package at offset 8 MiB the cap is
                    // min(10, 12) = 10 MiB, so at most 2 MiB is accepted. Every piece is checked
                    // before it is written.
                    if (target.Position + read > Math.Min(_size, offset + Chunk))
                    {
                        throw TooLarge();
                    }

                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }
            catch
            {
                // Any failure, including cancellation or an oversized part, cuts the file back to
                // its length before the call, so the same offset can be sent again.
                target.SetLength(offset);
                throw;
            }

            return new PackageUploadDto(target.Position);
        }
        finally
        {
            _upload.Release();
        }
    }

    /// <summary>
    /// Закончить, загрузка.
    /// </summary>
    /// <param name="operatorName">Оператор.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Task.</returns>
    /// <exception cref="DomainException">update_upload_order: пакет должен быть загружен целиком до начала проверки. update_busy: прошлая заявка агенту ещё не обработана.</exception>
    public async Task FinishUploadAsync(string operatorName, CancellationToken cancellationToken)
    {
        RequireFree();
        await _upload.WaitAsync(cancellationToken);
        try
        {
            // The part file must be exactly the declared size. A short or missing file is not
            // moved.
            if (!File.Exists(_exchange.PartFile) || new FileInfo(_exchange.PartFile).Length != _size)
            {
                throw new DomainException("update_upload_order");
            }

            // Any earlier package is overwritten.
            File.Move(_exchange.PartFile, _exchange.PackageFile, overwrite: true);
        }
        finally
        {
            _upload.Release();
        }

        // The request is written after the upload lock is released.
        Ask(Request(UpdateAction.Check, operatorName));
    }

    /// <summary>
    /// Выбросить, пакет.
    /// </summary>
    /// <param name="operatorName">Оператор.</param>
    public void DiscardPackage(string operatorName)
    {
        RequireFree();
        Ask(Request(UpdateAction.DiscardPackage, operatorName));
    }

    /// <summary>
    /// Стартует, пробный.
    /// </summary>
    /// <param name="request">Запрос.</param>
    /// <param name="operatorName">Оператор.</param>
    public void StartTrial(StartUpdateTrialRequest request, string operatorName)
    {
        UpdateAgentStateDto state = RequireFree();
        UpdatePackageDto? package = state.Package;
        // A package is accepted only after a check with an empty Problems list, and only if its
        // hash matches what the operator asked for. Null Problems also fails.
        if (package is null || package.Problems is not { Count: 0 } || package.Hash != request.PackageHash)
        {
            throw new DomainException("update_package_not_checked");
        }

        // A failed trial may be replaced. A trial in any other status blocks a new one.
        if (state.Trial is { Status: not "Failed" })
        {
            throw new DomainException("update_trial_exists");
        }

        // Port must be 1..65535 and Days 1..90. The 90 is passed to the error message.
        if (request.Port is < 1 or > 65535 || request.Days is < 1 or > 90)
        {
            throw new DomainException("update_trial_options", 90);
        }

        Ask(Request(UpdateAction.StartTrial, operatorName) with
        {
            PackageHash = package.Hash,
            Port = request.Port,
            Databases = request.Databases,
            Days = request.Days,
        });
    }

    /// <summary>
    /// Обновления, боевой.
    /// </summary>
    /// <param name="request">Запрос.</param>
    /// <param name="operatorName">Оператор.</param>
    public void UpdateProduction(UpdateProductionRequest request, string operatorName)
    {
        UpdateAgentStateDto state = RequireFree();
        UpdateTrialDto? trial = state.Trial;
        // Production is updated only from a running trial of the same package.
        if (trial is not { Status: "Running" } || trial.PackageHash != request.PackageHash)
        {
            throw new DomainException("update_trial_missing");
        }

        Ask(Request(UpdateAction.UpdateProduction, operatorName) with { PackageHash = trial.PackageHash });
    }

    /// <summary>
    /// Снять, пробный.
    /// </summary>
    /// <param name="operatorName">Оператор.</param>
    public void RemoveTrial(string operatorName)
    {
        if (RequireFree().Trial is null)
        {
            throw new DomainException("update_trial_missing");
        }

        Ask(Request(UpdateAction.Discard, operatorName));
    }

    /// <summary>
    /// Запрос.
    /// </summary>
    /// <param name="action">Действие.</param>
    /// <param name="operatorName">Оператор.</param>
    /// <returns>Обновления.</returns>
    private UpdateRequest Request(UpdateAction action, string operatorName)
    {
        return new UpdateRequest(Guid.NewGuid(), action, operatorName, clock.GetUtcNow());
    }

    /// <summary>
    /// Слишком, большой.
    /// </summary>
    /// <returns>Обновления.</returns>
    private static DomainException TooLarge()
    {
        // The limit is reported in MiB: 2 GiB / 1 MiB = 2048.
        return new DomainException("update_package_size", MaxSize / (1024 * 1024));
    }

    /// <summary>
    /// Проверяет, что агент на связи и свободен.
    /// </summary>
    /// <returns>Состояние.</returns>
    /// <exception cref="DomainException">trial_not_available: в пробном режиме обновление недоступно. update_agent_missing: агент не отвечает. update_busy: прошлая заявка ещё жива или агент занят.</exception>
    private UpdateAgentStateDto RequireFree()
    {
        if (IsTrial)
        {
            throw new DomainException("trial_not_available");
        }

        // Only AgentWorks, Busy and Agent are used, so the version passed in does not matter.
        UpdateStatusDto status = Status(string.Empty);
        if (!status.AgentWorks)
        {
            throw new DomainException("update_agent_missing");
        }

        if (status.Busy)
        {
            throw new DomainException("update_busy");
        }

        // AgentWorks is true only when the state was read, so Agent is not null here.
        return status.Agent!;
    }

    /// <summary>
    /// Передаёт заявку агенту.
    /// </summary>
    /// <param name="request">Запрос.</param>
    /// <exception cref="DomainException">update_busy: заявку записать не удалось — прошлая заявка ещё жива.</exception>
    private void Ask(UpdateRequest request)
    {
        UpdateRequest? previous = _exchange.ReadRequest();
        // An expired request is deleted so a new one can be written. A live one stays,
        // TryWriteRequest fails and update_busy is thrown, even if it appeared after RequireFree
        // ran.
        if (previous is not null && clock.GetUtcNow() - previous.RequestedAt >= UpdateExchange.RequestLifetime)
        {
            File.Delete(_exchange.RequestFile);
        }

        if (!_exchange.TryWriteRequest(request))
        {
            throw new DomainException("update_busy");
        }
    }

    /// <summary>
    /// Освобождает ресурсы.
    /// </summary>
    public void Dispose()
    {
        _upload.Dispose();
    }
}
