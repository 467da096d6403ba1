using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace DorneNo.FE.Client;

/// <summary>
/// Shows validation errors found in code on the fields of the enclosing EditForm.
/// </summary>
public class CustomValidation : ComponentBase
{
    private ValidationMessageStore? messageStore;

    [CascadingParameter]
    private EditContext? CurrentEditContext { get; set; }

    protected override void OnInitialized()
    {
        if (CurrentEditContext is null)
        {
            throw new InvalidOperationException($"{nameof(CustomValidation)} requires a cascading parameter of type {nameof(EditContext)}.");
        }

        messageStore = new(CurrentEditContext);
        CurrentEditContext.OnValidationRequested += (s, e) => messageStore?.Clear();
        CurrentEditContext.OnFieldChanged += (s, e) => messageStore?.Clear(e.FieldIdentifier);
    }

    /// <summary>
    /// Adds the errors, keyed by field name, and shows them.
    /// </summary>
    public void DisplayErrors(Dictionary<string, List<string>> errors)
    {
        if (CurrentEditContext is not null)
        {
            foreach (var error in errors)
            {
                messageStore?.Add(CurrentEditContext.Field(error.Key), error.Value);
            }
            CurrentEditContext.NotifyValidationStateChanged();
        }
    }

    public void ClearErrors()
    {
        messageStore?.Clear();
        CurrentEditContext?.NotifyValidationStateChanged();
    }
}
