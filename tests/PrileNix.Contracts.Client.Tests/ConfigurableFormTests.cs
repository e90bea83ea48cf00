/*
 * Renders ConfigurableForm over a small Customer model that has custom fields. The tests check
 * that fields the user may not see do not block a submit, whether they are kept out by a view
 * permission, a hidden flag or a section whose condition fails. They also check that such a field
 * stays out of the pinned strip.
 */
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Forms;

namespace PrileNix.Contracts.Client.Tests;

public class ConfigurableFormTests : ClientTest
{
    /// <summary>
    /// Name starts filled, so the only visible field is valid. CustomFields starts empty, so every
    /// required custom field is blank.
    /// </summary>
    public sealed class Customer : IHasCustomFields
    {
        public string Name { get; set; } = "Acme";
        public Dictionary<string, string> CustomFields { get; } = [];
    }

    [Fact]
    public void An_empty_required_field_the_user_cannot_see_does_not_stop_the_submit()
    {
        // Three required custom fields, each kept from view in a different way: a view permission,
        // the Hidden flag, or a section shown only when Name equals a value the model does not
        // have.
        var refused = new FormFieldDto("cf_rating", "F.Rating", FormEditor.Text, IsCustom: true, Required: true)
            { Rules = new CustomFieldRules { ViewPermission = "sales.rating.view" } };
        var configured = new FormFieldDto("cf_region", "F.Region", FormEditor.Text, Hidden: true, IsCustom: true, Required: true);
        var conditional = new FormFieldDto("cf_vat", "F.Vat", FormEditor.Text, IsCustom: true, Required: true);
        var view = new FormViewDto("sales.customer", "T.Customer", "Customer",
        [
            new("main", "S.Main", [new("Name", "F.Name", FormEditor.Text), refused, configured]),
            new("vat", "S.Vat", [conditional], VisibleWhen: new ViewCondition("Name", ConditionOperator.Equals, "VAT payer")),
        ]);
        // Counts the OnValidSubmit calls.
        var submitted = 0;
        var cut = Render<ConfigurableForm<Customer>>(p => p
            .Add(f => f.Model, new Customer())
            .Add(f => f.View, view)
            .Add(f => f.OnValidSubmit, () => submitted++));
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll("form")));

        cut.Find("form").Submit();

        // One submit means all three blank required fields were skipped by validation.
        Assert.Equal(1, submitted);
    }

    [Fact]
    public void A_pinned_field_the_user_may_not_see_stays_out_of_the_strip()
    {
        var model = new Customer();
        // A value that must not appear anywhere in the rendered markup.
        model.CustomFields["rating"] = "B-";
        var view = new FormViewDto("sales.customer", "T.Customer", "Customer",
        [
            new("main", "S.Main", [new("Name", "F.Name", FormEditor.Text),
                new("cf_rating", "F.Rating", FormEditor.Text, IsCustom: true) { Rules = new CustomFieldRules { ViewPermission = "sales.rating.view" } }]),
        ]) { Pinned = new PinnedFields(PinnedPlacement.Before, [new("Name"), new("cf_rating")]) };

        var cut = Render<ConfigurableForm<Customer>>(p => p.Add(f => f.Model, model).Add(f => f.View, view));

        // The pinned strip shows the Name value, which proves the strip rendered. The rating
        // field's value and label key are both absent.
        cut.WaitForAssertion(() => Assert.Contains("Acme", cut.Find(".app-pinned-fields").TextContent));
        Assert.DoesNotContain("B-", cut.Markup);
        Assert.DoesNotContain("F.Rating", cut.Markup);
    }
}
