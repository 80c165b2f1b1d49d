namespace ThorFjordValidation;

/// <summary>FjordCrafting's manual ingredient fixture: marked egg stacks in the host's backpack and kitchen fridge.</summary>
public interface IManualCraftingFixtureApi {
    /// <summary>
    /// Returns string fields keyed by name for the requested fixture action.
    /// </summary>
    IDictionary<string, string> ManageManualIngredientFixture(string action);
}
