/*
 * Declares the client-side service contracts as interfaces, plus the AfterCreate choice that
 * ICreateWindows.Open takes. No behavior is implemented here, so what each member does depends on
 * the registered implementation. Several contracts pair readable state with a parameterless
 * Changed event, so a consumer reads the current values and reads them again when the event fires.
 * IClientPlugin.Configure receives an IServiceCollection, through which a module adds its own
 * registrations.
 */
using System.Globalization;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Operations;

namespace PrileNix.Contracts.Client;

/// <summary>What a create window does once a record has been created.</summary>
public enum AfterCreate
{
  Stay,
  Open,
  Next,
}

public interface IApiClient
{
  Task<T> GetAsync<T>(string url, CancellationToken cancellationToken = default);
  /// <summary>
  /// The generic overload returns a typed response, while the non-generic one below only completes;
  /// body is optional on both.
  /// </summary>
  Task<TResponse> PostAsync<TResponse>(string url, object? body = null, CancellationToken cancellationToken = default);
  Task PostAsync(string url, object? body = null, CancellationToken cancellationToken = default);
  /// <summary>
  /// Unlike the Post overloads, body is required here and is not nullable.
  /// </summary>
  Task PutAsync(string url, object body, CancellationToken cancellationToken = default);
  Task DeleteAsync(string url, CancellationToken cancellationToken = default);
  Task<byte[]> GetBytesAsync(string url, CancellationToken cancellationToken = default);
}

public interface IApiRequestHeaders
{
  IEnumerable<KeyValuePair<string, string>> Get();
}

public interface IAuthSession
{
  Guid? UserId { get; }
  string Database { get; }
  Task SignInAsync(TokenResponse tokens);
  Task SignOutAsync();
}

public interface IBusyIndicator
{
  IReadOnlyList<BusyItem> Items { get; }
  event Action? Changed;
  /// <summary>
  /// The returned IDisposable is the handle the caller disposes when the work ends; cancel is
  /// optional.
  /// </summary>
  IDisposable Begin(string text, Action? cancel = null);
}

public interface IClientPlugin
{
  void Configure(IServiceCollection services);
}

public interface ICreateWindows
{
  bool Has(string action);
  /// <summary>
  /// after defaults to AfterCreate.Stay; Has lets a caller check an action name before opening it.
  /// </summary>
  void Open(string action, AfterCreate after = AfterCreate.Stay);
  event Action<CreatedRecord>? Created;
}

public interface ICultureService
{
  CultureInfo Current { get; }
  IReadOnlyList<CultureInfo> Supported { get; }
  event Action? Changed;
  Task SetAsync(string language);
}

public interface IDocumentTypes
{
  bool IsEnabled(string documentType);
  event Action? Changed;
  void Update(string documentType, bool enabled);
}

public interface IHelp
{
  void Open(string? key = null);
}

public interface IListAppearance
{
  RibbonPosition Position { get; }
  /// <summary>
  /// UserPosition may be null while CompanyPosition always has a value, and SetAsync also accepts
  /// null.
  /// </summary>
  RibbonPosition? UserPosition { get; }
  RibbonPosition CompanyPosition { get; }
  event Action? Changed;
  Task SetAsync(RibbonPosition? position);
  ListPanelPosition PanelPosition { get; }
  Task SetPanelAsync(ListPanelPosition position);
}

public interface IMenuBadges
{
  int Count(string href);
  event Action? Changed;
  Task RefreshAsync(string? href = null);
}

public interface IMenuItemFilter
{
  Task<bool> IsVisibleAsync(MenuItemDefinition item);
}

public interface INotifier
{
  void Success(string message);
  void Error(string message);
}

public interface IOperations
{
  IReadOnlyList<OperationDto> Items { get; }
  event Action? Changed;
  /// <summary>
  /// Unlike Changed, Finished carries the operation that ended.
  /// </summary>
  event Action<OperationDto>? Finished;
  void Track(OperationDto operation);
  Task DismissAsync(Guid id);
}

public interface IPrintService
{
  Task ShowAsync(string definition, Guid id, string title);
  Task ShowUrlAsync(string url, string title);
}

public interface IRealtimeConnections
{
  HubConnection Create(string path);
}

public interface IRequestActivity
{
  int Pending { get; }
  event Action? Changed;
}

public interface IShellParts
{
  IReadOnlyList<Type> Top { get; }
  IReadOnlyList<Type> Hosts { get; }
}

public interface IUiState
{
  /// <summary>
  /// EnsureLoadedAsync is awaitable while Get and Company read synchronously.
  /// </summary>
  Task EnsureLoadedAsync();
  T? Get<T>(string key);
  T? Company<T>(string key);
  Task SetAsync<T>(string key, T value);
  Task RemoveAsync(string key);
  Task RemovePrefixAsync(string prefix);
  Task SetCompanyAsync<T>(string key, T value);
  /// <summary>
  /// fallback is "window" when no value is passed.
  /// </summary>
  string OpenMode(string formKey, string fallback = "window");
}

public interface IWorkContext
{
  event Action? Changed;
  /// <summary>
  /// An interface event can only be raised by its implementing class, so NotifyChanged is how
  /// outside code triggers Changed.
  /// </summary>
  void NotifyChanged();
}
