/*
 * Keeps a bounded trail of in-app navigation steps, each holding the page left, that page's title
 * read through JS interop, and the target, so a back link can be shown. FollowAsync records a step
 * and then navigates. The LocationChanged handler keeps the trail when the new location is the
 * last step's target, pops the step when it is the last step's origin, and clears the trail
 * otherwise. Back exposes the last step only while the current URI is its target.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;

namespace PrileNix.Contracts.Client.Navigation;

public sealed record TrailStep(string From, string Title, string To);

/// <summary>
/// Uygulama ici gezinti zinciri: FollowAsync ile gidilen adimlar basliklariyla kaydedilir,
/// GoBackAsync tarayici gecmisiyle bir adim geri doner.
/// </summary>
public sealed class NavigationTrail : INavigationTrail, IDisposable
{
    private const int MaxSteps = 20;

    private readonly NavigationManager _navigation;
    private readonly IJSRuntime _js;
    private readonly List<TrailStep> _steps = [];
    private string _returnedTo;   // geriye gidilen hedef

    public NavigationTrail(NavigationManager navigation, IJSRuntime js)
    {
        _navigation = navigation;
        _js = js;
        _navigation.LocationChanged += OnLocationChanged;
    }

    public event Action Changed;

    /// <summary>
    /// Back is null once the user leaves the last step's target by any other route, even if the
    /// trail is not yet cleared.
    /// </summary>
    public TrailStep Back => _steps.Count > 0 && Same(_steps[^1].To, _navigation.Uri) ? _steps[^1] : null;

    public bool ConsumeReturn(string uri)
    {
        if (_returnedTo != null && Same(_returnedTo, uri))
        {
            // The marker is cleared on a match, so each return is reported to only one caller and
            // only once.
            _returnedTo = null;
            return true;
        }
        return false;
    }

    public async Task FollowAsync(string href)
    {
        var target = _navigation.ToAbsoluteUri(href).ToString();
        // A link to the current page is neither recorded nor followed. Fragment, trailing slash
        // and case are ignored in this check.
        if (Same(target, _navigation.Uri)) return;

        string title;
        try { title = await _js.InvokeAsync<string>("prilenix.pageTitle"); }
        catch (JSException) { title = ""; }

        // Drops the oldest step, so the trail never holds more than MaxSteps.
        if (_steps.Count >= MaxSteps) _steps.RemoveAt(0);
        _steps.Add(new TrailStep(_navigation.Uri, title, target));
        _navigation.NavigateTo(target);
    }

    public async Task GoBackAsync()
    {
        if (Back == null) return;
        // Browser history goes back one entry; the resulting LocationChanged matches the step's
        // From, pops it and sets the return marker.
        await _js.InvokeVoidAsync("history.back");
    }

    private void OnLocationChanged(object sender, LocationChangedEventArgs args)
    {
        if (_steps.Count > 0 && Same(_steps[^1].From, args.Location))
        {
            _steps.RemoveAt(_steps.Count - 1);   // geri gidilen adim zincirden duser
            _returnedTo = args.Location;
        }
        else if (_steps.Count > 0 && Same(_steps[^1].To, args.Location))
        {
            // FollowAsync ile baslatilan adim: zincir korunur
        }
        else
        {
            _steps.Clear();
            _returnedTo = null;
        }
        Changed?.Invoke();
    }

    private static bool Same(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example "/x/#sec" and "/X" both reduce to "/x" up to case, so Same treats them as equal.
    /// </summary>
    private static string Normalize(string uri)
    {
        var cut = uri.IndexOf('#');
        var path = cut < 0 ? uri : uri[..cut];
        return path.TrimEnd('/');
    }

    public void Dispose() => _navigation.LocationChanged -= OnLocationChanged;
}
