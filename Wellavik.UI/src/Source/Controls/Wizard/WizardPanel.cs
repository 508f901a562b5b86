namespace Wellavik.UI.Controls;

/// <summary>The lifecycle state of one declared wizard step.</summary>
public enum WizardStepState
{
    /// <summary>The step has not yet become current.</summary>
    Upcoming,

    /// <summary>The step's panel is the one currently presented.</summary>
    Current,

    /// <summary>The step has been completed and may be revisited.</summary>
    Completed,
}
