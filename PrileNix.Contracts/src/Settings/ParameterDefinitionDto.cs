using System;
using System.Collections.Generic;
using PrileNix.Contracts.Forms;

namespace PrileNix.Contracts.Settings;

/// <summary>Describes one plugin parameter so the CP can render the right control and
/// Data can validate an incoming value without knowing the plugin in advance.</summary>
public sealed record ParameterDefinitionDto(
    string Key,
    string LabelKey,
    ParameterType Type,
    string? DefaultValue = null,
    IReadOnlyList<FormOptionDto>? Options = null,
    string? OptionsEndpoint = null);
