/*
 * Renders, in Order, every registered slot component whose Slot equals Name and whose Permission
 * the current user holds. Visibility is worked out in OnParametersSetAsync and then used by
 * BuildRenderTree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace PrileNix.Contracts.Client;

public class ExtensionSlot : ComponentBase
{
    [Inject]
    private IEnumerable<SlotComponentDefinition> Definitions { get; set; } = null!;

    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationState { get; set; }

    [Parameter]
    [EditorRequired]
    public string Name { get; set; } = "";

    [Parameter]
    public IDictionary<string, object?>? Parameters { get; set; }

    /// <summary>
    /// Empty until the first filter runs, so nothing renders before that.
    /// </summary>
    private IReadOnlyList<SlotComponentDefinition> _visible = Array.Empty<SlotComponentDefinition>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var definition in _visible)
        {
            builder.OpenComponent<DynamicComponent>(0);
            builder.AddComponentParameter(1, "Type", definition.ComponentType);
            // Every component in the slot gets the same Parameters dictionary.
            builder.AddComponentParameter(2, "Parameters", Parameters);
            builder.CloseComponent();
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // With no cascaded authentication state, user stays null. Then only definitions with no
        // Permission pass the filter.
        var state = AuthenticationState is null ? null : await AuthenticationState;
        var user = state?.User;

        _visible = Definitions
            .Where(d => d.Slot == Name)
            .Where(d => d.Permission is null || (user?.HasClaim("permission", d.Permission) ?? false))
            .OrderBy(d => d.Order)
            .ToList();
    }
}
