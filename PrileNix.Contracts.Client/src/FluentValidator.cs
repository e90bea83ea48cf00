using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Client;

/// <summary>
/// Мост FluentValidation → EditForm: регистрируется внутри <c>&lt;EditForm&gt;</c>, прогоняет валидатор
/// модели (резолв по типу модели) при сабмите и при изменении поля и складывает результат в
/// <see cref="ValidationMessageStore"/>.
/// </summary>
/// <typeparam name="TModel">Тип модели формы.</typeparam>
public sealed class FluentValidator<TModel> : ComponentBase, IDisposable
    where TModel : class
{
    private ValidationMessageStore? _messages;
    private IValidator<TModel>? _validator;
    [CascadingParameter]
    private EditContext? EditContext { get; set; }
    [Inject]
    private IServiceProvider? Services { get; set; }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        if (EditContext is null)
        {
            throw new InvalidOperationException("FluentValidator must be placed inside a form.");
        }
        // GetService gives null when no validator is registered for TModel. Validate then does
        // nothing, and the form runs without these checks.
        _validator = Services!.GetService<IValidator<TModel>>();
        // This store only holds this component's messages, so clearing it leaves other validators'
        // messages on the same EditContext untouched.
        _messages = new ValidationMessageStore(EditContext);
        EditContext.OnValidationRequested += OnValidationRequested;
        EditContext.OnFieldChanged += OnFieldChanged;
    }
    /// <summary>Прогоняет валидацию при запросе сабмита формы.</summary>
    private void OnValidationRequested(object? sender, ValidationRequestedEventArgs e) => Validate(null);
    /// <summary>Прогоняет валидацию при изменении конкретного поля.</summary>
    private void OnFieldChanged(object? sender, FieldChangedEventArgs e) => Validate(e.FieldIdentifier);
    /// <summary>
    /// Прогоняет валидатор для модели формы и раскладывает ошибки в <see cref="ValidationMessageStore"/>:
    /// полная валидация (onlyField == null) или одно поле.
    /// </summary>
    /// <param name="onlyField">Поле, для которого нужно обновить сообщения; <c>null</c> — проверить все поля.</param>
    private void Validate(FieldIdentifier? onlyField)
    {
        if (_validator is null || EditContext?.Model is not TModel model)
        {
            return;
        }
        // The whole model is validated even for one field. Errors are then filtered by an exact
        // match of PropertyName to FieldName.
        ValidationResult result = _validator.Validate(model);
        if (onlyField is FieldIdentifier field)
        {
            // Only this field's old messages are cleared, so errors already shown on other fields
            // stay until those change or the form is submitted.
            _messages!.Clear(field);
            _messages.Add(field, result.Errors.Where(e => e.PropertyName == field.FieldName).Select(e => e.ErrorMessage));
        }
        else
        {
            // The whole store is cleared first so that errors fixed since the last run disappear.
            _messages!.Clear();
            foreach (ValidationFailure error in result.Errors)
            {
                _messages.Add(new FieldIdentifier(model, error.PropertyName), error.ErrorMessage);
            }
        }
        // Without this notification, ValidationMessage and ValidationSummary would not re-render
        // with the new messages.
        EditContext.NotifyValidationStateChanged();
    }
    /// <summary>Отписывает обработчики EditContext, чтобы валидатор не переживал компонент формы.</summary>
    public void Dispose()
    {
        if (EditContext is not null)
        {
            EditContext.OnValidationRequested -= OnValidationRequested;
            EditContext.OnFieldChanged -= OnFieldChanged;
        }
    }
}
